/*
 * Code-behind of the pre-options page; the empty WhenActivated lets ReactiveUI activate its view
 * model.
 */
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views.Pages;

public partial class PreOptionsView : ReactiveUserControl<PreOptionsViewModel>
{
    public PreOptionsView()
    {
        InitializeComponent();
        this.WhenActivated(_ => { });
    }
}
