/*
 * Code-behind of the welcome page; the empty WhenActivated lets ReactiveUI activate its view
 * model.
 */
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels.Pages;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views.Pages;

public partial class WelcomeView : ReactiveUserControl<WelcomeViewModel>
{
    public WelcomeView()
    {
        InitializeComponent();
        this.WhenActivated(_ => { });
    }
}
