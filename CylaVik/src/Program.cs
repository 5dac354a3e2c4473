/*
 * Starts the launcher: builds the Avalonia application around App and runs it under the classic
 * desktop lifetime, so App assembles the window. A failure that would end the program is logged
 * first.
 */
using Avalonia;

namespace CylaVik;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ErrorLog.Write((Exception)e.ExceptionObject);
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }
}
