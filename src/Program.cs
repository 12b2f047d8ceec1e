/*
 * Entry point: parses the arguments, makes --dest absolute, unpacks the embedded payload, picks
 * the Windows or Linux installer, loads the installation context, registers everything as
 * singletons and starts Avalonia, headless when quiet. The order matters: --dest must be resolved
 * before extraction changes the current directory, and the context must be loaded before the app
 * is built, since both BuildAvaloniaApp and App read its Quiet setting.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using Keysight.SmartInstaller.ViewModels;
using Keysight.SmartInstaller.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace Keysight.SmartInstaller;

public static class Program
{
    /// <summary>
    /// STAThread puts the main thread in a single-threaded apartment, which Windows UI APIs expect.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var arguments = new ArgumentCollection(args);
        // --verbose is a plain flag; its presence alone passes true to the console sink.
        ILogSink log = new ConsoleLogSink(arguments.Contains("verbose"));
        // Extract makes the payload's temporary folder the current directory, so a relative --dest is taken from here first.
        if (arguments.GetOrDefault("dest") is { Value: not null } dest)
            dest.Values[^1] = Path.GetFullPath(dest.Value);
        var resourceExtractor = new ResourceExtractor();
        resourceExtractor.Extract();

        // Any operating system other than Windows gets the Linux installer.
        IPlatformInstaller installer = OperatingSystem.IsWindows() ? new WindowsInstaller() : new LinuxInstaller();
        var context = new InstallationContext(arguments, log);
        context.Load(installer);

        var services = CreateServices(context, installer, resourceExtractor, log);
        BuildAvaloniaApp(services, context.InstallConfiguration.Quiet).StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// One instance each of the context, the platform installer, the services and every view model.
    /// </summary>
    public static ServiceProvider CreateServices(InstallationContext context, IPlatformInstaller installer,
        ResourceExtractor resourceExtractor, ILogSink log)
    {
        // As singletons, App, the pages and the install service all share one context, one
        // installer and one instance of each view model.
        return new ServiceCollection()
            .AddSingleton(context)
            .AddSingleton(installer)
            .AddSingleton(resourceExtractor)
            .AddSingleton<InstallService>()
            .AddSingleton(log)
            .AddSingleton<MainWindowViewModel>()
            .AddSingleton<WelcomeViewModel>()
            .AddSingleton<LicenseViewModel>()
            .AddSingleton<PreOptionsViewModel>()
            .AddSingleton<OptionsViewModel>()
            .AddSingleton<DestinationViewModel>()
            .AddSingleton<InstallViewModel>()
            .AddSingleton<FailedViewModel>()
            .BuildServiceProvider();
    }

    public static AppBuilder BuildAvaloniaApp(IServiceProvider services, bool quiet)
    {
        // App receives the provider so it can resolve its view models after Avalonia has started.
        var builder = AppBuilder.Configure(() => new App(services)).UseReactiveUI();
        // --quiet shows no window, so it needs no display either.
        return quiet ? builder.UseHeadless(new AvaloniaHeadlessPlatformOptions()) : builder.UsePlatformDetect();
    }
}
