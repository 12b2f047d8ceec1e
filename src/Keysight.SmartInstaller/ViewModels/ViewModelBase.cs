/*
 * Common ReactiveUI base for the installer's view models, adding nothing itself.
 */
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
