/*
 * The tests' mirror and site: answers the launcher's requests from a table of paths in memory,
 * publishes releases signed with the stand-in's key, and assembles the launcher as App does.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Media;
using CylaVik.Core.Installation;
using CylaVik.Core.News;
using CylaVik.Core.Options;
using CylaVik.Core.Releases;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(CylaVik.Tests.Stand))]

namespace CylaVik.Tests;

public sealed class Stand : HttpMessageHandler
{
    /// <summary>
    /// Loaded once from release-key.pem in the working directory; Publish signs with it unless
    /// another key is passed, while Installer checks signatures with Settings.LoadReleaseKey().
    /// </summary>
    public static readonly ECDsa Key = LoadKey("release-key.pem");

    /// <summary>
    /// Keys are absolute request paths such as /releases/files/ followed by a hash; any path not in
    /// the table is answered with 404.
    /// </summary>
    public readonly Dictionary<string, byte[]> Paths = new();
    /// <summary>
    /// Each stand gets its own new temporary folder, which holds the game folder and settings.cfg.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// While set, every request throws HttpRequestException before the table is consulted.
    /// </summary>
    public bool IsDown;
    /// <summary>While set, game files are held back until the request is cancelled.</summary>
    public bool IsStalling;

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().UseHarfBuzz()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .With(new FontManagerOptions { DefaultFamilyName = "avares://CylaVik/Assets/fredoka.ttf#Fredoka" });

    public static ECDsa LoadKey(string pem)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(pem));
        return key;
    }

    public static async Task Until(Func<bool> done)
    {
        // Polls up to 200 times at 50 ms, about ten seconds, then asserts so a condition that
        // never holds fails the test.
        for (var i = 0; i < 200 && !done(); i++)
            await Task.Delay(50);
        Assert.True(done());
    }

    public SignedRelease Publish(string version, Dictionary<string, string> files, string launcherVersion = "1.0",
        ECDsa? key = null, string? platform = null)
    {
        // Each file is stored under the lowercase hex SHA-256 of its UTF-8 bytes, so files with
        // identical contents share one entry.
        var listed = files.Select(file =>
        {
            var bytes = Encoding.UTF8.GetBytes(file.Value);
            var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
            Paths[$"/releases/files/{sha}"] = bytes;
            return new ReleaseFile(file.Key, bytes.Length, sha);
        }).ToList();
        var manifest = new ReleaseManifest(1, version, platform ?? Settings.Platform, launcherVersion, "start.sh", listed);
        var release = SignedRelease.Sign(manifest, key ?? Key);
        // The manifest is always served at the current platform's path, so a different platform
        // argument shows up only inside the signed manifest; publishing again replaces it but
        // keeps older file entries.
        Paths[$"/releases/{Settings.Platform}/release.json"] = release.ToBytes();
        return release;
    }

    public GameInstaller Installer() => new(new ReleaseServer(Client("releases/")), new GameFolder(Root),
        Settings.LoadReleaseKey(), Settings.Platform);

    public MainModel Launcher() => new(Installer(), new GameFolder(Root), new NewsFeed(Client("site/")),
        new OptionsModel(new SettingsFile(Path.Combine(Root, "settings.cfg"))));

    public string Game(string path) => Path.Combine(Root, "game", path);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        var path = request.RequestUri!.AbsolutePath;
        if (IsDown)
            throw new HttpRequestException("the stand is down");
        if (IsStalling && path.Contains("/files/"))
            await Task.Delay(Timeout.Infinite, cancellation);
        return Paths.TryGetValue(path, out var bytes)
            ? new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
            : new(HttpStatusCode.NotFound);
    }

    /// <summary>
    /// Passing false keeps the stand usable after a client is disposed; the trailing slash makes
    /// relative requests resolve under the prefix.
    /// </summary>
    private HttpClient Client(string path) => new(this, false) { BaseAddress = new Uri("http://127.0.0.1/" + path) };
}
