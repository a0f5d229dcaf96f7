/*
 * Loads the XAML-defined application and, under a classic desktop lifetime, builds the main window
 * around a MainWindowViewModel. It then starts view-model setup, the update check and
 * desktop-entry installation without awaiting any of them, so the window can show before they
 * finish.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using LorlaVio.ViewModels;

namespace LorlaVio;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewmodel = new MainWindowViewModel();
            desktop.MainWindow = new MainWindow
            {
                DataContext = viewmodel,
            };
            viewmodel.InitalizeAsync().Forget();
            Updater.CheckAndApplyAsync().Forget();
            Task.Run(DesktopEntry.Install).Forget();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
