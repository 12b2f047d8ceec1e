/*
 * Runs the quiet install end to end. On success, the destination holds OpenTAP, the default
 * packages, the payload files and the actions' output, and the installation is registered with a
 * desktop entry. When a package, an action or a package file is broken or missing, the run throws
 * InstallerException naming the cause. The installer program itself then exits with code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Models.Manifest;
using Xunit;

namespace Keysight.SmartInstaller.Tests;

public class InstallTests
{
    [Fact]
    public void QuietInstallInstallsOpenTapPackagesFilesAndActions()
    {
        var payload = Payload.Create();
        // The destination lies inside the payload folder, so each test has its own.
        var destination = Path.Combine(payload, "Installed");

        var (context, log) = Payload.Run(payload, "--quiet", "--dest", destination);

        Assert.True(File.Exists(Path.Combine(destination, "tap")));
        Assert.True(File.Exists(Path.Combine(destination, "Packages/CorePlugins/CorePlugins.txt")));
        // Demo is off by default, so its package is not installed.
        Assert.False(Directory.Exists(Path.Combine(destination, "Packages/DemoPlugins")));
        Assert.True(File.Exists(Path.Combine(destination, "Settings/Bench/Bench.xml")));
        Assert.Equal("installed\n", File.ReadAllText(Path.Combine(destination, "action.txt")));
        Assert.Contains("Writing action.txt", log);
        // The log carries the action's own message but not the command line it ran.
        Assert.DoesNotContain("echo installed", log);
        Assert.DoesNotContain("\noptional step\n", log); // HideOutput; its exit code 3 is allowed
        // The registration file under HOME records the destination.
        Assert.Contains(destination, File.ReadAllText(Payload.RegistrationFile(context)));
        // The desktop entry starts the quoted path of the installed program.
        Assert.Contains($"\"{Path.Combine(destination, "hello")}\"", File.ReadAllText(Payload.DesktopEntry));
    }

    [Fact]
    public void FailingPackageOrActionFailsTheInstall()
    {
        var brokenPackage = Payload.Create();
        // A text file in place of the packed package cannot be opened as a zip, so installing
        // CorePlugins fails.
        File.WriteAllText(Path.Combine(brokenPackage, "Files/CorePlugins.1.0.0.Linux.TapPackage"), "not a zip");
        var exception = Assert.Throws<InstallerException>(() => Payload.Run(brokenPackage, "--quiet", "--dest", Path.Combine(brokenPackage, "Installed")));
        Assert.Contains("CorePlugins", exception.Message);
        // The program itself, run quietly, tells the failure by its exit code.
        var quietRun = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Installer.dll"), "--quiet", "--dest", Path.Combine(brokenPackage, "Installed")])
            { WorkingDirectory = brokenPackage, RedirectStandardOutput = true };
        using (var program = Process.Start(quietRun))
        {
            // Reading stdout to its end before WaitForExit keeps the redirected pipe from filling
            // and blocking the child process.
            program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            Assert.Equal(1, program.ExitCode);
        }

        // The edit adds a shell action that exits with code 4 to the first install step.
        var failingAction = Payload.Create(config => config.Install[0].Actions.Add(new ActionElement { Executable = "sh", Arguments = "-c \"exit 4\"" }));
        exception = Assert.Throws<InstallerException>(() => Payload.Run(failingAction, "--quiet", "--dest", Path.Combine(failingAction, "Installed")));
        Assert.Contains("exit code 4", exception.Message);
    }

    [Fact]
    public void MissingPackageFileFailsWithItsName()
    {
        var payload = Payload.Create();
        // The configuration still lists this package, but its file is gone.
        File.Delete(Path.Combine(payload, "Files/CorePlugins.1.0.0.Linux.TapPackage"));

        var exception = Assert.Throws<InstallerException>(() => Payload.Run(payload, "--quiet", "--dest", Path.Combine(payload, "Installed")));

        Assert.Contains("CorePlugins.1.0.0.Linux.TapPackage", exception.Message);
    }
}
