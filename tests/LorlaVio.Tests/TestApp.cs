using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(LorlaVio.Tests.TestApp))]
// The view models share one static Latest profile, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorlaVio.Tests;

public static class TestApp
{
    /// <summary>
    /// Profiles and desktop entries go to a temporary folder, never the real home; this runs
    /// before the first GameProfile is made.
    /// </summary>
    [ModuleInitializer]
    public static void KeepOutOfHome()
    {
        var home = Directory.CreateTempSubdirectory("lorlavio-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Join(home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Join(home, "data"));
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
