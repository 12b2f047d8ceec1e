/*
 * Describes an installation already on the machine, as read back from its uninstall registration:
 * version, folder, architecture, bitness, optional shortcuts and the command that removes it.
 */
using System;
using System.Collections.Generic;
using Keysight.SmartInstaller.Models.Manifest;

namespace Keysight.SmartInstaller.Models;

public class ExistingInstallation
{
    public required string Version { get; init; }
    public required string Location { get; init; }
    public required string Architecture { get; init; }
    public InstallationOption Bitness { get; init; }
    public List<StartMenuShortcut>? Shortcuts { get; init; }
    public string UninstallString { get; init; } = string.Empty;
}
