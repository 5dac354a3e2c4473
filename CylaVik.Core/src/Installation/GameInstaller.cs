/*
 * Brings the game folder to the latest signed release of one platform. Check compares the release
 * with the disk and with the installed receipt; Apply fetches what is missing into staging, checks
 * it, places it, removes what the release dropped and writes the new receipt; CheckOffline reads
 * the receipt alone.
 */
using System.Security.Cryptography;
using CylaVik.Core.Releases;

namespace CylaVik.Core.Installation;

public sealed class GameInstaller(ReleaseServer server, GameFolder folder, ECDsa key, string platform)
{
    public async Task<UpdatePlan> Check(CancellationToken cancellation)
    {
        var release = await server.GetLatest(platform, cancellation);
        var manifest = release.Open(key, platform);
        var missing = await folder.FindDamaged(manifest.Files, cancellation);
        // Paths compare as the manifest's own check does, so a file whose name only changed case
        // is never removed from under its successor.
        var kept = manifest.Files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var obsolete = CheckOffline(cancellation)?.Files.Where(file => !kept.Contains(file.Path)) ?? [];
        return new(release, manifest, missing, [.. obsolete]);
    }

    /// <summary>Reports the bytes fetched so far, files that were already staged included.</summary>
    public async Task Apply(UpdatePlan plan, IProgress<long> progress, CancellationToken cancellation)
    {
        folder.PrepareStaging();
        long total = 0;
        foreach (var file in plan.Missing.DistinctBy(file => file.Sha256))
        {
            var staged = folder.StagedPathOf(file);
            // A file staged by a run that was interrupted is not fetched again.
            if (!await GameFolder.Matches(staged, file, cancellation))
            {
                await using (var destination = File.Create(staged))
                {
                    await server.Download(file, destination, count => progress.Report(total += count), cancellation);
                }

                if (!await GameFolder.Matches(staged, file, cancellation))
                    throw new UntrustedReleaseException("damaged download");
            }
            else
            {
                progress.Report(total += file.Size);
            }
        }

        for (var i = 0; i < plan.Missing.Count; i++)
        {
            var file = plan.Missing[i];
            // The staged copy is moved by the last path that wants it and copied for the others.
            var isWantedAgain = plan.Missing.Skip(i + 1).Any(other => other.Sha256 == file.Sha256);
            folder.Place(file, file.Path == plan.Manifest.Executable, isWantedAgain);
        }

        foreach (var file in plan.Obsolete)
            folder.Remove(file);
        folder.Finish(plan.Release);
    }

    /// <summary>The installed release, or null when there is none or its receipt does not
    /// open.</summary>
    public ReleaseManifest? CheckOffline(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        try
        {
            return folder.ReadInstalled()?.Open(key, platform);
        }
        catch (UntrustedReleaseException)
        {
            return null;
        }
    }
}
