/*
 * Builds an in-memory catalogue of downloadable client builds by paging through an XML bucket
 * listing under bin/client/, then serves lookups and streams chosen archives to disk. Initalize
 * must run first: it fills buildArchives, which GetBuildArchive searches, and raises
 * GreatestVersion to the highest numeric version seen. TempDownloadArchiveTo names its output
 * temp.<extension>, keeping everything after the first dot of the key's file name, so the
 * extraction step can later pick a format from that same suffix.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

public class AssetFetcher
{
    public static string AssetEndpoint = Environment.GetEnvironmentVariable("LORLAVIO_ASSET_ENDPOINT") ?? "https://builds.example";
    private HttpClient httpClient = new HttpClient();

    private List<BuildArchive> buildArchives = new List<BuildArchive>();

    public String GreatestVersion = "0.0.0";

    /// <summary>
    /// Compares dotted numeric versions part by part over the shorter length, and a part that isn't
    /// an integer throws. Equal prefixes give false, so 1.2.3 against 1.2 and 1.2 against 1.2 both
    /// return false.
    /// </summary>
    public static bool VersionGreaterThan(String a, String b)
    {
        var versionAParts = a.Split(".").Select(int.Parse).ToList();
        var versionBParts = b.Split(".").Select(int.Parse).ToList();
        for (int i = 0; i < Math.Min(versionAParts.Count, versionBParts.Count); i++)
        {
            if (versionAParts[i] > versionBParts[i])
            {
                return true;
            }
            if (versionAParts[i] < versionBParts[i])
            {
                return false;
            }
        }
        return false;
    }

    public async Task Initalize()
    {
        const string binPrefix = "bin/client/";

        // After the prefix is stripped, a key like 1.4.2/cliffhome-linux.tar.gz gives group 1 =
        // 1.4.2 and group 2 = linux.
        Regex slugDataRegex = new Regex(@"(.+?)\/.*?-(windows|linux|macos).*");

        List<XElement> contents = await ListContents(binPrefix);
        foreach (XElement content in contents)
        {
            XNamespace ns = content.Name.Namespace;
            String key = content.Element(ns + "Key")?.Value ?? throw new ArgumentException("bad key");
            uint size = uint.Parse(content.Element(ns + "Size")?.Value ?? throw new ArgumentException("no size"));

            // Zero-size entries are skipped before the key is parsed at all.
            if (size == 0)
            {
                continue;
            }

            Match match = slugDataRegex.Match(key.Replace(binPrefix, ""));

            if (!match.Success) continue;
                
            // Groups.Values includes group 0, the whole match, so a successful match yields three
            // values and the pattern below discards the first.
            var groupValues = match.Groups.Values.Select(x => x.Value).ToList();

            if (groupValues is not [_, var versionWithExtras and not null, var archiveType and not null])
            {
                continue;
            }
            
            // Rejects versions with non-numeric parts so that int.Parse in VersionGreaterThan
            // can't throw on them.
            if (!versionWithExtras.Split(".").All(x => int.TryParse(x, out _)))
            {
                continue;
            }

            Console.WriteLine($"Found v{versionWithExtras} for {archiveType} @ {key}");

            if (VersionGreaterThan(versionWithExtras, GreatestVersion))
            {
                GreatestVersion = versionWithExtras;
            }

            // Entries with the same version and platform are all kept, and GetBuildArchive returns
            // the first one added.
            buildArchives.Add(new BuildArchive
            {
                Key = key, Size = size, Type = archiveType switch
                {
                    "windows" => BuildArchiveType.Windows,
                    "linux" => BuildArchiveType.Linux,
                    "macos" => BuildArchiveType.MacOS,
                    _ => throw new ArgumentException("Weird version"),
                }, Version = versionWithExtras
            });
        }
    }

    private async Task<List<XElement>> ListContents(String prefix)
    {
        List<XElement> contents = [];
        var marker = "";
        var truncated = true;

        while (truncated)
        {
            // Each request asks for up to 100 keys after marker, and the first request uses an
            // empty marker.
            var listingXml = await httpClient.GetStringAsync(
                $"{AssetEndpoint}/?max-keys=100&prefix={prefix}&marker={Uri.EscapeDataString(marker)}");

            XDocument doc = XDocument.Parse(listingXml);
            XNamespace ns = doc.Root!.Name.Namespace;

            var batch = doc.Descendants(ns + "Contents").ToList();
            contents.AddRange(batch);

            // Paging stops when the listing isn't truncated or returns no entries, so an empty
            // page can't loop forever; otherwise the next marker is the last key of this batch.
            truncated = doc.Root.Element(ns + "IsTruncated")?.Value == "true" && batch.Count > 0;
            marker = batch.LastOrDefault()?.Element(ns + "Key")?.Value ?? "";
        }

        return contents;
    }

    public BuildArchive? GetBuildArchive(string version, BuildArchiveType archiveType)
    {
        foreach (BuildArchive archive in buildArchives)
        {
            if (archive.Type == archiveType && archive.Version == version)
            {
                return archive;
            }
        }

        return null;
    }

    public async Task<string> FetchChangelog()
    {
        return await httpClient.GetStringAsync(AssetEndpoint + "/changelog.md");
    }

    public async Task<string> TempDownloadArchiveTo(BuildArchive archive, string dirPath, Action<long, long> progress)
    {
        string url = AssetEndpoint + "/" + archive.Key;
        // For a key ending in cliffhome-linux.tar.gz this yields tar.gz and a destination of
        // temp.tar.gz, while a file name with no dot makes the index throw.
        string fileType = Path.GetFileName(archive.Key).Split(".", 2)[1];
        string destPath = Path.Join(dirPath, "temp." + fileType);
        
        Console.Write(url + " -> " + destPath);
        
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed through the
        // 80 KB buffer instead of being held in memory.
        using var response = await httpClient.GetAsync(
            url,
            HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        await using var source = await response.Content.ReadAsStreamAsync();
        await using var destination = new FileStream(
            destPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            useAsync: true);
        
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        long bytesReadTotal = 0;
        
        while (true)
        {
            int bytesReadThisTime = await source.ReadAsync(
                buffer);
            if (bytesReadThisTime <= 0)
            {
                break;
            }

            await destination.WriteAsync(
                buffer.AsMemory(0, bytesReadThisTime));

            bytesReadTotal += bytesReadThisTime;
            // Progress reports the bytes written so far against the size from the listing, not the
            // response's content length.
            progress.Invoke(bytesReadTotal, archive.Size);
        }
        
        ArrayPool<byte>.Shared.Return(
            buffer);

        return destPath;
    }
}
