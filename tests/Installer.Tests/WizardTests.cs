/*
 * Drives the wizard's view models headlessly. Services loads a payload as Payload.Load does, then
 * builds the same service provider that Program.CreateServices builds, and each test resolves view
 * models from it. PageNames lists only the pages on display, so the tests can compare page sets
 * for a fresh install, a configuration without a EULA, an uninstall and an existing installation.
 * The tests also check when Next is allowed, that the options page writes the checked options back
 * to the context, and a quiet install through InstallViewModel that runs to completion on the UI
 * dispatcher.
 */
using System;
using System.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.ViewModels;
using Keysight.SmartInstaller.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Keysight.SmartInstaller.Tests;

public class WizardTests
{
    private static ServiceProvider Services(string payload, params string[] args)
    {
        var (context, installer) = Payload.Load(payload, args);
        return Program.CreateServices(context, installer, new ResourceExtractor(), new ConsoleLogSink(false));
    }

    /// <summary>
    /// Pages with Display false stay in window.Pages but are left out of this list.
    /// </summary>
    private static string[] PageNames(MainWindowViewModel window) => window.Pages.Where(p => p.Display).Select(p => p.PageName).ToArray();

    [AvaloniaFact]
    public void LicensePageHoldsNextUntilAcceptedAndDestinationInstalls()
    {
        var window = Services(Payload.Create()).GetRequiredService<MainWindowViewModel>();
        // The application name comes from the payload's configuration.
        Assert.Equal("Example Test Suite", window.ApplicationName);
        Assert.Equal(["Welcome", "License", "Options", "Destination", "Install"], PageNames(window));

        window.NavigateNextCommand.Execute(null);
        var license = Assert.IsType<LicenseViewModel>(window.CurrentPage);
        // On the License page, Next stays disabled until LicenseAccepted is true.
        Assert.False(window.NavigateNextCommand.CanExecute(null));
        license.LicenseAccepted = true;
        Assert.True(window.NavigateNextCommand.CanExecute(null));

        window.NavigateNextCommand.Execute(null);
        // These two steps move from License through Options to Destination.
        window.NavigateNextCommand.Execute(null);
        Assert.IsType<DestinationViewModel>(window.CurrentPage);
        // On the page before Install, the Next button reads "Install". Going back to Options turns
        // it into "Next" again.
        Assert.Equal("Install", window.NextButtonTitle);
        window.NavigatePreviousCommand.Execute(null);
        Assert.IsType<OptionsViewModel>(window.CurrentPage);
        Assert.Equal("Next", window.NextButtonTitle);
    }

    [AvaloniaFact]
    public void WithoutEulaThereIsNoLicensePage()
    {
        // With EULA set to null in the configuration, the License page is not displayed.
        var window = Services(Payload.Create(config => config.EULA = null)).GetRequiredService<MainWindowViewModel>();

        Assert.Equal(["Welcome", "Options", "Destination", "Install"], PageNames(window));
    }

    [AvaloniaFact]
    public void OptionsPageHandsOnOnlyTheCheckedOptions()
    {
        var services = Services(Payload.Create());
        var options = services.GetRequiredService<OptionsViewModel>();
        // Activate returns a disposable. Disposing it deactivates the page, and the choices below
        // reach the context only then.
        var page = options.Activator.Activate();
        var all = options.GroupedOptionsList.SelectMany(g => g.Options).ToList();
        Assert.Equal([true, false], all.Select(o => o.IsDefault)); // Settings, Demo (Default="false")

        // The defaults are swapped: Settings is unchecked and Demo is checked.
        all[0].IsDefault = false;
        all[1].IsDefault = true;
        page.Dispose();

        // Only Demo is handed on, so unchecked options are left out, even default ones.
        Assert.Equal(["Demo"], services.GetRequiredService<Models.InstallationContext>().InstallConfiguration.Options.Select(o => o.Name));
    }

    [AvaloniaFact]
    public void UninstallShowsOptionsWhoseRemoveBoxEnablesUninstall()
    {
        var payload = Payload.Create();
        // A first install gives the uninstall run something registered to remove.
        Payload.Run(payload, "--quiet", "--dest", System.IO.Path.Combine(payload, "Installed"));
        var services = Services(payload, "--uninstall");
        var window = services.GetRequiredService<MainWindowViewModel>();
        Assert.Equal(["Welcome", "Options", "Uninstall"], PageNames(window));

        window.NavigateNextCommand.Execute(null);
        var options = Assert.IsType<OptionsViewModel>(window.CurrentPage);
        // The using keeps the page active until the test ends.
        using var _ = options.Activator.Activate();
        Assert.Equal("Uninstall", window.NextButtonTitle);
        // Uninstall stays disabled until CleanInstall, the remove box, is checked.
        Assert.False(window.NavigateNextCommand.CanExecute(null));
        options.CleanInstall = true;
        Assert.True(window.NavigateNextCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public void ExistingInstallationShowsPreOptions()
    {
        var payload = Payload.Create();
        var destination = System.IO.Path.Combine(payload, "Installed");
        Payload.Run(payload, "--quiet", "--dest", destination);

        var services = Services(payload);
        var window = services.GetRequiredService<MainWindowViewModel>();
        var preOptions = services.GetRequiredService<PreOptionsViewModel>();

        // The PreOptions page sits directly before the Options page.
        Assert.Equal(window.Pages.IndexOf(services.GetRequiredService<OptionsViewModel>()) - 1, window.Pages.IndexOf(preOptions));
        // The version and location come from the installation made above.
        Assert.Equal("1.2.0", preOptions.ExistingInstallationVersion);
        Assert.Equal($"({destination})", preOptions.ExistingInstallationLocation);
        Assert.True(preOptions.IsUpgrade);

        // A --clean argument checks the box in advance and also sets Clean in the configuration.
        var clean = Services(payload, "--clean");
        Assert.True(clean.GetRequiredService<PreOptionsViewModel>().CleanInstall);
        Assert.True(clean.GetRequiredService<Models.InstallationContext>().InstallConfiguration.Clean);
    }

    [AvaloniaFact]
    public void QuietRunOnAnExistingInstallationKeepsItsCommandLine()
    {
        var payload = Payload.Create();
        var old = System.IO.Path.Combine(payload, "Old");
        Payload.Run(payload, "--quiet", "--dest", old);
        var leftover = System.IO.Path.Combine(old, "leftover.txt");
        // This file lets the test show that --clean removed the old installation's content.
        System.IO.File.WriteAllText(leftover, "from the old installation");
        // The new destination differs from the old one, so the run moves the installation.
        var destination = System.IO.Path.Combine(payload, "New");

        // As App's quiet path: the window's view model (its lock and Exit), then the Install page activated.
        var services = Services(payload, "--quiet", "--clean", "--dest", destination);
        services.GetRequiredService<MainWindowViewModel>();
        var install = services.GetRequiredService<InstallViewModel>();
        // PushFrame runs the UI dispatcher until Completed sets Continue to false. Without it, the
        // asserts would run before the install finishes.
        var frame = new DispatcherFrame();
        install.Completed += (_, _) => frame.Continue = false;
        install.Activator.Activate();
        Dispatcher.UIThread.PushFrame(frame);

        Assert.Equal(ProgressState.Success, install.State);
        Assert.False(System.IO.File.Exists(leftover));
        Assert.True(System.IO.File.Exists(System.IO.Path.Combine(destination, "Packages/CorePlugins/CorePlugins.txt")));
        // The registration now points at the new destination.
        Assert.Equal(destination, Payload.Load(payload).Context.InstallConfiguration.ExistingInstallation.Location);
    }
}
