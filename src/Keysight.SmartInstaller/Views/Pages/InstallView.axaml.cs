/*
 * Code-behind of the install page; the empty WhenActivated lets ReactiveUI activate its view
 * model.
 */
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views.Pages;

public partial class InstallView : ReactiveUserControl<InstallViewModel>
{
    public InstallView()
    {
        InitializeComponent();
        this.WhenActivated(_ => { });
    }
}
