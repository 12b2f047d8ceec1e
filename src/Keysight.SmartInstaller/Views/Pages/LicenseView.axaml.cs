/*
 * Code-behind of the license page: it turns on ReactiveUI activation and opens the license file
 * from an event handler.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views.Pages;

public partial class LicenseView : ReactiveUserControl<LicenseViewModel>
{
    public LicenseView()
    {
        InitializeComponent();
        this.WhenActivated(_ => { });
    }

    /// <summary> Opens the EULA with the system's viewer. </summary>
    private async void OpenLicense(object sender, RoutedEventArgs e)
    {
        // Opens the file at the view model's PdfPath with the system's default handler; the method
        // is async void because it is an event handler.
        await TopLevel.GetTopLevel(this)!.Launcher.LaunchFileInfoAsync(new FileInfo(ViewModel!.PdfPath));
    }
}
