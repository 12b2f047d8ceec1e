using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Headless;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Models.Manifest;
using Keysight.SmartInstaller.PlatformInstallers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Keysight.SmartInstaller.Tests.Payload))]

namespace Keysight.SmartInstaller.Tests;

/// <summary>
/// The example payload of stubs/ in a folder of its own, and the installer loaded on it as Program.Main loads it.
/// Every test runs with HOME in a temporary folder, where LinuxInstaller registers installations and writes desktop entries.
/// </summary>
public static class Payload
{
    /// <summary>
    /// One home for the whole test run; RegistrationFile and DesktopEntry resolve under it.
    /// </summary>
    public static readonly string Home = Directory.CreateTempSubdirectory("home").FullName;

    private static readonly string Stubs = FindStubs(AppContext.BaseDirectory);

    /// <summary>
    /// Field initializers run before this body, so Home exists before HOME points at it, and both
    /// happen before any installer is loaded.
    /// </summary>
    static Payload() => Environment.SetEnvironmentVariable("HOME", Home);

    /// <summary>
    /// Named by the assembly's AvaloniaTestApplication attribute; runs Avalonia headless, so no
    /// display is needed.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    /// <summary> A folder holding Files/: the example config (with an ID of its own, then edited), its files and packed packages. </summary>
    public static string Create(Action<Installer> edit = null)
    {
        var folder = Directory.CreateTempSubdirectory("payload").FullName;
        var files = Path.Combine(folder, "Files");
        // Packed packages are not copied; pack.sh writes fresh ones into the new Files folder.
        foreach (var source in Directory.GetFiles(Path.Combine(Stubs, "Files"), "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".TapPackage")))
        {
            var target = Path.Combine(files, Path.GetRelativePath(Path.Combine(Stubs, "Files"), source));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target);
        }
        using (var pack = Process.Start("sh", [Path.Combine(Stubs, "pack.sh"), files]))
            pack.WaitForExit();

        var configFile = Path.Combine(files, "SmartInstaller.Config.xml");
        Installer config;
        using (var read = File.OpenRead(configFile))
            config = Installer.FromXML(read);
        // A fresh ID per payload keeps registrations, which are keyed by ID under the shared HOME,
        // from colliding between tests.
        config.ID = Guid.NewGuid().ToString();
        edit?.Invoke(config);
        // File.Create truncates, so the edited config fully replaces the copied one.
        using var stream = File.Create(configFile);
        Installer.ToXML(stream, config);
        return folder;
    }

    public static (InstallationContext Context, LinuxInstaller Installer) Load(string payload, params string[] args)
    {
        // The current directory is process-wide, which is why the assembly turns off test
        // parallelization.
        Directory.SetCurrentDirectory(payload);
        var installer = new LinuxInstaller();
        var context = new InstallationContext(new ArgumentCollection(args), new ConsoleLogSink(false));
        context.Load(installer);
        return (context, installer);
    }

    /// <summary> Loads the installer on the payload and runs the operation the arguments ask for, as a --quiet run does. </summary>
    public static (InstallationContext Context, string Log) Run(string payload, params string[] args)
    {
        var (context, installer) = Load(payload, args);
        var log = new System.Text.StringBuilder();
        // Each message becomes one line of the returned log.
        new InstallService(context, installer).Run(message => log.AppendLine(message.Message));
        return (context, log.ToString());
    }

    public static string RegistrationFile(InstallationContext context) => Path.Combine(Home, ".local", "share", "Keysight", context.Installer.ID);

    public static string DesktopEntry => Path.Combine(Home, ".local", "share", "applications", "keysight_example_hello.desktop");

    /// <summary>
    /// Walks up from the test output folder to the first ancestor that holds stubs.
    /// </summary>
    private static string FindStubs(string folder) =>
        Directory.Exists(Path.Combine(folder, "stubs")) ? Path.Combine(folder, "stubs") : FindStubs(Path.GetDirectoryName(folder)!);
}
