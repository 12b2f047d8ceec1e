namespace Keysight.SmartInstaller.Models;

/// <summary>
/// The bitness (architecture) of an OpenTAP installation.
/// </summary>
public enum InstallationOption
{
    None,
    X86,
    X64,
    Arm64
}
