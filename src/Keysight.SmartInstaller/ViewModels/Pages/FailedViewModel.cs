/*
 * Overrides Display to false, marking the failure page as not displayed.
 */
namespace Keysight.SmartInstaller.ViewModels.Pages;

public class FailedViewModel : PageViewModelBase
{
    public override bool Display => false;
}
