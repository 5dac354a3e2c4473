/*
 * The launcher's main jobs through MainModel and GameInstaller as App joins them, and the release
 * rules they rest on.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CylaVik.Core.Releases;
using Xunit;

namespace CylaVik.Tests;

public sealed class InstallerTests
{
    /// <summary>
    /// data/a.txt and b.txt have the same content and so the same hash. Apply downloads that
    /// content once, because it deduplicates by Sha256, then moves the staged copy to one path and
    /// copies it to the other. start.sh writes ran.txt into the folder it runs in.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new()
    {
        ["start.sh"] = "#!/bin/sh\necho ran > ran.txt\n",
        ["data/a.txt"] = "same",
        ["b.txt"] = "same",
    };

    [AvaloniaFact]
    public async Task Main_window_opens_with_its_model_and_shows_the_status()
    {
        var stand = new Stand();
        stand.Publish("1.0", Files);
        var model = stand.Launcher();
        var window = new MainWindow { DataContext = model };
        window.Show();
        // The expected text is built from the model's own Texts, so it matches whatever language
        // the model starts in. Waiting for a TextBlock to show it proves the window's bindings
        // reach the model.
        var wanted = model.Texts.Format("INSTALL_SIZE", "0.0 MB");
        await Stand.Until(() => window.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == wanted));
        window.Close();
    }

    [AvaloniaFact]
    public async Task First_install_places_each_file_once_and_writes_the_receipt()
    {
        var stand = new Stand();
        stand.Publish("1.0", Files);
        var model = stand.Launcher();
        await model.Start();
        // Nothing is on disk yet, so Start leaves the action at INSTALL.
        Assert.Equal(model.Texts["INSTALL"], model.Action);

        model.Act.Execute(null);
        // READY with the release's version appears only after Apply has finished. Both paths that
        // share a hash must then hold the content, and start.sh must be user-executable.
        await Stand.Until(() => model.Status == model.Texts.Format("READY", "1.0"));
        Assert.Equal("same", File.ReadAllText(stand.Game("data/a.txt")));
        Assert.Equal("same", File.ReadAllText(stand.Game("b.txt")));
        Assert.True(File.GetUnixFileMode(stand.Game("start.sh")).HasFlag(UnixFileMode.UserExecute));
        Assert.True(File.Exists(Path.Combine(stand.Root, "release.json")));
    }

    [AvaloniaFact]
    public async Task An_installed_copy_updates_itself_and_drops_removed_files()
    {
        var stand = new Stand();
        stand.Publish("1.0", Files);
        // Version 1.0 is installed through GameInstaller alone, so the launcher finds a receipt.
        // That receipt's file list is what lets Check mark b.txt as obsolete once 2.0 drops it.
        await stand.Installer().Apply(await stand.Installer().Check(default), new Progress<long>(), default);
        // Release 2.0 keeps start.sh unchanged, changes data/a.txt, adds c.txt and leaves out
        // b.txt.
        stand.Publish("2.0", new() { ["start.sh"] = Files["start.sh"], ["data/a.txt"] = "changed", ["c.txt"] = "added" });

        var model = stand.Launcher();
        await model.Start();
        // No Act is pressed: the test expects the model to bring an installed copy up to date by
        // itself after Start.
        await Stand.Until(() => model.Status == model.Texts.Format("READY", "2.0"));
        Assert.Equal("changed", File.ReadAllText(stand.Game("data/a.txt")));
        Assert.True(File.Exists(stand.Game("c.txt")));
        Assert.False(File.Exists(stand.Game("b.txt")));
    }

    [AvaloniaFact]
    public async Task Act_during_an_update_cancels_it_and_checks_again()
    {
        // IsStalling holds a download, so the update can be caught while it runs.
        var stand = new Stand { IsStalling = true };
        stand.Publish("1.0", Files);
        var model = stand.Launcher();
        await model.Start();
        model.Act.Execute(null);
        // The first file is staged when its download stalls.
        await Stand.Until(() => Directory.Exists(Path.Combine(stand.Root, "downloads"))
            && Directory.GetFiles(Path.Combine(stand.Root, "downloads")).Length > 0);
        // While an update runs, the action offers CANCEL.
        Assert.Equal(model.Texts["CANCEL"], model.Action);

        // A second press cancels. A new check brings back INSTALL, and no receipt exists because
        // Finish was never reached.
        model.Act.Execute(null);
        await Stand.Until(() => model.Action == model.Texts["INSTALL"]);
        Assert.False(File.Exists(Path.Combine(stand.Root, "release.json")));

        // Stop at exit cancels for good: no check starts again after it.
        model.Act.Execute(null);
        // A third press starts another run and Stop ends it. At most two notices in half a second
        // show that no check started again afterwards.
        var notices = 0;
        model.PropertyChanged += (_, _) => notices++;
        model.Stop();
        await Task.Delay(500);
        Assert.InRange(notices, 0, 2);
    }

    [AvaloniaFact]
    public async Task Repair_fetches_damaged_files_and_says_how_many()
    {
        var stand = new Stand();
        stand.Publish("1.0", Files);
        var model = stand.Launcher();
        await model.Start();
        model.Act.Execute(null);
        await Stand.Until(() => model.CanRepair);

        // One file is changed and one deleted, so FindDamaged reports both and the status counts
        // 2.
        File.WriteAllText(stand.Game("b.txt"), "damaged");
        File.Delete(stand.Game("data/a.txt"));
        model.Repair.Execute(null);
        await Stand.Until(() => model.Status == model.Texts.Format("REPAIRED", 2));
        Assert.Equal("same", File.ReadAllText(stand.Game("b.txt")));

        // Nothing is damaged now, so Repair reports INTACT.
        model.Repair.Execute(null);
        await Stand.Until(() => model.Status == model.Texts["INTACT"]);
    }

    [AvaloniaFact]
    public async Task Play_starts_the_game_in_its_folder_and_comes_back_when_it_exits()
    {
        var stand = new Stand();
        stand.Publish("1.0", Files);
        var model = stand.Launcher();
        await model.Start();
        model.Act.Execute(null);
        await Stand.Until(() => model.Action == model.Texts["PLAY"]);
        var events = new List<string>();
        model.GameStarted += () => events.Add("started");
        model.GameClosed += () => events.Add("closed");

        // The events must come in the order started, then closed. ran.txt is written by a relative
        // path, so finding it in the game folder shows the game ran there.
        model.Act.Execute(null);
        await Stand.Until(() => events.Count == 2);
        Assert.Equal(["started", "closed"], events);
        Assert.True(File.Exists(stand.Game("ran.txt")));
        await Stand.Until(() => model.Action == model.Texts["PLAY"]);
    }

    [AvaloniaFact]
    public async Task Offline_plays_the_installed_copy_or_fails_with_a_retry()
    {
        var stand = new Stand();
        stand.Publish("1.0", Files);
        var empty = new Stand { IsDown = true };
        await stand.Installer().Apply(await stand.Installer().Check(default), new Progress<long>(), default);
        // The game is installed before the mirror goes down, so the model can only read the
        // receipt.
        stand.IsDown = true;

        var installed = stand.Launcher();
        await installed.Start();
        // OFFLINE with the installed version comes from the receipt, and PLAY stays offered.
        await Stand.Until(() => installed.Status == installed.Texts.Format("OFFLINE", "1.0"));
        Assert.Equal(installed.Texts["PLAY"], installed.Action);

        var missing = empty.Launcher();
        await missing.Start();
        // The empty stand has never had a release and is down, so there is nothing to play and the
        // model offers RETRY.
        await Stand.Until(() => missing.Status == missing.Texts["FAILED_UNAVAILABLE"]);
        Assert.Equal(missing.Texts["RETRY"], missing.Action);
        empty.IsDown = false;
        empty.Publish("1.0", Files);
        missing.Act.Execute(null);
        // Once the mirror is up with a release, RETRY checks again and reaches INSTALL.
        await Stand.Until(() => missing.Action == missing.Texts["INSTALL"]);
    }

    [AvaloniaFact]
    public async Task A_release_for_a_newer_launcher_shows_the_outdated_status()
    {
        var stand = new Stand();
        // The release asks for launcher version 99.0, above this launcher's own, so the model
        // offers DOWNLOAD instead of installing.
        stand.Publish("1.0", Files, launcherVersion: "99.0");
        var model = stand.Launcher();
        await model.Start();
        Assert.Equal(model.Texts["OUTDATED"], model.Status);
        Assert.Equal(model.Texts["DOWNLOAD"], model.Action);
    }

    [Fact]
    public async Task Untrusted_releases_and_files_are_not_installed()
    {
        var stand = new Stand();
        // A freshly created key does not match the key the installer checks against, so Check
        // refuses the release.
        stand.Publish("1.0", Files, key: System.Security.Cryptography.ECDsa.Create());
        Assert.Equal("wrong signature",
            (await Assert.ThrowsAsync<UntrustedReleaseException>(() => stand.Installer().Check(default))).Message);
        // A correctly signed manifest for another platform is still refused.
        stand.Publish("1.0", Files, platform: "other-x64");
        Assert.Equal("release for another system",
            (await Assert.ThrowsAsync<UntrustedReleaseException>(() => stand.Installer().Check(default))).Message);

        stand.Publish("1.0", Files);
        var plan = await stand.Installer().Check(default);
        foreach (var file in plan.Manifest.Files)
            stand.Paths[$"/releases/files/{file.Sha256}"] = "more than was announced"u8.ToArray();
        Assert.Equal("larger than announced",
            (await Assert.ThrowsAsync<UntrustedReleaseException>(() => stand.Installer().Apply(plan, new Progress<long>(), default))).Message);
        Assert.False(File.Exists(stand.Game("start.sh")));
        Assert.Null(stand.Installer().CheckOffline(default));
    }

    [Theory]
    [InlineData("../evil.sh")]
    [InlineData("data/CON.txt")]
    [InlineData("Start.sh")]
    public void Manifests_with_unsafe_or_repeated_paths_are_refused(string path)
    {
        // The hashes are 64 hex characters, the length of a SHA-256 hex string. Sign refuses each
        // second path in turn: one leaves the folder, one uses the reserved device name CON, and
        // one differs from start.sh only in case.
        var files = new List<ReleaseFile> { new("start.sh", 1, new string('a', 64)), new(path, 1, new string('b', 64)) };
        Assert.Throws<UntrustedReleaseException>(() =>
            SignedRelease.Sign(new ReleaseManifest(1, "1.0", "linux-x64", "1.0", "start.sh", files), Stand.Key));
    }
}
