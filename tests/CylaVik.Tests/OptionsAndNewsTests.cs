/*
 * The options panel, the texts, the news panel and the links, and the rules they rest on: the
 * settings file, the phrase table and the feed.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using CylaVik.Core.News;
using CylaVik.Core.Options;
using CylaVik.Core.Text;
using Xunit;

namespace CylaVik.Tests;

public sealed class OptionsAndNewsTests
{
    /// <summary>
    /// This is the only image in the news test served as a real picture.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg==");

    [AvaloniaFact]
    public async Task A_changed_option_lands_in_the_settings_file_beside_its_other_lines()
    {
        var stand = new Stand();
        var settings = Path.Combine(stand.Root, "settings.cfg");
        // "Ultra" is not a GraphicsQuality name; the test expects it to read as High.
        File.WriteAllText(settings, "[audio]\nvolume=0.5\n\n[graphics]\nquality=\"Ultra\"\n");
        var options = stand.Launcher().Options;
        Assert.Equal(GraphicsQuality.High, options.Quality!.Value);

        // Each change writes the whole GameOptions record, so the language line appears even
        // though only the frame limit and fullscreen were set. The volume line of another section
        // is kept.
        options.FrameLimit = options.FrameLimits[2];
        options.IsFullscreen = true;
        var lines = File.ReadAllLines(settings);
        Assert.Contains("volume=0.5", lines);
        Assert.Contains("frame_limit=120", lines);
        Assert.Contains("fullscreen=true", lines);
        Assert.Contains("language=\"pt_BR\"", lines);
    }

    [AvaloniaFact]
    public async Task Switching_the_language_turns_every_text_and_choice_at_once()
    {
        var stand = new Stand();
        stand.Publish("1.0", new() { ["start.sh"] = "" });
        var model = stand.Launcher();
        await model.Start();
        var announced = new List<string?>();
        model.PropertyChanged += (_, change) => announced.Add(change.PropertyName);

        // Picking "en" changes Texts, so the main model raises a change with an empty name and
        // every binding reads again.
        model.Options.Language = model.Options.Languages.Single(choice => choice.Value is "en");
        Assert.Contains("", announced);
        Assert.Equal("Install", model.Action);
        // The last frame limit is 0, which Translate names UNLIMITED.
        Assert.Equal("Unlimited", model.Options.FrameLimits[^1].Name);
        // The Choice objects are kept and only renamed, so the selected "en" is the same instance
        // as Languages[1].
        Assert.Same(model.Options.Languages[1], model.Options.Language);
    }

    [AvaloniaFact]
    public async Task Reload_shows_what_the_game_wrote_meanwhile()
    {
        var stand = new Stand();
        var options = stand.Launcher().Options;
        // The file is written behind the model, as the game would. Reload has to pick up both the
        // vsync value and the English texts.
        File.WriteAllText(Path.Combine(stand.Root, "settings.cfg"), "[interface]\nlanguage=\"en\"\n[graphics]\nvsync=false\n");
        options.Reload();
        Assert.False(options.IsSynchronized);
        Assert.Equal("Close", options.Texts.Close);
    }

    [Fact]
    public void Settings_file_adds_a_missing_key_and_section_and_options_fall_back_one_by_one()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.cfg");
        File.WriteAllText(path, "; kept\n[graphics]\n\nvsync=maybe\nframe_limit=144\n");
        var file = new SettingsFile(path);
        file.Write("graphics", "quality", "\"Low\"");
        file.Write("interface", "language", "\"xx\"");
        file.Save();
        // The new quality key goes into the existing graphics section after its blank line, before
        // the older keys. The missing interface section is added at the end with blank lines
        // around its header.
        Assert.Equal(["; kept", "[graphics]", "", "quality=\"Low\"", "vsync=maybe", "frame_limit=144", "", "[interface]", "", "language=\"xx\""],
            File.ReadAllLines(path));

        // The unreadable vsync=maybe falls back on its own, while the readable frame_limit=144 and
        // the other values are kept.
        Assert.Equal(new GameOptions("xx", GraphicsQuality.Low, false, true, 144), GameOptions.Read(new SettingsFile(path)));
        // "xx" is not in the phrase table, so Selected falls back to Languages[0], which the test
        // expects to be pt_BR.
        Assert.Equal("pt_BR", new OptionsModel(new SettingsFile(path)).Language!.Value);
    }

    [Fact]
    public void Translations_read_quoted_cells_and_fall_back_to_the_first_language()
    {
        var table = new Translations("key,pt_BR,en\r\nHI,\"olá, \"\"você\"\"\",hi\r\n");
        // The quoted cell holds a comma and doubled quotes. "fr" has no column, so it reads the
        // first language.
        Assert.Equal("olá, \"você\"", table.Translate("HI", "fr"));
        Assert.Equal("hi", table.Translate("HI", "en"));
        // Blank rows are skipped without ending the table.
        Assert.Equal("bye", new Translations("key,en\r\n\r\nHI,hi\r\n\r\nBYE,bye\r\n").Translate("BYE", "en"));
        // Every key shipped in the launcher's table must have an English text.
        Assert.DoesNotContain(Texts.Table.Keys, key => Texts.Table.Translate(key, "en").Length == 0);
    }

    [AvaloniaFact]
    public async Task News_shows_the_posts_with_the_pictures_that_load()
    {
        var stand = new Stand();
        // a's image path starts with a slash and b's does not; both are expected to load from
        // under /site/. c's image is never served.
        stand.Paths["/site/news/feed.json"] = Encoding.UTF8.GetBytes(
            """[{"slug":"a","date":"2026-12-01","title":"A","summary":"","image":"/news/a.png"},""" +
            """{"slug":"b","date":"2026-12-02","title":"B","summary":"","image":"news/b.png"},""" +
            """{"slug":"c","date":"2026-12-03","title":"C","summary":"","image":"news/c.png"}]""");
        stand.Paths["/site/news/a.png"] = Png;
        stand.Paths["/site/news/b.png"] = "not a picture"u8.ToArray();
        var model = stand.Launcher();
        await model.Start();
        Assert.True(model.HasNews);
        Assert.Equal(["A", "B", "C"], model.News.Select(post => post.Title));
        // The posts keep the feed's order. Only a gets a picture: b's bytes are refused by
        // NewsModel.Show, and c's image never arrives.
        Assert.Equal([true, false, false], model.News.Select(post => post.Picture is not null));
    }

    [Fact]
    public async Task A_missing_or_broken_feed_and_an_oversized_image_give_nothing()
    {
        var stand = new Stand();
        var feed = new NewsFeed(new HttpClient(stand) { BaseAddress = new Uri("http://127.0.0.1/site/") });
        // With no feed served, and again with broken JSON, Load returns an empty list.
        Assert.Empty(await feed.Load());
        stand.Paths["/site/news/feed.json"] = "{"u8.ToArray();
        Assert.Empty(await feed.Load());
        // The image is one byte over 4 MiB; LoadImage must return null for it.
        stand.Paths["/site/big.png"] = new byte[4 * 1024 * 1024 + 1];
        Assert.Null(await feed.LoadImage(new NewsPost("a", "", "", "", "big.png")));
        stand.IsDown = true;
        Assert.Empty(await feed.Load());
    }

    [AvaloniaFact]
    public async Task Links_hand_the_site_the_sign_up_page_a_post_and_the_game_folder_to_the_opener()
    {
        var stand = new Stand();
        var bin = Directory.CreateTempSubdirectory().FullName;
        var opened = Path.Combine(bin, "opened");
        // This xdg-open appends each argument it gets to "opened", so every link the model hands
        // over can be read back.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> {opened}\n");
        // 0b111_101_101 is mode 0755: the owner may run the script, and others may read and run
        // it.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        var model = stand.Launcher();

        model.OpenSite.Execute(null);
        model.OpenRegistration.Execute(null);
        model.OpenFolder.Execute(null);
        new NewsModel(new NewsPost("a b", "", "", "", ""), new Uri("http://127.0.0.1/site/news/a%20b")).Open.Execute(null);
        await Stand.Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 4);
        // The lines are compared in sorted order because Command.Execute does not wait for the
        // opener. The sign-up page resolves below the site because Settings.Address keeps a
        // trailing '/'.
        Assert.Equal(new[] { Settings.Site.AbsoluteUri, new Uri(Settings.Site, "sign-up").AbsoluteUri, Path.Combine(stand.Root, "game"),
            "http://127.0.0.1/site/news/a%20b" }.Order(), File.ReadAllLines(opened).Order());
        // Opening the game folder must leave that folder in place.
        Assert.True(Directory.Exists(stand.Game("")));
    }
}
