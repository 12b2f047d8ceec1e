using System;

namespace Keysight.SmartInstaller.Models;

/// <summary>
/// An installation step failed; the message is shown to the user.
/// </summary>
public class InstallerException : Exception
{
    public InstallerException(string message) : base(message)
    {
    }

    public InstallerException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// .NET could not be installed; the user is asked to install it by hand.
/// </summary>
public class DotNetInstallException(string message) : InstallerException(message);
