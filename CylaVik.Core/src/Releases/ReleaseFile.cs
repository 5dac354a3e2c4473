/*
 * One delivered file: relative path, byte size and SHA-256 digest.
 */
namespace CylaVik.Core.Releases;

public sealed record ReleaseFile(string Path, long Size, string Sha256);
