/*
 * Checks a Velopack update feed, read from LORLAVIO_UPDATE_URL or else a built-in address. When a
 * newer release exists, it downloads that release and restarts into it.
 */
using System;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace LorlaVio;

public static class Updater
{
    public static async Task CheckAndApplyAsync()
    {
        var manager = new UpdateManager(Environment.GetEnvironmentVariable("LORLAVIO_UPDATE_URL") ?? "https://updates.example/bin/updater");
        // A copy not installed through Velopack skips updating entirely.
        if (!manager.IsInstalled)
            return;

        var update = await manager.CheckForUpdatesAsync();
        if (update == null) 
            return;
        await manager.DownloadUpdatesAsync(update);

        manager.ApplyUpdatesAndRestart(update);
    }
}
