/*
 * Maps a release's files onto one root folder: the game folder, a staging folder named by content
 * hash, and a receipt file. FindDamaged checks installed files by size and SHA-256. Downloads land
 * in staging, and Place moves or copies them into the game folder. Remove deletes files the
 * release does not contain, and Finish writes the receipt and drops staging. IsInstalled and
 * ReadInstalled look only at the receipt, so until Finish runs the folder counts as not installed,
 * or as the previous release.
 */
using System.Collections.Concurrent;
using CylaVik.Core.Releases;

namespace CylaVik.Core.Installation;

/// <summary>
/// The folder this launcher manages. Its layout is the contract with the
/// updater: `game/` mirrors the archive's root, and a file `release.json` at
/// the top is its receipt.
///
/// The receipt is only ever written once a whole release has been checked.
/// </summary>
public sealed class GameFolder
{
    private readonly string _receipt;
    private readonly string _staging;

    public GameFolder(string root)
    {
        _receipt = Path.Combine(root, "release.json");
        _staging = Path.Combine(root, "downloads");
        Game = Path.Combine(root, "game");
    }

    /// <summary>The folder the archive's contents belong in.</summary>
    public string Game { get; }

    public bool IsInstalled => File.Exists(_receipt);

    /// <summary>Where a file of the release belongs inside the game
    /// folder.</summary>
    public string PathOf(ReleaseFile file) =>
        Path.Combine(Game, file.Path.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Where a downloaded file waits before it is placed:
    /// content-addressed, so a file whose bytes want to be in two places at
    /// once is downloaded once and checked once.</summary>
    public string StagedPathOf(ReleaseFile file) => Path.Combine(_staging, file.Sha256);

    /// <summary>The release whose files are here now, or null on a first
    /// install.</summary>
    public SignedRelease? ReadInstalled() =>
        File.Exists(_receipt) ? SignedRelease.Parse(File.ReadAllBytes(_receipt)) : null;

    public void PrepareStaging() => Directory.CreateDirectory(_staging);

    /// <summary>
    /// Everything among <paramref name="files"/> that is not on disk as the
    /// archive says, files that are there but altered included. Hashed in
    /// parallel: this reads the whole install, and IO, not the hash, is what
    /// costs.
    /// </summary>
    public async Task<IReadOnlyList<ReleaseFile>> FindDamaged(IEnumerable<ReleaseFile> files,
        CancellationToken cancellation)
    {
        // The loop body runs on several threads at once, so results go into a thread-safe bag in
        // no fixed order.
        var damaged = new ConcurrentBag<ReleaseFile>();
        await Parallel.ForEachAsync(files, cancellation, async (file, token) =>
        {
            if (!await Matches(PathOf(file), file, token))
                damaged.Add(file);
        });
        // Sorting by path with ordinal comparison gives the same list on every run, whatever order
        // the checks finished in.
        return [.. damaged.OrderBy(file => file.Path, StringComparer.Ordinal)];
    }

    /// <summary>One stream, hashed as it was written to be: the size is
    /// compared before the contents, because a wrong size answers the question
    /// without reading anything.</summary>
    public static async Task<bool> Matches(string path, ReleaseFile file, CancellationToken cancellation)
    {
        var info = new FileInfo(path);
        // A missing file or a wrong length returns false before any bytes are read.
        if (!info.Exists || info.Length != file.Size)
            return false;
        await using var content = info.OpenRead();
        byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(content, cancellation);
        // The manifest's Sha256 must be lowercase hex to match, since the comparison is exact.
        return Convert.ToHexStringLower(hash) == file.Sha256;
    }

    /// <summary>Puts a staged file into place. Normally moved, which is cheap
    /// but gives the file away; kept when the same content is wanted more than
    /// once, because taking its staged copy would leave the install without
    /// it.</summary>
    public void Place(ReleaseFile file, bool isExecutable, bool keepStaged = false)
    {
        string target = PathOf(file);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Both branches write to target + ".new" first. A failure before the final move leaves the
        // old target untouched.
        if (keepStaged)
            File.Copy(StagedPathOf(file), target + ".new", true);
        else
            File.Move(StagedPathOf(file), target + ".new", true);
        // Sets mode 0755 (owner rwx, group and others r-x) on the temporary file, so the file is
        // executable as soon as it takes the target's name.
        if (isExecutable && !OperatingSystem.IsWindows())  // exec bit survives
            File.SetUnixFileMode(target + ".new",
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        File.Move(target + ".new", target, true);
    }

    /// <summary>Removes a file the release does not contain. Its folders are
    /// kept, empty or not.</summary>
    public void Remove(ReleaseFile file) => File.Delete(PathOf(file));

    /// <summary>
    /// Writes the receipt and clears the staging folder. Only called once
    /// every file matches, so <paramref name="release"/> is an honest record
    /// of what is here.
    /// </summary>
    public void Finish(SignedRelease release)
    {
        // Written through ".new" and moved into place, so an interrupted write leaves the old
        // receipt or none, never a partial one.
        File.WriteAllBytes(_receipt + ".new", release.ToBytes());
        File.Move(_receipt + ".new", _receipt, true);
        // Staging is only deleted after the receipt exists. An interrupted run keeps its downloads
        // for the next attempt.
        if (Directory.Exists(_staging))
            Directory.Delete(_staging, true);
    }
}
