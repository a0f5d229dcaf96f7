/*
 * Drives the launcher window. TaskList keeps a stack of named busy tasks and shows the newest one
 * as Current, and the view model tracks its version and changelog fetches through AssetFetcher
 * with it. InitalizeAsync must be called after construction to set the version of the single
 * shared Latest profile and select that profile. Selecting a profile sets the play button text.
 * PlayButtonClick downloads and extracts the game when needed, then runs it and appends its output
 * to LogText.
 */
using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorlaVio.ViewModels;

public class TaskList : ObservableObject
{
    /// <summary>
    /// Shows the name of the most recently added task still in the list, or a fixed idle text when
    /// the list is empty.
    /// </summary>
    public string Current => this.tasks.Count > 0 ? this.tasks[^1].Name : "^-^ armed..";
    private ObservableCollection<LauncherTask> tasks = new ObservableCollection<LauncherTask>();
    public TaskList()
    {
        // Current is computed, so every add or remove has to raise its change notification by
        // hand.
        tasks.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Current));
    }
    
    // yes dis be jank, but it's reliable enough
    public IDisposable Track(string name)
    {
        // The returned scope removes this task when disposed, so using it in a using statement
        // clears the task even when an exception is thrown.
        var task = new LauncherTask(name);
        RunOnUi(() => this.tasks.Add(task));
        return new Scope(this, task);
    }

    private void Remove(LauncherTask task)
    {
        RunOnUi(() => this.tasks.Remove(task));
    }
    
    /// <summary>
    /// List changes run on the UI thread because the view observes them. Calls from other threads
    /// are posted, so the add or remove can happen after Track or Dispose has already returned.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }

    public class LauncherTask
    {
        public string Name;
        public LauncherTask(string name) { Name = name; }
    }

    private class Scope : IDisposable
    {
        private TaskList Parent;
        private LauncherTask Task;
        /// <summary>
        /// Interlocked.Exchange sets this to 1 on the first Dispose, so disposing twice, even from
        /// two threads, removes the task only once.
        /// </summary>
        private int _disposed;

        public Scope(TaskList owner, LauncherTask task) { Parent = owner; Task = task; }
        public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) == 0) Parent.Remove(Task); }
    }
}

public partial class MainWindowViewModel : ViewModelBase 
{
    /// <summary>
    /// Keeps only the text before '+', so 1.2.3+abc gives 1.2.3. Without an entry assembly or the
    /// attribute, the value falls back to dev.
    /// </summary>
    public static string LauncherVersion => Assembly.GetEntryAssembly()
        ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion
        .Split('+')[0] ?? "dev";
    
    [ObservableProperty] private GameProfile? selectedProfile;
    [ObservableProperty]
    public TaskList _tasks = new TaskList();

    public ObservableCollection<GameProfile> Profiles { get; } = [ latestProfile ];
    [ObservableProperty] private string statusMessage = "";
    [ObservableProperty] private string changelogMarkdown = "## Loading...";
    [ObservableProperty] private string playButtonText = ".. Waiting ..";
    [ObservableProperty] private string launcherVersionText = $"LorlaVio {LauncherVersion}";
    [ObservableProperty] private string logText = "...\n";

    /// <summary>
    /// Profiles is initialized per instance, so it runs after this static field is set. Every view
    /// model shares this one profile.
    /// </summary>
    private static GameProfile latestProfile = new GameProfile("Latest", "0.0.0");

    private AssetFetcher assetFetcher = new AssetFetcher();

    public MainWindowViewModel()
    {
        
    }

    public async Task InitalizeAsync()
    {
        // The changelog loads alongside the version lookup without being awaited, and its own
        // tracked task clears when it ends.
        InitializeChangelog().Forget();
        using var _ = Tasks.Track("looking 4 updates.....");
        try
        {
            await this.assetFetcher.Initalize();
            latestProfile.Version = this.assetFetcher.GreatestVersion;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            this.StatusMessage = "cant reach the internet.. playing offline";
            
            // yes i'm aware that's jank :(
            latestProfile.Version = latestProfile.InstalledVersion ?? latestProfile.Version;
        }

        // The profile is selected on success and on failure alike, which runs
        // OnSelectedProfileChanged to set the button text.
        this.SelectedProfile = latestProfile;
    }
    
    private async Task InitializeChangelog()
    {
        using var _ = Tasks.Track("asking for da changelog...");
        this.ChangelogMarkdown = await this.assetFetcher.FetchChangelog();
    }
    
    private void AddLogLine(string line) => LogText += line + "\n";
    
    [RelayCommand]
    public async Task PlayButtonClick()
    {
        if (SelectedProfile == null) return;
        this.StatusMessage = "";
        try
        {
            if (!SelectedProfile.ReadyToPlay)
            {
                Action<long, long> progressReader = (current, total) => {
                    // Percent of bytes received, shown rounded to two decimals; for example, 512
                    // of 2048 gives 25.
                    var progress = (float)current / total * 100;
                    this.PlayButtonText = $"Downloading {Math.Round(progress, 2)}%";
                };
                string tempFile = await SelectedProfile.DownloadArchive(assetFetcher, progressReader);

                PlayButtonText = "Extracting..";
                // Only a profile that is not ready to play gets downloaded and extracted; a ready
                // one goes straight to launching.
                await SelectedProfile.SetupTempArchive(tempFile);
            }
            PlayButtonText = "Have fun!";
            await SelectedProfile.RunGame(AddLogLine);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            StatusMessage = "oh no :( " + ex.Message;
        }
        // Runs after both success and failure, resetting the button text from the profile's
        // current state.
        OnSelectedProfileChanged(SelectedProfile);
    }

    partial void OnSelectedProfileChanged(GameProfile? value)
    {
        if (value == null) return;
        PlayButtonText = value.ReadyToPlay
              ? "Play"
              : "Download " + value.Version;
    }
}
