/*
 * Headless Avalonia tests drive MainWindowViewModel through each user-facing job: starting against
 * the build server, loading the changelog, downloading, installing and running the game, falling
 * back offline, calling the updater and writing a desktop entry. Online builds and initializes a
 * view model, and can first delete the first profile's game folder so the game starts out
 * uninstalled. Most tests read results from view model properties and PropertyChanged events,
 * while the first reads the rendered window. Tests that change AssetFetcher.AssetEndpoint or
 * APPIMAGE restore them in finally blocks.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using LorlaVio.ViewModels;
using Velopack;
using Xunit;

namespace LorlaVio.Tests;

/// <summary>
/// One test a job, against the build server's stand-in that stubs/with-builds-server.sh starts.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The folder is deleted before InitalizeAsync so initialization sees no installed game; the
    /// existence check lets this run when nothing was installed yet.
    /// </summary>
    public static async Task<MainWindowViewModel> Online(bool uninstalled = false)
    {
        var vm = new MainWindowViewModel();
        if (uninstalled && Directory.Exists(vm.Profiles[0].GamePath))
            Directory.Delete(vm.Profiles[0].GamePath, recursive: true);
        await vm.InitalizeAsync();
        return vm;
    }

    [AvaloniaFact]
    public void WindowShowsTheViewModel()
    {
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();

        // No InitalizeAsync here, so these strings show the window binding to an offline view
        // model's starting values.
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(".. Waiting ..", texts);
        Assert.Contains("LorlaVio " + MainWindowViewModel.LauncherVersion, texts);
        Assert.Contains("^-^ armed..", texts);
    }

    [AvaloniaFact]
    public async Task LatestIsTheNewestBuild()
    {
        var vm = await Online(uninstalled: true);

        // An empty status means the server was reached; 1.10.0 winning over 1.2.0 shows a numeric
        // comparison, since as strings "1.10.0" sorts before "1.2.0".
        Assert.Equal("", vm.StatusMessage);
        Assert.Equal("1.10.0", vm.SelectedProfile!.Version);
        Assert.Equal("Download 1.10.0", vm.PlayButtonText);

        // A separate fetcher checks lookup: an older listed version is found, while a version
        // above the newest and a non-numeric name both return null.
        var fetcher = new AssetFetcher();
        await fetcher.Initalize();
        Assert.NotNull(fetcher.GetBuildArchive("1.2.0", BuildArchiveType.Linux));
        Assert.Null(fetcher.GetBuildArchive("1.11.0", BuildArchiveType.Linux));
        Assert.Null(fetcher.GetBuildArchive("nightly", BuildArchiveType.Linux));
    }

    [AvaloniaFact]
    public async Task ChangelogComesFromTheServer()
    {
        var vm = await Online();
        // The changelog arrives after InitalizeAsync returns, so this polls while the placeholder
        // remains, up to 100 × 50 ms = 5 seconds.
        for (var i = 0; i < 100 && vm.ChangelogMarkdown == "## Loading..."; i++)
            await Task.Delay(50);

        Assert.StartsWith("# Changelog", vm.ChangelogMarkdown);
    }

    [AvaloniaFact]
    public async Task PlayDownloadsInstallsAndRunsTheGame()
    {
        var vm = await Online(uninstalled: true);
        var buttonTexts = new List<string>();
        // Subscribing before the click records every intermediate button text, such as download
        // percentages, not just the final "Play".
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.PlayButtonText)) buttonTexts.Add(vm.PlayButtonText);
        };

        await vm.PlayButtonClick();

        Assert.Equal("", vm.StatusMessage);
        // The profile must sit under XDG_CONFIG_HOME, which TestApp points at a temporary folder.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, vm.SelectedProfile!.DirectoryPath);
        Assert.Contains(buttonTexts, t => t.StartsWith("Downloading ") && t.EndsWith("%"));
        // A new ProfileMetadata reads the file again, showing the version was saved to disk and
        // not only held in memory.
        Assert.Equal("1.10.0", new ProfileMetadata(vm.SelectedProfile.MetadataPath).Get("version"));
        Assert.Contains("Launching ", vm.LogText);
        Assert.Contains("Cliffhome is running\n", vm.LogText);
        // Both output streams reach the log, with the error line prefixed "Err: ".
        Assert.Contains("Err: Cliffhome has no sound card\n", vm.LogText);
        Assert.EndsWith("Game exited with code 0\n", vm.LogText);
        Assert.Equal("Play", vm.PlayButtonText);

        // The game is installed now, so a second click only launches it and shows no download
        // text.
        buttonTexts.Clear();
        await vm.PlayButtonClick();
        Assert.DoesNotContain(buttonTexts, t => t.StartsWith("Downloading"));
        Assert.EndsWith("Game exited with code 0\n", vm.LogText);
    }

    [AvaloniaFact]
    public async Task OfflineKeepsTheInstalledVersion()
    {
        // A game must be installed for the offline view model to fall back to.
        var vm = await Online();
        if (!vm.SelectedProfile!.ReadyToPlay)
            await vm.PlayButtonClick();
        // The offline view model must still report 1.10.0 afterwards, so its version has to come
        // from the installed game, not this value.
        vm.SelectedProfile.Version = "0.0.0";

        var endpoint = AssetFetcher.AssetEndpoint;
        // Nothing answering on this loopback port makes the fetch fail like a lost connection; the
        // endpoint is static, so it is restored below or later tests would run offline.
        AssetFetcher.AssetEndpoint = "http://127.0.0.1:9";
        try
        {
            var offline = new MainWindowViewModel();
            await offline.InitalizeAsync();
            Assert.Equal("cant reach the internet.. playing offline", offline.StatusMessage);
            Assert.Equal("1.10.0", offline.SelectedProfile!.Version);
        }
        finally
        {
            AssetFetcher.AssetEndpoint = endpoint;
        }
    }

    [Fact]
    public async Task UpdaterReturnsWhenNotInstalled()
    {
        // As Program.Main does before anything else.
        VelopackApp.Build().Run();
        // Passing only requires this to complete without throwing when the app is not running as
        // an installed package.
        await Updater.CheckAndApplyAsync();
    }

    [AvaloniaFact]
    public void DesktopEntryIsWrittenOnlyForAnAppImage()
    {
        // A fresh folder makes the emptiness check below meaningful.
        var data = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            Environment.SetEnvironmentVariable("APPIMAGE", null);
            DesktopEntry.Install();
            Assert.Empty(Directory.EnumerateFileSystemEntries(data));

            // With APPIMAGE set, an icon and a .desktop file are written under XDG_DATA_HOME, with
            // Exec quoting the image path and Icon pointing at the written file.
            Environment.SetEnvironmentVariable("APPIMAGE", "/opt/LorlaVio.AppImage");
            DesktopEntry.Install();
            var icon = Path.Combine(data, "icons", "LorlaVio.png");
            Assert.True(File.Exists(icon));
            var entry = File.ReadAllLines(Path.Combine(data, "applications", "LorlaVio.desktop"));
            Assert.Contains("Exec=\"/opt/LorlaVio.AppImage\"", entry);
            Assert.Contains("Icon=" + icon, entry);
        }
        finally
        {
            // Cleared so later tests do not see an AppImage.
            Environment.SetEnvironmentVariable("APPIMAGE", null);
        }
    }
}
