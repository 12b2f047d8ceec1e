using System;
using Keysight.SmartInstaller.Models;

namespace Keysight.SmartInstaller.PlatformInstallers;

/// <summary>
/// The platform's part of the installer: WindowsInstaller or LinuxInstaller.
/// </summary>
public interface IPlatformInstaller
{
    /// <summary> Each log line of the running operation. </summary>
    event Action<LogMessage> Logged;

    ExistingInstallation? GetExistingInstallation(InstallationContext context);
    string GetDefaultInstallationPath(InstallationContext context);
    string GetDefaultInstallationPathForCurrentBitness(InstallationContext context, InstallationOption bitness);
    void Install(InstallationContext context);
    void Uninstall(InstallationContext context);
    void UnregisterInstallation(InstallationContext context);
    void LaunchExecutable(InstallationContext context);
}
