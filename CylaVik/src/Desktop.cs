/*
 * Opens a web page or a folder with whatever the operating system associates with it, by starting
 * it through the shell.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace CylaVik;

/// <summary>Hands a page or a folder to the player's browser or file manager.</summary>
internal static class Desktop
{
    public static void Open(Uri page) => Start(page.AbsoluteUri);

    public static void Open(string folder) => Start(folder);

    private static void Start(string target)
    {
        try
        {
            // The returned process, which may be null, is disposed at once because nothing waits
            // on it.
            using var _ = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // No application claims this address or folder; nothing useful to report.
        }
    }
}
