/*
 * Assembles the launcher at startup: under a classic desktop lifetime it builds the two HTTP
 * clients, the game folder, the installer with the release key and platform, and the options, then
 * hands them all to a MainModel that becomes the main window's data context. Under any other
 * lifetime no window is created.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using CylaVik.Core.Installation;
using CylaVik.Core.News;
using CylaVik.Core.Options;
using CylaVik.Core.Releases;
using System;
using System.Net.Http;
using System.Threading;

namespace CylaVik;

/// <summary>Boots the window with the requesting model already assembled.</summary>
public sealed class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With an infinite timeout the client itself never cuts a long download short;
            // stopping one is left to the cancellation token MainModel passes along.
            var releases = new HttpClient { BaseAddress = Settings.Releases, Timeout = Timeout.InfiniteTimeSpan };
            // Only the news comes from the site, so a slow site gives up after ten seconds.
            var site = new HttpClient { BaseAddress = Settings.Site, Timeout = TimeSpan.FromSeconds(10) };
            var folder = new GameFolder(Settings.Folder);
            var installer = new GameInstaller(
                new ReleaseServer(releases), folder, Settings.LoadReleaseKey(), Settings.Platform);
            var options = new OptionsModel(new SettingsFile(SettingsFile.DefaultPath));
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainModel(installer, folder, new NewsFeed(site), options)
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
