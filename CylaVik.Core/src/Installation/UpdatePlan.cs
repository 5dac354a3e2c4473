/*
 * Records what separates the installed files from one manifest. BytesToDownload counts each hash
 * once: two missing 10-byte files with the same hash give 10, not 20.
 */
using CylaVik.Core.Releases;

namespace CylaVik.Core.Installation;

/// <summary>
/// What updating to one manifest takes: the archive's files that are not on
/// disk as it says.
/// </summary>
/// <param name="Missing">Files to fetch: absent, or the wrong bytes.</param>
/// <param name="Obsolete">Files the release no longer contains, to remove.</param>
public sealed record UpdatePlan(
    SignedRelease Release,
    ReleaseManifest Manifest,
    IReadOnlyList<ReleaseFile> Missing,
    IReadOnlyList<ReleaseFile> Obsolete)
{
    public bool IsReady => Missing.Count == 0 && Obsolete.Count == 0;

    /// <summary>Each distinct file once: two paths with one content, both
    /// missing, is one download and one check.</summary>
    public long BytesToDownload =>
        Missing.DistinctBy(file => file.Sha256).Sum(file => file.Size);
}
