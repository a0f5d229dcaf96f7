/*
 * Entry point that lets Velopack run its install and update hooks first, then builds and starts
 * the Avalonia desktop app with platform detection, the Inter font and trace logging.
 */
using System;
using Avalonia;
using Velopack;

namespace LorlaVio;

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
