/*
 * Stand-in for the release mirror and the site, for runs on this machine.
 *   publish <game-folder> <mirror-folder> <platform> <version> <executable> [launcher-version] [key.pem]
 *     signs the game folder's files as the next release of the platform, with release-key.pem
 *     (the stand-in's key, whose public half the launcher ships) unless another key is named;
 *   serve <mirror-folder> <site-folder> [port]
 *     serves the mirror under /releases/ and the site under /site/ on 127.0.0.1 (port 5080).
 */
using System.Net;
using System.Security.Cryptography;
using CylaVik.Core.Releases;

if (args is ["publish", var game, var mirror, var platform, var version, var executable, .. var rest])
{
    var files = Directory.GetFiles(game, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(path =>
    {
        var bytes = File.ReadAllBytes(path);
        var file = new ReleaseFile(Path.GetRelativePath(game, path).Replace('\\', '/'), bytes.Length,
            Convert.ToHexStringLower(SHA256.HashData(bytes)));
        Directory.CreateDirectory(Path.Combine(mirror, "files"));
        File.WriteAllBytes(Path.Combine(mirror, "files", file.Sha256), bytes);
        return file;
    }).ToList();

    var target = Path.Combine(mirror, platform, "release.json");
    var number = File.Exists(target) ? JsonNumber(File.ReadAllBytes(target)) + 1 : 1;
    using var key = ECDsa.Create();
    key.ImportFromPem(File.ReadAllText(rest.Length > 1 ? rest[1] : Path.Combine(AppContext.BaseDirectory, "release-key.pem")));
    var manifest = new ReleaseManifest(number, version, platform, rest.Length > 0 ? rest[0] : "1.0", executable, files);
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    File.WriteAllBytes(target, SignedRelease.Sign(manifest, key).ToBytes());
    Console.WriteLine($"published release {number} ({version}) for {platform}: {files.Count} files");
}
else if (args is ["serve", var served, var site, .. var port])
{
    var listener = new HttpListener();
    var address = $"http://127.0.0.1:{(port.Length > 0 ? port[0] : "5080")}/";
    listener.Prefixes.Add(address);
    listener.Start();
    Console.WriteLine($"serving {address}releases/ and {address}site/");
    while (true)
    {
        var context = await listener.GetContextAsync();
        var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
        var root = path.StartsWith("releases/") ? served : path.StartsWith("site/") ? site : null;
        var file = root is null ? null : Path.GetFullPath(Path.Combine(root, path[(path.IndexOf('/') + 1)..]));
        var response = context.Response;
        if (file is not null && file.StartsWith(Path.GetFullPath(root!)) && File.Exists(file))
        {
            await using var content = File.OpenRead(file);
            response.ContentLength64 = content.Length;
            try
            {
                await content.CopyToAsync(response.OutputStream);
            }
            catch (HttpListenerException)
            {
                // The launcher hung up, as a cancelled download does.
            }
        }
        else
        {
            response.StatusCode = 404;
        }

        Console.WriteLine($"{response.StatusCode} {context.Request.Url!.AbsolutePath}");
        response.Close();
    }
}
else
{
    Console.Error.WriteLine("usage: publish <game> <mirror> <platform> <version> <executable> [launcher-version] [key.pem]");
    Console.Error.WriteLine("       serve <mirror> <site> [port]");
    return 2;
}

return 0;

// The number of the release already published, read back from its signed manifest.
static int JsonNumber(byte[] release) =>
    System.Text.Json.JsonDocument.Parse(SignedRelease.Parse(release).Manifest).RootElement.GetProperty("number").GetInt32();
