/*
 * Represents one named install of the game at a chosen version, kept in its own folder under the
 * user's application data with a game subfolder and a meta.json record. The usual sequence is
 * DownloadArchive, which fetches the build for the current OS, then SetupTempArchive, which
 * extracts it over a cleared game folder, deletes the archive, ad-hoc signs on macOS and only then
 * records the installed version. ReadyToPlay and RunGame both require the executable to exist and
 * the recorded version to equal Version, and a setup that fails before its last step leaves the
 * recorded version unchanged.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Xml.Linq;

public partial class GameProfile
{
    [GeneratedRegex(@"[^A-Za-z0-9]")]
    private static partial Regex CleanNameRegex();
    
    public required string Name;
    public required string Version;
    private ProfileMetadata metadata;

    /// <summary>
    /// Every character outside A–Z, a–z and 0–9 becomes an underscore, so "My Game!" gives
    /// My_Game_, and names that differ only in those characters share one profile folder.
    /// </summary>
    public String CleanName => CleanNameRegex().Replace(this.Name, "_");

    public override string ToString()
    {
        return this.Name + " - " + this.Version;
    }

    public bool ReadyToPlay => File.Exists(ExecutablePath) && InstalledVersion == Version;

    public string? InstalledVersion => this.metadata.Get("version");

    public string DirectoryPath => Path.Join([
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "claireluncha",
        "cliffhome",
        "profiles",
        this.CleanName
    ]);

    public string GamePath => Path.Join(this.DirectoryPath, "game");

    public string MetadataPath => Path.Join(this.DirectoryPath, "meta.json");
    
    /// <summary>
    /// Chooses the executable for the OS this process runs on, and on any other system
    /// GetRelevantArchiveType throws.
    /// </summary>
    public string ExecutablePath => GetRelevantArchiveType() switch {
        BuildArchiveType.Linux => Path.Join(this.GamePath, "Cliffhome.x86_64"),
        BuildArchiveType.Windows => Path.Join(this.GamePath, "Cliffhome.exe"),
        BuildArchiveType.MacOS => MacExecutablePath(),
        _ => throw new NotImplementedException()
    };

    /// <summary>
    /// Returns the fallback path when nothing is installed or no .app bundle exists. Otherwise it
    /// uses the first bundle found and prefers the executable name from that bundle's Info.plist.
    /// </summary>
    private string MacExecutablePath()
    {
        var fallback = Path.Join(this.GamePath, "Cliffhome.app", "Contents", "MacOS", "Cliffhome");

        // if the dir doesnt exist then we're not downloaded so doesnt matter
        if (!Directory.Exists(this.GamePath))
        {
            return fallback;
        }

        var appBundle = Directory.EnumerateDirectories(this.GamePath, "*.app").FirstOrDefault();
        if (appBundle is null)
        {
            return fallback;
        }

        var plistPath = Path.Join(appBundle, "Contents", "Info.plist");
        var executableName = Path.GetFileNameWithoutExtension(appBundle);
        // Defaults to the bundle's own name, for example Cliffhome for Cliffhome.app, if the plist
        // can't be read, isn't XML or lacks the key.
        try
        {
            // find string after CFBundleExecutable in plis
            var executableKey = XDocument.Load(plistPath)
                .Descendants("key")
                .FirstOrDefault(k => k.Value == "CFBundleExecutable");
            // In a plist dict each value is the element right after its key, so the sibling must
            // be a string element to be used.
            if (executableKey?.ElementsAfterSelf().FirstOrDefault() is { Name.LocalName: "string" } value)
            {
                executableName = value.Value;
            }
        }
        catch (Exception e) when (e is IOException or System.Xml.XmlException)
        {
        }

        return Path.Join(appBundle, "Contents", "MacOS", executableName);
    }

    private GameProfile()
    {
    }

    [SetsRequiredMembers]
    public GameProfile(string name, string version)
    {
        this.Name = name;
        this.Version = version;

        // Creating the folder first lets metadata load from it now and later write meta.json
        // inside it.
        Directory.CreateDirectory(this.DirectoryPath);
        this.metadata = new ProfileMetadata(this.MetadataPath);
    }

    private BuildArchiveType GetRelevantArchiveType()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return BuildArchiveType.Linux;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return BuildArchiveType.Windows;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return BuildArchiveType.MacOS;
        }
        throw new ArgumentException("What the hell r u  running and dont tell me 'free bsd ' cuz idk what that is");
    }

    public async Task RunGame(Action<String> logCallback)
    {
        if (!File.Exists(this.ExecutablePath))
        {
            throw new FileNotFoundException($"game executable missing: {this.ExecutablePath}");
        }

        if (this.InstalledVersion != this.Version)
        {
            throw new InvalidOperationException($"installed {this.InstalledVersion ?? "nothing"} but wanted {this.Version}");
        }

        logCallback($"Launching {this.ExecutablePath}");
        
        // Starts in GamePath so the game's relative paths resolve against its install folder.
        ProcessStartInfo  processStartInfo = new ProcessStartInfo(this.ExecutablePath)
        {
            WorkingDirectory = this.GamePath,
            
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        
        using var p = Process.Start(processStartInfo) ?? throw new InvalidOperationException("Game didnt start");
        
        // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine start the
        // asynchronous reads, so no line arrives without a listener. Null Data marks the end of a
        // stream.
        p.OutputDataReceived += (_, args) =>
        {
            if (args.Data is not null)
            {
                logCallback(args.Data);
            }
        };
        
        p.ErrorDataReceived += (_, args) =>
        {
            if (args.Data is not null)
            {
                logCallback("Err: " + args.Data);
            }
        };
        
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        
        await p.WaitForExitAsync().ConfigureAwait(false);
        var exit = p.ExitCode;
        
        logCallback($"Game exited with code {exit}");
        
        // 137 is 128 plus signal 9, the shell convention for a process ended by SIGKILL.
        if (exit == 137 && OperatingSystem.IsMacOS())
        {
            throw new InvalidOperationException("game was SIGKILLed instantly (exit 137), probably macOS rejecting its code signature");
        }
        if (exit != 0)
        {
            throw new InvalidOperationException($"game exited with code {exit}, see log");
        }
    }

    // client can get the version itself but launcher be downloading as well to show progress
    public async Task<string> DownloadArchive(AssetFetcher fetcher, Action<long, long> progress)
    {
        // Needs fetcher.Initalize to have filled the catalogue, and a missing version and OS pair
        // throws. The archive lands in the profile folder, beside GamePath rather than inside it,
        // so clearing the game folder during extraction leaves the archive intact.
        BuildArchiveType relevantArchiveType = this.GetRelevantArchiveType();
        BuildArchive archive = fetcher.GetBuildArchive(this.Version, relevantArchiveType) ?? throw new ArgumentException("Where is it");
        return await fetcher.TempDownloadArchiveTo(archive, this.DirectoryPath, progress);
    }

    public async Task SetupTempArchive(string path)
    {
        // Allows up to three attempts. Only IOException or UnauthorizedAccessException on attempts
        // 1 and 2 are retried, after 1 s and then 2 s, and a third failure propagates. Each retry
        // starts over because extraction first deletes the game folder.
        const int maxAttempts = 3;
        var attempt = 1;

        while (true)
        {
            try
            {
                await ExtractTempArchive(path);
                break;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && attempt < maxAttempts)
            {
                await Task.Delay(1000 * attempt);
            }

            attempt++;
        }
        
        // The archive is deleted only after extraction succeeds, so if all attempts fail it stays
        // on disk.
        File.Delete(path);
        
        if (OperatingSystem.IsMacOS())
        {
            await AdHocSignMacApp();
        }
       
        // Recording the version last means ReadyToPlay stays false for this version until
        // extraction, cleanup and signing have all succeeded.
        this.metadata.Set("version", this.Version); 
    }

    // apple is stupid, extracting archives without signing sometimes doesnt result working app
    private async Task AdHocSignMacApp()
    {
        var bundle = Directory.EnumerateDirectories(this.GamePath, "*.app").FirstOrDefault()
            ?? throw new DirectoryNotFoundException("no .app in " + this.GamePath);

        // The identity "-" asks codesign for an ad-hoc signature, and --deep also signs the nested
        // code in the bundle.
        ProcessStartInfo startInfo = new ProcessStartInfo("/usr/bin/codesign")
        {
            ArgumentList = { "--force", "--deep", "--sign", "-", bundle },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(startInfo) ?? throw new InvalidOperationException("codesign didnt start");
        // Both pipes are drained before waiting for exit, so a full output buffer can't block
        // codesign while this method waits on it.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0)
        {
            throw new InvalidOperationException($"codesign failed ({p.ExitCode}): {await stderr}{await stdout}");
        }
    }

    private async Task ExtractTempArchive(string path)
    {
        // Uses the same after-first-dot rule as the download, so temp.tar.gz gives tar.gz and
        // temp.zip gives zip.
        string fileType = Path.GetFileName(path).Split(".", 2)[1];
        
        // Clearing the old install keeps files from a previous version out of the new one.
        if (Directory.Exists(this.GamePath))
        {
            Directory.Delete(this.GamePath, recursive: true);
        }

        if (fileType == "zip")
        {
            using var archiveStream = File.OpenRead(path);
            await ZipFile.ExtractToDirectoryAsync(archiveStream, this.GamePath, overwriteFiles: true);
        }
        else if (fileType == "tar.gz")
        {
            // TarFile extraction expects the destination folder to exist already, which the zip
            // branch doesn't need.
            Directory.CreateDirectory(this.GamePath);

            using var archiveStream = File.OpenRead(path);
            using var gzipStream = new GZipStream(archiveStream, CompressionMode.Decompress);
            await TarFile.ExtractToDirectoryAsync(gzipStream, this.GamePath, overwriteFiles: true);
        }
        else
        {
            throw new NotImplementedException("Unknown archive to setup.. oops!");
        }
    }
}
