/*
 * The launcher's fixed settings: where the release mirror and the site are, where the game is
 * kept, which build of the game this system takes, the launcher's own version, and the public key
 * that releases are signed for. CYLAVIK_RELEASES and CYLAVIK_SITE point the launcher at another
 * mirror or site, such as the stand-in on this machine.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace CylaVik;

internal static class Settings
{
    public static readonly Uri Releases = Address("CYLAVIK_RELEASES", "https://releases.dalrinor.example/");

    public static readonly Uri Site = Address("CYLAVIK_SITE", "https://dalrinor.example/");

    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "CylaVik");

    /// <summary>The name the mirror publishes this system's build under, such as linux-x64.</summary>
    public static readonly string Platform =
        (OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux") + "-" +
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    public static readonly Version Version = Assembly.GetExecutingAssembly().GetName().Version!;

    /// <summary>The ECDSA P-256 key that every release manifest must be signed for.</summary>
    public static ECDsa LoadReleaseKey()
    {
        using var pem = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("release.pem")!);
        var key = ECDsa.Create();
        key.ImportFromPem(pem.ReadToEnd());
        return key;
    }

    /// <summary>A relative path resolves below the address only when it ends in '/'.</summary>
    private static Uri Address(string variable, string fallback)
    {
        var address = Environment.GetEnvironmentVariable(variable) is { Length: > 0 } set ? set : fallback;
        return new Uri(address.EndsWith('/') ? address : address + "/");
    }
}
