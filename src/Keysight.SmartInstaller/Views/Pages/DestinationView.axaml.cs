/*
 * Code-behind of the destination page; the empty WhenActivated lets ReactiveUI activate its view
 * model.
 */
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views.Pages;

public partial class DestinationView : ReactiveUserControl<DestinationViewModel>
{
    public DestinationView()
    {
        InitializeComponent();
        this.WhenActivated(_ => { });
    }
}
