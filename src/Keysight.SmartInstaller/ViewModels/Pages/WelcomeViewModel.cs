/*
 * Backs the installer's first page. It exposes the installer's name and whether this run is an
 * uninstall, both copied once from the context at construction. Next is always allowed and
 * Previous never is.
 */
using System;
using Keysight.SmartInstaller.Models;
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class WelcomeViewModel : PageViewModelBase
{
    private bool _isUninstall;
    private string _name;

    public bool IsUninstall
    {
        get => _isUninstall;
        set => this.RaiseAndSetIfChanged(ref _isUninstall, value);
    }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }
    
    public override bool CanNavigateNext
    {
        get => true;
        protected set
        {
            // The value is fixed at true, so any attempt to set it throws.
            throw new NotSupportedException();
        }
    }

    public override bool CanNavigatePrevious => false;


    public WelcomeViewModel(InstallationContext context)
    {
        IsUninstall = context.InstallConfiguration.IsUninstall;
        Name = context.Installer.Name;
    }
}
