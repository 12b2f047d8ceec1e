/*
 * Main window, typed to MainWindowViewModel; the empty WhenActivated turns on ReactiveUI
 * activation.
 */
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.ViewModels;
using ReactiveUI;

namespace Keysight.SmartInstaller.Views;

public partial class MainWindow : ReactiveWindow<MainWindowViewModel>
{
    public MainWindow()
    {
        InitializeComponent();
        this.WhenActivated(_ => { });
    }
}
