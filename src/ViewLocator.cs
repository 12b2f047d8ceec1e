using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Keysight.SmartInstaller.ViewModels;

namespace Keysight.SmartInstaller;

/// <summary>
/// Finds the view of a view model by name: ViewModels.Pages.WelcomeViewModel is shown by Views.Pages.WelcomeView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control Build(object data)
    {
        var name = data!.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type != null ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object data) => data is ViewModelBase;
}
