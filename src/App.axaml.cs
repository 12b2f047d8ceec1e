/*
 * Avalonia application object: it loads its XAML, then, under a classic desktop lifetime, either
 * opens the main window bound to the shared MainWindowViewModel or, when the configuration is
 * quiet, starts the install page's work with no window at all. In quiet mode the app exits through
 * the main view model's exit command once the operation completes. Every view model comes from the
 * injected service provider, so these are the same singletons used elsewhere.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.ViewModels;
using Keysight.SmartInstaller.ViewModels.Pages;
using Keysight.SmartInstaller.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Keysight.SmartInstaller;

public partial class App(IServiceProvider services) : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var mainWindowViewModel = services.GetRequiredService<MainWindowViewModel>();
            if (services.GetRequiredService<InstallationContext>().InstallConfiguration.Quiet)
            {
                // No window: run the operation at once and leave when it ends.
                var installViewModel = services.GetRequiredService<InstallViewModel>();
                // The exit is posted to the UI thread, so the command runs there whatever thread
                // raises Completed.
                installViewModel.Completed += (_, _) => Dispatcher.UIThread.Post(() => mainWindowViewModel.ExitCommand.Execute(null));
                // No view exists to activate the view model, so its Activator is activated here
                // directly.
                installViewModel.Activator.Activate();
            }
            else
            {
                desktop.MainWindow = new MainWindow { DataContext = mainWindowViewModel };
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
