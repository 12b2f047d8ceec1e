/*
 * Lets the user choose the install folder and keeps that choice in the shared installation
 * configuration. On each activation the page reads the destination from the configuration, first
 * replacing it with the existing installation's location unless a clean install was requested. The
 * shown path then flows back into the configuration through a subscription on InstallationPath.
 * SelectDestinationCommand opens a folder picker that can change the path. Both navigation
 * directions are always open.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class DestinationViewModel : PageViewModelBase
{
    private string _installationPath;
    private string _installationName;
    private bool _isCleanInstallation;

    public override bool CanNavigateNext => true;
    public override bool CanNavigatePrevious => true;

    public ICommand SelectDestinationCommand { get; }

    public string InstallationName
    {
        get => _installationName;
        set => this.RaiseAndSetIfChanged(ref _installationName, value);
    }

    public string InstallationPath
    {
        get => _installationPath;
        set => this.RaiseAndSetIfChanged(ref _installationPath, value);
    }

    public bool IsCleanInstallation
    {
        get => _isCleanInstallation;
        set => this.RaiseAndSetIfChanged(ref _isCleanInstallation, value);
    }

    public DestinationViewModel(InstallationContext context)
    {
        SelectDestinationCommand = ReactiveCommand.Create(() =>
        {
            SelectPath(context);
        });

        InstallationName = context.Installer.Name;

        // This runs on every activation, so coming back to this page re-reads Clean and the
        // destination instead of keeping the values from the first visit.
        this.WhenActivated((CompositeDisposable _) =>
        {
            IsCleanInstallation = context.InstallConfiguration.Clean;
            var installLocation = context.InstallConfiguration.ExistingInstallation?.Location;
            // A non-clean run goes to where the product already lives, so any configured
            // destination is overridden with that location; with Clean set, or with no existing
            // installation, the configured destination stays.
            if (!IsCleanInstallation && installLocation != null)
            {
                context.InstallConfiguration.Destination = installLocation;
            }

            InstallationPath = context.InstallConfiguration.Destination;
        });

        // WhenAnyValue emits the current value as soon as it subscribes, and that value is null
        // before activation; the null check keeps that first value from wiping the configured
        // destination.
        this.WhenAnyValue(x => x.InstallationPath)
            .Subscribe(path =>
            {
                if (path != null)
                {
                    context.InstallConfiguration.Destination = path;
                }
            });
    }

    
    /// <summary>
    /// Async void, so an exception thrown here is not returned to the command but raised on the UI
    /// synchronization context; if the user cancels the picker, the list is empty and the path
    /// stays as it was.
    /// </summary>
    public async void SelectPath(InstallationContext context)
    {
        // Retrieve the top-level window for the dialog
        if (Avalonia.Application.Current?.ApplicationLifetime is not 
            IClassicDesktopStyleApplicationLifetime lifetime)
        {
            throw new Exception("Can't find application lifetime");
        }
        
        var topLevel = TopLevel.GetTopLevel(lifetime.MainWindow);
        
        if(topLevel is null)
            throw new Exception("Can't find application top level window");
        
        // Retrieve the storage provider
        var storageProvider = topLevel.StorageProvider;
        
        // Configure options for the folder picker
        var folderOptions = new FolderPickerOpenOptions
        {
            Title = "Select Destination",
            AllowMultiple = false
        };
        
        // Start the folder picker at the current installation path
        folderOptions.SuggestedStartLocation = await storageProvider.TryGetFolderFromPathAsync(InstallationPath);

        // Show the folder picker and await the user's selection
        var selectedFolders = await storageProvider.OpenFolderPickerAsync(folderOptions);
        
        // If at least one folder is selected, update the installation path
        if (selectedFolders.Count > 0)
        {
            // Only the first folder is used, and the trailing separator is trimmed, so a picked
            // C:\Apps\ is stored as C:\Apps.
            InstallationPath = Path.TrimEndingDirectorySeparator(selectedFolders.FirstOrDefault()?.TryGetLocalPath());
        }

        // Written here as well as by the subscription, so the configuration is set even when the
        // path did not change and no change notification fired.
        context.InstallConfiguration.Destination = InstallationPath;
    }
}
