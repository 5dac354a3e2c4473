/*
 * Appends each reported exception, stamped with local time, launcher version and platform, to a
 * log in the game folder, ignoring disk and permission errors raised while writing it.
 */
namespace CylaVik;

/// <summary>
/// A small log beside the one the server keeps, for failures that happen where nobody can see
/// them: the desktop client on a player's own machine.
/// </summary>
internal static class ErrorLog
{
    /// <summary>Old failures are not interesting, and a launcher must not fill the disk.</summary>
    private const long MaxBytes = 256 * 1024;

    private static readonly string Path = System.IO.Path.Combine(Settings.Folder, "launcher.log");

    public static void Write(Exception error)
    {
        try
        {
            // On a fresh machine the folder may not exist yet.
            Directory.CreateDirectory(Settings.Folder);
            // A file past 256 KiB is deleted whole rather than trimmed, so it can still grow to
            // the limit plus one entry before the next write starts it over.
            if (File.Exists(Path) && new FileInfo(Path).Length > MaxBytes)
            {
                File.Delete(Path);
            }

            File.AppendAllText(
                Path,
                $"{DateTimeOffset.Now:O} launcher {Settings.Version} {Settings.Platform}{Environment.NewLine}" +
                $"{error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
