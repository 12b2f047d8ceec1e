/*
 * Shows a standard message box as a modal dialog owned by the desktop main window. It runs on the
 * UI thread, so callers on any thread can await the clicked button.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System.Threading.Tasks;

namespace Keysight.SmartInstaller.Helpers;

public static class DialogHelper
{
    public static async Task<ButtonResult> CreateDialog(string title, string message, ButtonEnum buttons = ButtonEnum.Ok)
    {
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var messageBoxStandardWindow = MessageBoxManager.GetMessageBoxStandard(title, message, buttons);
            // Both null-forgiving operators assume a classic desktop lifetime whose main window
            // already exists.
            var lifetime = Avalonia.Application.Current!.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            return await messageBoxStandardWindow.ShowWindowDialogAsync(lifetime!.MainWindow!);
        });
    }
}
