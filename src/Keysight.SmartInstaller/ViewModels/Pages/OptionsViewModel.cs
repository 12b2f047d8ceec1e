/*
 * Backs the installer's options page. Subscriptions set up in the constructor keep the shared
 * InstallationContext in step with the page: the checked architecture drives the context's
 * installation option and destination, and CleanInstall is mirrored into the context. Each
 * activation rebuilds the page from the context, copying the installer's name, version,
 * architectures and grouped options and checking one architecture. On deactivation, the options
 * whose IsDefault is true are written back to context.InstallConfiguration.Options.
 */
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Models.Manifest;
using Keysight.SmartInstaller.PlatformInstallers;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Text.RegularExpressions;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class OptionsViewModel : PageViewModelBase
{
    /// <summary>
    /// Starts true so Next is open; only the uninstall path ties it to CleanInstall.
    /// </summary>
    private bool _canNavigateNext = true;

    public override bool CanNavigateNext
    {
        get => _canNavigateNext;
        protected set => this.RaiseAndSetIfChanged(ref _canNavigateNext, value);
    }

    public override bool CanNavigatePrevious => true;

    private List<GroupedOptions> _groupedOptionsList;

    private string _configName;

    private List<Architecture> _architectures = new List<Architecture>();

    private string _installationVersion;
    private string _existingVersion;
    private bool _keepExisting;
    private bool _isUninstall;
    private bool _cleanInstall = true;

    public Architecture SelectedArchitecture
    {
        // Computed from the first checked entry, or null when none is checked or the list is null.
        // With no backing field, its changes are announced by hand from the Architectures setter
        // and the IsChecked watchers.
        get { return Architectures?.FirstOrDefault(a => a.IsChecked); }
    }

    public bool MultipleArchitectures { get { return Architectures.Count > 1; } }
    public string ConfigName
    {
        get { return _configName; }
        set { this.RaiseAndSetIfChanged(ref _configName, value); }
    }

    public List<Architecture> Architectures
    {
        get => _architectures;
        // The dependent properties are raised again because they are computed from this list
        // rather than stored.
        set { this.RaiseAndSetIfChanged(ref _architectures, value); 
            this.RaisePropertyChanged(nameof(MultipleArchitectures));
            this.RaisePropertyChanged(nameof(SelectedArchitecture));}
    }

    public bool KeepExisting
    {
        get => _keepExisting;
        set { this.RaiseAndSetIfChanged(ref _keepExisting, value); }
    }

    public List<GroupedOptions> GroupedOptionsList
    {
        get => _groupedOptionsList;
        set { this.RaiseAndSetIfChanged(ref _groupedOptionsList, value); }
    }

    public string InstallationVersion
    {
        // Wraps the stored value in parentheses for display, so 9.1 reads back as (9.1).
        get => "(" + _installationVersion + ")";
        set { this.RaiseAndSetIfChanged(ref _installationVersion, value); }
    }

    public string ExistingVersion
    {
        get => _existingVersion;
        set { this.RaiseAndSetIfChanged(ref _existingVersion, value); }
    }

    public bool IsUninstall
    {
        get => _isUninstall;
        set { this.RaiseAndSetIfChanged(ref _isUninstall, value); }
    }
    public bool CleanInstall
    {
       get => _cleanInstall;
       set { this.RaiseAndSetIfChanged(ref _cleanInstall, value); }
    }

    public OptionsViewModel(InstallationContext context, IPlatformInstaller platformInstaller)
    {
        // Every new Architectures list gets a watcher on each entry's IsChecked, and only a change
        // to true raises SelectedArchitecture.
        this.WhenAnyValue(x => x.Architectures)
        .Where(architectures => architectures != null)
        .Subscribe(architectures =>
        {
            // any time an architecture gets checked,
            // update SelectedArchitecture
            foreach (var arch in architectures)
            {
                arch.WhenAnyValue(a => a.IsChecked)
                    .Where(checkedVal => checkedVal)
                    .Subscribe(_ =>
                    {
                        this.RaisePropertyChanged(nameof(SelectedArchitecture));
                    });
            }
        });
        
        // With no existing installation, the destination becomes the default path for the checked
        // bitness. With an existing installation of a different bitness, the installation option
        // follows the new bitness, and the destination is reset only for a clean install. A
        // matching existing installation leaves the context untouched.
        this.WhenAnyValue(x => x.SelectedArchitecture)
            .Subscribe(arch =>
            {
                if (arch is not null)
                {
                    var bitness = arch.Bitness;
                    var existingInstallation = platformInstaller.GetExistingInstallation(context);

                    if (existingInstallation != null && existingInstallation.Bitness != bitness)
                    {
                        context.InstallConfiguration.InstallationOption = bitness;
                        // toss this back and forth between keep existing
                        // and clean install, updating the destination path
                        // as appropriate
                        if (context.InstallConfiguration.Clean)
                        {
                            context.InstallConfiguration.Destination =
                                platformInstaller.GetDefaultInstallationPathForCurrentBitness(context, bitness);
                        }
                    }

                    if (existingInstallation == null)
                    {
                        context.InstallConfiguration.Destination =
                            platformInstaller.GetDefaultInstallationPathForCurrentBitness(context, bitness);
                    }
                }
            });

        // Skip(1) drops the value WhenAnyValue emits on subscribing, so the context is written
        // only by later changes. During uninstall, Next is allowed only while clean is true.
        this.WhenAnyValue(x => x.CleanInstall).Skip(1)
            .Subscribe(clean =>
            {
                context.InstallConfiguration.Clean = clean;
                if (IsUninstall)
                    CanNavigateNext = clean;

            });

        // Runs on every activation, so all page state is rebuilt from whatever the context holds
        // at that moment.
        this.WhenActivated(disposables =>
        {
            IsUninstall = context.InstallConfiguration.IsUninstall;
            // If this changes the value, the CleanInstall subscription writes the same value back
            // to the context.
            CleanInstall = context.InstallConfiguration.Clean;

            if (IsUninstall)
            {
                CanNavigateNext = CleanInstall;
            }
            ConfigName = context.Installer.Name;
            // Falls back to the first OpenTap entry's version when the installer has none of its
            // own, which needs at least one OpenTap entry.
            InstallationVersion = string.IsNullOrEmpty(context.Installer.Version) ? context.Installer.OpenTap[0].Version : context.Installer.Version;
            ExistingVersion = platformInstaller.GetExistingInstallation(context)?.Version;

            // A fresh list is built on each activation, so the Architectures subscription attaches
            // its watchers to the new objects.
            Architectures = context.Installer.OpenTap
                .Select(tap => new Architecture(tap.Architecture, false, true))
                .ToList();

            // Prefers the entry matching the context's installation option, else the first entry.
            // For example, with entries A and B and an option matching only B, B is checked; if
            // neither matches, A is.
            var consistentArchitecture =
                Architectures.FirstOrDefault(a => a.Matches(context.InstallConfiguration.InstallationOption))
                ?? Architectures.FirstOrDefault();
            
            if (consistentArchitecture is not null)
            {
                // This fires the entry's IsChecked watcher, which raises SelectedArchitecture and
                // so runs the destination logic above.
                consistentArchitecture.IsChecked = true;
            }

            // When the existing installation is kept, every architecture that does not match the
            // current installation option is disabled.
            if (!CleanInstall)
            {
                foreach (var arch in Architectures)
                {
                    if (!arch.Matches(context.InstallConfiguration.InstallationOption))
                    {
                        arch.IsEnabled = false;
                    }
                }
            }
            
            
            // Groups appear in the order of their first option, and options keep the installer's
            // order within each group.
            GroupedOptionsList = context.Installer.Options
                .GroupBy(o => o.Group)
                .Select(g => new GroupedOptions
                {
                    GroupName = g.Key,
                    Options = g.Select(o =>
                    {
                        // In the description, runs of two or more whitespace characters collapse
                        // to one space and the ends are trimmed, so " Install  the\n   tools "
                        // becomes "Install the tools".
                        var option = new Option
                        {
                            Name = o.Name,
                            Default = o.Default,
                            Enabled = o.Enabled,
                            Visible = o.Visible,
                            Text = o.Text,
                            Description = new Regex(@"\s\s+").Replace(o.Description, " ").Trim(),
                            Group = o.Group,
                            Tooltip = o.Tooltip,
                        };
                        option.Reevaluate();
                        return option;
                    }).ToList()
                })
                .ToList();

            // Runs when the page is deactivated, saving the options with IsDefault set across all
            // groups.
            Disposable.Create(() =>
            {
                context.InstallConfiguration.Options = GroupedOptionsList
                    .SelectMany(g => g.Options)
                    .Where(o => o.IsDefault)
                    .ToList();
            }).DisposeWith(disposables);
        });
    }
}
