using Keysight.SmartInstaller.Models.Manifest;
using System.Collections.Generic;
using System.IO;

namespace Keysight.SmartInstaller.Models;

/// <summary>
/// Filled by InstallationContext.Load: defaults from the config file and any existing installation
/// first, then command-line arguments override them. Destination is required, so the context starts
/// it with the unexpanded DefaultInstallDir and replaces it later. Options can hold the same option
/// twice when it is both a default and passed with --option.
/// </summary>
public class InstallConfiguration
{
    /// <summary>
    /// Destination where OpenTAP is installed
    /// </summary>
    public required string Destination { get; set; }

    /// <summary>
    /// When installing, do _not_ use any existing OpenTAP installation and don't reuse their settings (e.g. own path, effective auto-update, ...).
    /// However, their data - such as installed packages - will be used.
    /// </summary>
    public bool Clean { get; set; }

    /// <summary>
    /// When the installation is an update
    /// </summary>
    public bool IsUpdate { get; set; }

    /// <summary>
    /// If we should keep the existing installation when updating/cleaning
    /// </summary>
    public bool KeepExisting { get; set; }

    /// <summary>
    /// If the installation is an uninstallation
    /// </summary>
    public bool IsUninstall { get; set; }

    /// <summary>
    /// Do the installation without human interaction
    /// </summary>
    public bool Quiet { get; set; }

    /// <summary>
    /// More verbose logging
    /// </summary>
    public bool Verbose { get; set; }

    /// <summary>
    /// If we have set a bitness for the installation - enforces this bitness version of the OpenTAP installation
    /// </summary>
    public InstallationOption InstallationOption { get; set; }

    /// <summary>
    /// Installer Destination Path (Path where this program resides)
    /// </summary>
    public string InstallerPath { get; set; }

    /// <summary>
    /// Existing installation found on the system
    /// </summary>
    public ExistingInstallation? ExistingInstallation { get; set; }

    /// <summary>
    /// List of options that are user selected
    /// </summary>
    public List<Option> Options { get; set; } = new();
}
