/*
 * Checks the rules the jobs rest on: numeric version order, how play failures reach the status
 * line, setting up archives by type, metadata persistence and the order of the task list. Tests
 * that touch the view model or task list run under AvaloniaFact, the others as plain Facts, and
 * several fetch real builds from the server.
 */
using Avalonia.Headless.XUnit;
using LorlaVio.ViewModels;
using Xunit;

namespace LorlaVio.Tests;

/// <summary>
/// The rules and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    [Fact]
    public void VersionsCompareByNumber()
    {
        // Parts compare as numbers, so 10 > 2 makes 1.10.0 the greater; equal versions are not
        // greater.
        Assert.True(AssetFetcher.VersionGreaterThan("1.10.0", "1.2.0"));
        Assert.False(AssetFetcher.VersionGreaterThan("1.2.0", "1.10.0"));
        Assert.False(AssetFetcher.VersionGreaterThan("1.2.0", "1.2.0"));
    }

    [AvaloniaFact]
    public async Task PlayFailuresShowInTheStatusLine()
    {
        var fetcher = new AssetFetcher();
        await fetcher.Initalize();
        var crashing = new GameProfile("Crashing", "1.10.0");
        // A real build is installed, then its executable is replaced by a shell script exiting
        // with 3, so the launch fails with a known code.
        await crashing.SetupTempArchive(await crashing.DownloadArchive(fetcher, (_, _) => { }));
        File.WriteAllText(crashing.ExecutablePath, "#!/bin/sh\nexit 3\n");

        var vm = new MainWindowViewModel { SelectedProfile = crashing };
        await vm.PlayButtonClick();
        Assert.Equal("oh no :( game exited with code 3, see log", vm.StatusMessage);
        Assert.Equal("Play", vm.PlayButtonText);

        // This profile was never downloaded, so play must report the missing game.
        vm.SelectedProfile = new GameProfile("Missing", "9.9.9");
        await vm.PlayButtonClick();
        Assert.Equal("oh no :( Where is it", vm.StatusMessage);
    }

    [Fact]
    public async Task ArchivesSetUpByType()
    {
        var fetcher = new AssetFetcher();
        await fetcher.Initalize();
        var profile = new GameProfile("Zipped", "1.10.0");
        // The Windows build is fetched into the profile folder as a temporary archive for
        // SetupTempArchive.
        var zip = await fetcher.TempDownloadArchiveTo(
            fetcher.GetBuildArchive("1.10.0", BuildArchiveType.Windows)!.Value, profile.DirectoryPath, (_, _) => { });

        await profile.SetupTempArchive(zip);
        Assert.True(File.Exists(Path.Join(profile.GamePath, "Cliffhome.exe")));
        // Setup deletes the archive after extracting it and records the installed version.
        Assert.False(File.Exists(zip));
        Assert.Equal("1.10.0", profile.InstalledVersion);

        var unknown = Path.Join(profile.DirectoryPath, "temp.rar");
        File.WriteAllText(unknown, "rar");
        // An archive of an unhandled kind throws instead of being skipped.
        await Assert.ThrowsAsync<NotImplementedException>(() => profile.SetupTempArchive(unknown));
    }

    [Fact]
    public void MetadataSurvivesAReloadButNotBadJson()
    {
        var path = Path.Join(Directory.CreateTempSubdirectory().FullName, "meta.json");
        new ProfileMetadata(path).Set("version", "1.2.0");
        Assert.Equal("1.2.0", new ProfileMetadata(path).Get("version"));

        File.WriteAllText(path, "{not json");
        // Unreadable JSON yields null rather than an exception.
        Assert.Null(new ProfileMetadata(path).Get("version"));
    }

    [AvaloniaFact]
    public void TaskListShowsTheNewestTask()
    {
        var tasks = new TaskList();
        Assert.Equal("^-^ armed..", tasks.Current);

        // Track returns a handle whose Dispose removes that task; Current shows the newest live
        // one.
        var first = tasks.Track("first");
        var second = tasks.Track("second");
        Assert.Equal("second", tasks.Current);

        second.Dispose();
        // The repeated Dispose must not remove another task, so "first" stays current.
        second.Dispose();
        Assert.Equal("first", tasks.Current);
        first.Dispose();
        Assert.Equal("^-^ armed..", tasks.Current);
    }
}
