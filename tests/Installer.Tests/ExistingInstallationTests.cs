/*
 * Tests runs on a payload that is already installed. Installed() does a quiet install into a
 * folder inside the payload. Later loads of the same payload find that installation through its
 * registration under the temporary HOME, which is keyed by the payload's ID. The tests cover an
 * update, uninstall with and without --clean, a clean uninstall of the registration folder itself,
 * and an uninstall with nothing registered.
 */
using System.IO;
using Keysight.SmartInstaller.Models;
using Xunit;

namespace Keysight.SmartInstaller.Tests;

public class ExistingInstallationTests
{
    private static (string Payload, string Destination) Installed()
    {
        var payload = Payload.Create();
        var destination = Path.Combine(payload, "Installed");
        // This run registers the destination, so later runs without --dest find it as the existing
        // installation.
        Payload.Run(payload, "--quiet", "--dest", destination);
        return (payload, destination);
    }

    [Fact]
    public void UpdateRunsPrepareUpdateAndSkipsActionsNotForUpdates()
    {
        var (payload, destination) = Installed();
        // With this file removed, its absence after the update shows that the install-only action
        // did not run again.
        File.Delete(Path.Combine(destination, "first-install.txt"));

        // No --dest is given, so the update must take its destination from the existing
        // installation.
        var (context, _) = Payload.Run(payload, "--quiet");

        Assert.True(context.InstallConfiguration.IsUpdate);
        Assert.Equal(destination, context.InstallConfiguration.Destination);
        Assert.True(File.Exists(Path.Combine(destination, "update.txt")));
        Assert.False(File.Exists(Path.Combine(destination, "first-install.txt")));
    }

    [Fact]
    public void UninstallWithCleanRemovesFolderShortcutsAndRegistration()
    {
        var (payload, destination) = Installed();

        var (context, _) = Payload.Run(payload, "--uninstall", "--quiet", "--clean");

        Assert.False(Directory.Exists(destination));
        Assert.False(File.Exists(Payload.DesktopEntry));
        Assert.False(File.Exists(Payload.RegistrationFile(context)));
        // Loading again finds no registration, so there is no existing installation.
        Assert.Null(Payload.Load(payload).Context.InstallConfiguration.ExistingInstallation);
    }

    [Fact]
    public void UninstallWithCleanOfTheRegistrationFolderItselfFinishes()
    {
        var payload = Payload.Create();
        // The destination is the same folder that holds the registrations (see
        // Payload.RegistrationFile), so the clean uninstall deletes its own registration folder.
        var registrationFolder = Path.Combine(Payload.Home, ".local", "share", "Keysight");
        Payload.Run(payload, "--quiet", "--dest", registrationFolder);

        // The test passes only if this call returns without throwing and the folder is gone.
        Payload.Run(payload, "--uninstall", "--quiet", "--clean");

        Assert.False(Directory.Exists(registrationFolder));
    }

    [Fact]
    public void UninstallWithoutCleanKeepsTheFolderButNotThePackages()
    {
        var (payload, destination) = Installed();

        Payload.Run(payload, "--uninstall", "--quiet");

        Assert.True(File.Exists(Path.Combine(destination, "uninstall.txt"))); // PrepareUninstall
        // The folder stays, but the packages and the tap executable are removed.
        Assert.False(Directory.Exists(Path.Combine(destination, "Packages/CorePlugins")));
        Assert.False(File.Exists(Path.Combine(destination, "tap")));
    }

    [Fact]
    public void UninstallWhenNothingIsRegisteredFails()
    {
        var payload = Payload.Create();

        // The new payload has a fresh ID, so nothing is registered for it.
        var exception = Assert.Throws<InstallerException>(() => Payload.Run(payload, "--uninstall", "--quiet"));

        Assert.Contains("is not installed", exception.Message);
    }
}
