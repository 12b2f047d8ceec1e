/*
 * Backs a page that offers a choice between keeping an existing installation and a clean install.
 * The constructor takes the existing installation from the context and picks the destination: the
 * existing location when its bitness equals the chosen installation option, otherwise the
 * context's destination. Unless the context reports a bitness difference, changes to CleanInstall
 * and Destination are pushed into the context. Turning CleanInstall on asks for confirmation, and
 * any answer but Yes reverts it.
 */
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using MsBox.Avalonia.Enums;
using ReactiveUI;
using System;
using System.Threading.Tasks;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class PreOptionsViewModel : PageViewModelBase
{
    public override bool CanNavigatePrevious => true;

    public override bool CanNavigateNext
    {
        get => true;
        protected set => base.CanNavigateNext = value;
    }

    public override bool Display => false;

    private string _existingInstallationVersion = "Placeholder version 9.25.1";

    private string _existingInstallationLocation;
    public string ExistingInstallationVersion
    {
        get => _existingInstallationVersion;
        set => this.RaiseAndSetIfChanged(ref _existingInstallationVersion, value);
    }
    public string ExistingInstallationLocation
    {
        // Adds parentheses for display.
        get { return "(" + _existingInstallationLocation + ")"; }
        set => this.RaiseAndSetIfChanged(ref _existingInstallationLocation, value);
    }
    private bool _cleanInstall;
    
    public bool CleanInstall
    {
        get => _cleanInstall;
        set => this.RaiseAndSetIfChanged(ref _cleanInstall, value);
    }
    
    private bool _isUpgrade = true;
    public bool IsUpgrade
    {
        get => _isUpgrade;
        set => this.RaiseAndSetIfChanged(ref _isUpgrade, value);
    }

    private readonly string _destination;
    private string Destination
    {
        get => _destination;
        init => this.RaiseAndSetIfChanged(ref _destination, value);
    }

    private bool _bitnessDifference;
    public bool BitnessDifference
    {
        get => _bitnessDifference;
        set => this.RaiseAndSetIfChanged(ref _bitnessDifference, value);
    }
    
    private InstallationOption _existingInstallBitness;
    
    public PreOptionsViewModel(InstallationContext context)
    {
        BitnessDifference = context.BitnessDifference;

        var existingInstallation = context.InstallConfiguration.ExistingInstallation;
        if (existingInstallation != null)
        {
            ExistingInstallationVersion = existingInstallation.Version;
            ExistingInstallationLocation = existingInstallation.Location;
            _existingInstallBitness = existingInstallation.Bitness;

            // Same bitness keeps the existing folder as the destination; a different bitness keeps
            // the destination already in the context.
            if (_existingInstallBitness == context.InstallConfiguration.InstallationOption)
            {
                Destination = existingInstallation.Location;
            }
            else
            {
                Destination = context.InstallConfiguration.Destination;
            }
        }

        if (!BitnessDifference)
        { // disables further options if theres a bitness mismatch
            // The field is set directly, so nothing fires before the subscription exists.
            // WhenAnyValue then emits this value once on subscribing, so a true value opens the
            // confirmation at once and a false one resets the installation option.
            _cleanInstall = context.InstallConfiguration.Clean;
            this.WhenAnyValue(x => x.CleanInstall)
                .Subscribe(isChecked =>
                {
                    context.InstallConfiguration.Clean = isChecked;
                    if (isChecked)
                    {
                        // The dialog is not awaited, so this returns at once. A later non-Yes
                        // answer sets CleanInstall to false, which re-enters this subscription
                        // with false.
                        ConfirmCleanInstall(context);
                    }
                    else
                    {
                        // Unchecking returns the installation option to the existing
                        // installation's bitness.
                        context.InstallConfiguration.InstallationOption = _existingInstallBitness;
                    }
                });
            
            // Emits the current Destination on subscribing, which copies the value chosen above
            // into the context.
            this.WhenAnyValue(x => x.Destination)
                .Subscribe(dest =>
                {
                    context.InstallConfiguration.Destination = dest;
                });
        }
        // Runs even when a bitness difference skipped the subscriptions, so the context always
        // receives this page's destination.
        context.InstallConfiguration.Destination = Destination;
        // After a bitness difference, the field was never read from the context, so this
        // assignment is where it syncs.
        CleanInstall = context.InstallConfiguration.Clean;
    }

    /// <summary>
    /// Any result other than Yes clears the clean choice on the page and in the context, and sets
    /// IsUpgrade back to true.
    /// </summary>
    public async Task ConfirmCleanInstall(InstallationContext context)
    {
        ButtonResult result = await DialogHelper.CreateDialog(
            "Completely Remove Existing Installation?", 
            "Are you sure you want to completely remove the existing installation folder, including packages and settings?",
            ButtonEnum.YesNo);
        
        if (result != ButtonResult.Yes)
        {
            CleanInstall = false;
            IsUpgrade = true;
            context.InstallConfiguration.Clean = false;
        }
    }
}
