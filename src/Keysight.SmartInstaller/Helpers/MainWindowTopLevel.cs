/*
 * Fetches the launcher of the desktop main window's top level, used to open files or URIs. It
 * throws InvalidOperationException when there is no classic desktop lifetime or no main window
 * yet.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using System;

namespace Keysight.SmartInstaller.Helpers;

public static class MainWindowTopLevel
{
    public static ILauncher GetLauncher()
    {
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (lifetime == null)
        {
            throw new InvalidOperationException("Can't find application lifetime");
        }

        if (lifetime.MainWindow == null)
        {
            throw new InvalidOperationException("Main window is not available");
        }
        return TopLevel.GetTopLevel(lifetime.MainWindow).Launcher;
    }
}
