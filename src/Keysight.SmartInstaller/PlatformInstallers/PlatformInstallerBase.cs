/*
 * Implements the install sequence shared by all platforms on top of abstract platform hooks. It
 * first makes sure .NET is present and runs the update-preparation actions, then unpacks the
 * OpenTAP zip for the chosen architecture into the destination. Next, for each install group that
 * has no option or a chosen one, it installs the group's packages through the tap executable,
 * copies its files and runs its actions, and finally registers the installation. Package and
 * payload files are looked up under Files in the current directory. Each step reports through the
 * Logged event, and a failing step throws InstallerException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Avalonia.Logging;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Models.Manifest;

namespace Keysight.SmartInstaller.PlatformInstallers;

/// <summary>
/// The install steps that are the same on every platform: OpenTAP, the chosen packages, files and actions, through OpenTAP's tap.
/// </summary>
public abstract class PlatformInstallerBase : IPlatformInstaller
{
    public event Action<LogMessage> Logged;

    protected abstract string TapExecutableFileName { get; }

    public abstract string GetDefaultInstallationPath(InstallationContext context);
    public abstract string GetDefaultInstallationPathForCurrentBitness(InstallationContext context, InstallationOption bitness);
    public abstract ExistingInstallation? GetExistingInstallation(InstallationContext context);
    public abstract bool IsDotNetInstalled(InstallationContext context);
    public abstract void InstallDotNet(InstallationContext context);
    public abstract void RegisterInstallation(InstallationContext context);
    public abstract void UnregisterInstallation(InstallationContext context);
    public abstract void Uninstall(InstallationContext context);
    public abstract void OnLaunchExecutable(InstallationContext context, string executablePath);

    protected virtual void OnOpenTapInstalled(InstallationContext context)
    {
    }

    public virtual void Install(InstallationContext context)
    {
        var configuration = context.InstallConfiguration;
        var destination = configuration.Destination;
        // With Clean, the run counts as a fresh install even when IsUpdate is set, so
        // PrepareUpdate is skipped and every action runs.
        var isUpdate = configuration.IsUpdate && !configuration.Clean;

        if (!IsDotNetInstalled(context))
        {
            LogHeader("Installing .NET");
            InstallDotNet(context);
        }

        if (isUpdate)
        {
            foreach (var action in context.Installer.PrepareUpdate?.Actions ?? [])
                RunAction(action, destination);
        }

        var openTaps = context.Installer.OpenTap;
        // Takes the first OpenTAP package whose architecture matches the chosen option. If none
        // matches but exactly one package is listed, that package is used anyway; otherwise the
        // install fails.
        var openTap = openTaps.FirstOrDefault(tap => new Architecture(tap.Architecture).Matches(configuration.InstallationOption))
                      ?? (openTaps.Count == 1 ? openTaps[0] : throw new InstallerException($"No OpenTAP package for {configuration.InstallationOption}"));
        LogHeader($"Installing OpenTAP {openTap.Version} into '{destination}'");
        Directory.CreateDirectory(destination);
        // overwriteFiles lets an update or a reinstall unpack over existing files instead of
        // failing on them.
        ZipFile.ExtractToDirectory(PackageFile(openTap), destination, overwriteFiles: true);
        OnOpenTapInstalled(context);

        // Groups with an empty Option always install; any other group installs only if the user
        // chose that option by name.
        var chosenOptions = configuration.Options.Select(option => option.Name).ToHashSet();
        foreach (var install in context.Installer.Install.Where(i => string.IsNullOrEmpty(i.Option) || chosenOptions.Contains(i.Option)))
        {
            foreach (var package in install.PackageSpecifiers)
            {
                LogHeader($"Installing {package.Name} {package.Version}");
                var exitCode = StartProcess(Path.Combine(destination, TapExecutableFileName), ["package", "install", PackageFile(package)],
                    package.PrivilegesRequired, destination);
                if (exitCode != 0)
                    throw new InstallerException($"Failed to install package {package.Name} (exit code {exitCode})");
            }

            foreach (var file in install.Files ?? [])
            {
                var target = Path.Combine(destination, file.Path);
                LogInfo($"Copying {file.SourcePath} to '{target}'");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Sources are read from the Files folder under the current directory, where the
                // extracted payload lives.
                FileSystem.CopyWithRetry(Path.Combine(Directory.GetCurrentDirectory(), "Files", file.SourcePath), target);
            }

            // On an update only actions marked ExecuteOnUpdate run; on a fresh install all of them
            // run.
            foreach (var action in (install.Actions ?? []).Where(action => action.ExecuteOnUpdate || !isUpdate))
                RunAction(action, destination);
        }

        // Registration is reached only after every group succeeded, because any failure above
        // throws first.
        RegisterInstallation(context);
    }

    /// <summary>
    /// Runs the PrepareUninstall actions, then uninstalls every package of the existing installation. Returns tap's exit code.
    /// </summary>
    protected int UninstallAllPackages(InstallationContext context)
    {
        // Callers must call this only when ExistingInstallation is set.
        var location = context.InstallConfiguration.ExistingInstallation!.Location;
        foreach (var action in context.Installer.PrepareUninstall?.Actions ?? [])
            RunAction(action, location);

        // Package names are the folders under Packages that contain a package.xml; any other
        // folder is ignored. For example, Packages/OpenTAP holding a package.xml yields "OpenTAP".
        var packages = Directory.GetDirectories(Path.Combine(location, "Packages"))
            .Where(folder => File.Exists(Path.Combine(folder, "package.xml")))
            .Select(Path.GetFileName)
            .ToList();
        LogHeader($"Uninstalling packages: {string.Join(", ", packages)}");
        // All names go to a single tap call, "package uninstall A B ...", run from the
        // installation folder.
        return StartProcess(Path.Combine(location, TapExecutableFileName), ["package", "uninstall", .. packages], false, location);
    }

    /// <summary>
    /// Virtual so a platform can change how processes start; this version sends each output line to
    /// LogInfo and returns the exit code.
    /// </summary>
    protected virtual int StartProcess(string executable, List<string> arguments, bool runPrivileged, string? targetDir)
    {
        return ProcessHelpers.Exec(new ProcessStartInfo(executable, arguments) { WorkingDirectory = targetDir ?? "" }, LogInfo);
    }

    public void LaunchExecutable(InstallationContext context)
    {
        // The executable path is taken relative to the destination, and LaunchOnExit must be set.
        OnLaunchExecutable(context, Path.Combine(context.InstallConfiguration.Destination, context.Installer.LaunchOnExit!.Executable));
    }

    private void RunAction(ActionElement action, string folder)
    {
        // An executable found in the target folder is run from there; otherwise its name is passed
        // to the process start as given.
        var executable = Path.Combine(folder, action.Executable);
        if (!File.Exists(executable))
            executable = action.Executable;

        var description = action.OverrideLogMessage ?? $"{action.Executable} {action.Arguments}";
        LogHeader(description);
        // With HideOutput the process output is dropped instead of logged.
        var exitCode = ProcessHelpers.Exec(executable, action.Arguments, action.HideOutput ? null : LogInfo, workingDirectory: folder);
        if (exitCode == 0)
            return;
        // AllowFailure turns a non-zero exit into a warning and lets the install continue.
        if (!action.AllowFailure)
            throw new InstallerException($"'{description}' failed with exit code {exitCode}");
        LogWarning($"'{description}' failed with exit code {exitCode}; continuing.");
    }

    private static string PackageFile(PackageSpecifier package)
    {
        // Package files are expected under Files in the current directory by their cache name; a
        // missing one fails with InstallerException.
        var path = Path.Combine(Directory.GetCurrentDirectory(), "Files", package.GetPackageCacheName());
        return File.Exists(path) ? path : throw new InstallerException($"Package file not found: {package.GetPackageCacheName()}");
    }

    /// <summary>
    /// Each log helper raises Logged only when something is subscribed; with no subscriber the
    /// message is dropped.
    /// </summary>
    protected void LogHeader(string message) => Logged?.Invoke(new LogMessage(message) { IsHeader = true });
    protected void LogInfo(string message) => Logged?.Invoke(new LogMessage(message));
    protected void LogDebug(string message) => Logged?.Invoke(new LogMessage(message) { LogLevel = LogEventLevel.Debug });
    protected void LogWarning(string message) => Logged?.Invoke(new LogMessage(message) { LogLevel = LogEventLevel.Warning });
    protected void LogError(string message) => Logged?.Invoke(new LogMessage(message) { LogLevel = LogEventLevel.Error });
}
