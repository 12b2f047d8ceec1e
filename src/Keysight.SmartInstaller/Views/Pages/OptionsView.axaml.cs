/*
 * Code-behind of the options page; the empty WhenActivated lets ReactiveUI activate its view
 * model.
 */
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views.Pages;

public partial class OptionsView : ReactiveUserControl<OptionsViewModel>
{
    public OptionsView()
    {
        InitializeComponent();
        this.WhenActivated(_ => { });
    }
}
