/*
 * Thrown with a short reason when a release or download is rejected.
 */
namespace CylaVik.Core.Releases;

public sealed class UntrustedReleaseException(string reason) : Exception(reason);
