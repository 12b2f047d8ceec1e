/*
 * Dispatches the configured operation to the platform installer, forwarding its log lines to the
 * caller's callback while the operation runs.
 */
using System;
using Keysight.SmartInstaller.Models;

namespace Keysight.SmartInstaller.PlatformInstallers;

/// <summary>
/// Runs the operation the configuration asks for (install, clean reinstall or uninstall) through the platform installer.
/// </summary>
public class InstallService(InstallationContext context, IPlatformInstaller installer)
{
    public void Run(Action<LogMessage> log)
    {
        var configuration = context.InstallConfiguration;
        // The callback is attached only for this run and removed in finally, so a failing step
        // still detaches it and a later run does not log twice.
        installer.Logged += log;
        try
        {
            if (configuration.IsUninstall)
            {
                // Uninstalling with nothing installed fails with a message for the user.
                if (configuration.ExistingInstallation == null)
                    throw new InstallerException($"{context.Installer.Name} is not installed.");
                installer.Uninstall(context);
                installer.UnregisterInstallation(context);
                return;
            }

            // A clean run removes the existing installation before installing; otherwise the
            // install goes over what is there.
            if (configuration.Clean && configuration.ExistingInstallation != null)
            {
                installer.Uninstall(context);
            }
            installer.Install(context);
        }
        finally
        {
            installer.Logged -= log;
        }
    }
}
