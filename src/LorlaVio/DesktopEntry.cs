/*
 * Registers the running AppImage with the Linux desktop by copying the bundled icon into the
 * user's local data folder and writing a .desktop launcher beside it that points at that AppImage
 * and icon.
 */
using System;
using System.IO;
using Avalonia.Platform;

namespace LorlaVio;

public static class DesktopEntry
{
    public static void Install()
    {
        var appImagePath = Environment.GetEnvironmentVariable("APPIMAGE");

        // Only an AppImage launch sets APPIMAGE, and the Exec line needs that path, so other
        // platforms and other launches write nothing.
        if (!OperatingSystem.IsLinux() || string.IsNullOrEmpty(appImagePath))
            return;

        var data = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create);

        var iconPath = Path.Combine(data, "icons", "LorlaVio.png");
        Directory.CreateDirectory(Path.GetDirectoryName(iconPath)!);
        // The icon and the entry file are overwritten on every start, so the launcher follows the
        // AppImage's current location.
        using (var icon = AssetLoader.Open(new Uri("avares://LorlaVio/Assets/icon-big.png")))
        using (var file = File.Create(iconPath))
            icon.CopyTo(file);

        var desktopEntry = Path.Combine(data, "applications", "LorlaVio.desktop");
        Directory.CreateDirectory(Path.GetDirectoryName(desktopEntry)!);

        File.WriteAllText(desktopEntry,
$"""
[Desktop Entry]
Type=Application
Name=LorlaVio
Exec="{appImagePath}"
Icon={iconPath}
Terminal=false
Categories=Game;

""");
    }
}
