/*
 * Represents one architecture choice a user can tick. Name, checked and enabled state raise change
 * notifications for bound views. A bitness is derived once from the name, so Matches can compare
 * the choice with an installation option.
 */
using System;
using ReactiveUI;

namespace Keysight.SmartInstaller.Models;

public class Architecture : ReactiveObject
{
    private string _name;
    private bool _isChecked;
    private bool _isEnabled;

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public bool IsChecked
    {
        get => _isChecked;
        set => this.RaiseAndSetIfChanged(ref _isChecked, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
    }

    public InstallationOption Bitness { get; }

    public Architecture(string name, bool isChecked = false, bool isEnabled = true)
    {
        Name = name;
        IsChecked = isChecked;
        IsEnabled = isEnabled;
        // The name is parsed ignoring case, so "x64" gives X64, and an unknown name gives None.
        // Bitness is fixed here and does not follow later changes to Name.
        Bitness = Enum.TryParse(name, ignoreCase: true, out InstallationOption bitness) ? bitness : InstallationOption.None;
    }

    public bool Matches(InstallationOption bitness) => Bitness == bitness;
}
