/*
 * Runs the installer's main window. The constructor picks the window icon and a side image from
 * the OS theme and the installer settings, and builds the ordered list of wizard pages from the
 * uninstall flag, any EULA and any existing installation. It then moves CurrentPage through that
 * list with next and previous commands, which are enabled or disabled by the current page's own
 * navigation flags. On construction a named mutex is taken so that only one installer runs at a
 * time. Both the exit command and closing the window go through Exit, which asks for confirmation,
 * may launch the installed program, releases the lock, cleans up and ends the process.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using MsBox.Avalonia.Enums;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.PlatformInstallers;
using Keysight.SmartInstaller.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Keysight.SmartInstaller.ViewModels
{
    public class MainWindowViewModel : ViewModelBase, IActivatableViewModel
    {
        private readonly InstallationContext _context;
        private readonly ResourceExtractor _resourceExtractor;
        /// <summary>
        /// Used only in Exit, to launch the installed executable.
        /// </summary>
        private readonly IPlatformInstaller _installer;
        private ObservableCollection<PageViewModelBase> _pages;
        private PageViewModelBase _currentPage;
        private bool _keepExisting;
        private bool _isUninstall;
        private string _nextButtonTitle;
        private bool _isUnpacked = true;
        private bool _isFinished;
        /// <summary>
        /// Set only as a side effect of reading NextButtonTitle.
        /// </summary>
        private bool _glyphIsVisible = true;
        private bool _isDarkTheme;
        /// <summary>
        /// Set by the install page's Completed event. It decides whether Exit launches the program
        /// and which exit code a quiet run returns.
        /// </summary>
        private bool _installSucceeded;
        private string _applicationName;
        private WindowIcon _appIcon;
        private Bitmap _sideImage;
        /// <summary>
        /// Static, so each new instance overwrites it and adds one more ColorValuesChanged
        /// subscription.
        /// </summary>
        private static IPlatformSettings _platformSettings;
        /// <summary>
        /// Fixed at construction: true when an existing installation was found, which adds the
        /// PreOptions page.
        /// </summary>
        private bool HasPreOptions { get; }

        public ICommand NavigateNextCommand { get; }
        public ICommand NavigatePreviousCommand { get; }
        public ICommand ExitCommand { get; }

        public bool IsDarkTheme
        {
            get { return _isDarkTheme; }
            set { this.RaiseAndSetIfChanged(ref _isDarkTheme, value); }
        }
        public bool GlyphIsVisible
        {
            get { return _glyphIsVisible; }
            private set { this.RaiseAndSetIfChanged(ref _glyphIsVisible, value); }
        }
        
        /// <summary>
        /// Whether installation is complete or not.
        /// </summary>
        public bool IsFinished
        {
            get { return _isFinished; }
            private set { this.RaiseAndSetIfChanged(ref _isFinished, value); }
        }
        public ObservableCollection<PageViewModelBase> Pages
        {
            get => _pages;
            private init => this.RaiseAndSetIfChanged(ref _pages, value);
        }

        public PageViewModelBase CurrentPage
        {
            get => _currentPage;
            private set => this.RaiseAndSetIfChanged(ref _currentPage, value);
        }

        public bool KeepExisting
        {
            get => _keepExisting;
            private set => this.RaiseAndSetIfChanged(ref _keepExisting, value);
        }

        public bool IsUninstall
        {
            get => _isUninstall;
            private set => this.RaiseAndSetIfChanged(ref _isUninstall, value);
        }
        public string NextButtonTitle
        {
            // The text is worked out on every read from the uninstall flag, KeepExisting and the
            // current page type, and the read also sets GlyphIsVisible. NavigateNext and
            // NavigatePrevious raise a change for this name so that bindings read it again.
            get
            {
                if (_isUninstall && CurrentPage.GetType() == typeof(OptionsViewModel))
                {
                    GlyphIsVisible = false;
                    return "Uninstall";
                }
                // && binds tighter than ||, so the Destination page always gives "Install", while
                // the Options page gives "Install" only when KeepExisting is set; otherwise, for
                // example on Welcome, the result is "Next".
                if (KeepExisting && CurrentPage.GetType() == typeof(OptionsViewModel) || CurrentPage.GetType() == typeof(DestinationViewModel))
                {
                    GlyphIsVisible = false;
                    return "Install";
                }
                GlyphIsVisible = true;
                return "Next";
            }
            set => this.RaiseAndSetIfChanged(ref _nextButtonTitle, value);
        }

        public string ApplicationName
        {
            get { return _applicationName; }
            set { this.RaiseAndSetIfChanged(ref _applicationName, value); }
        }
        public bool IsUnpacked
        {
            get => _isUnpacked;
            set => this.RaiseAndSetIfChanged(ref _isUnpacked, value);

        }
        public WindowIcon AppIcon
        {
            get => _appIcon;
            set => this.RaiseAndSetIfChanged(ref _appIcon, value);
        }
        public Bitmap SideImage
        {
            get => _sideImage;
            set => this.RaiseAndSetIfChanged(ref _sideImage, value);
        }
        public ViewModelActivator Activator { get; }

        public MainWindowViewModel(IServiceProvider serviceProvider, InstallationContext context,
            ResourceExtractor resourceExtractor, IPlatformInstaller installer)
        {
            _context = context;
            _resourceExtractor = resourceExtractor;
            _platformSettings = Application.Current.PlatformSettings;
            _platformSettings.ColorValuesChanged += PlatformSettingsOnColorValuesChanged;
            // If there is no current application or no settings, this falls back to the default
            // variant, which is not Dark, so the light theme is used.
            IsDarkTheme = (Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant ?? default) == PlatformThemeVariant.Dark;
            _installer = installer;
            
            // Set default icon
            var icon = new Uri("avares://Installer/Assets/DefaultIcon.ico");
            AppIcon = new WindowIcon(AssetLoader.Open(icon));

            // ToLower makes the "opentap" match case-insensitive, and that icon replaces the
            // default one.
            if (context.Installer.SetupIcon.ToLower() == "opentap")
            {
                var iconUri = new Uri("avares://Installer/Assets/opentapIcon.ico");
                AppIcon = new WindowIcon(AssetLoader.Open(iconUri));
            }
            
            // Must come after IsDarkTheme is set, since the image depends on it.
            SideImage = DefaultSideImage(IsDarkTheme);

            IsUninstall = context.InstallConfiguration.IsUninstall;

            ApplicationName = _context.Installer.Name;
            HasPreOptions = _context.InstallConfiguration.ExistingInstallation != null;
            if (IsUninstall)
            {
                // An uninstall gets only three pages: there is no destination or failed page, and
                // no license or PreOptions page is added below.
                Pages = new ObservableCollection<PageViewModelBase>
                {
                    serviceProvider.GetRequiredService<WelcomeViewModel>(),
                    serviceProvider.GetRequiredService<OptionsViewModel>(),
                    serviceProvider.GetRequiredService<InstallViewModel>()
                };
            }
            else
            {
                Pages = new ObservableCollection<PageViewModelBase>
                {
                    serviceProvider.GetRequiredService<WelcomeViewModel>(),
                    serviceProvider.GetRequiredService<OptionsViewModel>(),
                    serviceProvider.GetRequiredService<DestinationViewModel>(),
                    serviceProvider.GetRequiredService<InstallViewModel>(),
                    serviceProvider.GetRequiredService<FailedViewModel>(),
                };
            }
            // Assigns the field directly, before any page is inserted. Both inserts go at index 1
            // or later, so Welcome stays first and stays current.
            _currentPage = Pages.First();
            

            if (!string.IsNullOrWhiteSpace(_context.Installer.EULA) && !IsUninstall)
            {
               // For an install, this gives Welcome, License, Options, Destination, Install,
               // Failed.
               Pages.Insert(1, serviceProvider.GetRequiredService<LicenseViewModel>());
            }

            // A quiet run shows no page, and PreOptions would put its own choices over the command line's.
            if (HasPreOptions && !IsUninstall && !_context.InstallConfiguration.Quiet)
            {
                // With a EULA and an existing installation, this gives Welcome, License,
                // PreOptions, Options, Destination, Install, Failed.
                var optionsPage = Pages.FirstOrDefault(x => x.GetType() == typeof(OptionsViewModel));
                
                if (optionsPage is not null)
                {
                    var index = Pages.IndexOf(optionsPage);
                    Pages.Insert(index, serviceProvider.GetRequiredService<PreOptionsViewModel>());
                }
            }

            // WhenAnyValue emits again when CurrentPage changes or the new page's flag changes, so
            // each command's enabled state follows the page being shown.
            var canNavNext = this.WhenAnyValue(x => x.CurrentPage!.CanNavigateNext);
            var canNavPrev = this.WhenAnyValue(x => x.CurrentPage.CanNavigatePrevious);

            NavigateNextCommand = ReactiveCommand.Create(NavigateNext, canNavNext);
            NavigatePreviousCommand = ReactiveCommand.Create(NavigatePrevious, canNavPrev);

            ExitCommand = ReactiveCommand.Create<Task>(Exit);

            Activator = new ViewModelActivator();

            // Both page lists contain an InstallViewModel. Its Completed event marks the run
            // finished and records whether it succeeded.
            if (Pages.FirstOrDefault(x => x is InstallViewModel) is InstallViewModel
                    installViewModel)
            {
                installViewModel.Completed += (_, succeeded) =>
                {
                    IsFinished = true;
                    _installSucceeded = succeeded;
                };
            }
            // Called without await, so the constructor carries on while the lock prompt may still
            // be waiting for an answer.
            LockInstallerSession();
            // On activation, closing the main window is sent through Exit, which cancels the close
            // and decides for itself whether to end the process.
            this.WhenActivated((CompositeDisposable _) =>
            {
                (Application.Current.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime).MainWindow.Closing += (s, e) =>
                {
                    Exit(e);
                };
            });
        }
        private void PlatformSettingsOnColorValuesChanged(object sender, PlatformColorValues e)
        {
            // Runs when the OS theme changes, so the side image follows it.
            IsDarkTheme = e.ThemeVariant == PlatformThemeVariant.Dark;
            SideImage = DefaultSideImage(IsDarkTheme);
        }
        private Bitmap DefaultSideImage(bool darkTheme)
        {
            Bitmap sideImage;
            if (darkTheme)
            {
                var uri = new Uri("avares://Installer/Assets/SideImageDark.png");
                sideImage = new Bitmap(AssetLoader.Open(uri));
            }
            else
            {
                var uri = new Uri("avares://Installer/Assets/SideImage.png");
                sideImage = new Bitmap(AssetLoader.Open(uri));
            }

            // The "opentap" setting replaces both theme images, so this image does not change with
            // the theme.
            if (_context.Installer.SideImage.ToLower() == "opentap")
            {
                var uri = new Uri("avares://Installer/Assets/Logo.png");
                sideImage = new Bitmap(AssetLoader.Open(uri));
            }
            
            return sideImage;
        }

        private async void LockInstallerSession()
        {
            // Each attempt stores its result in _ownsLock, and the loop ends as soon as the lock
            // is taken.
            while(!(_ownsLock = TryLock()))
            {
                if (IsUninstall)
                    break;
                
                // A quiet run counts as a cancel straight away, with no dialog. In an interactive
                // run, OK tries again and Cancel quits.
                var cancel = _context.InstallConfiguration.Quiet || (await DialogHelper.CreateDialog("Installer is already running",
                            $"{_context.Installer.Name} has detected that an installer is already running.\n\nPlease "
                            + "close the installer now, then click OK to continue, or Cancel to exit.", ButtonEnum.OkCancel)
                        == ButtonResult.Cancel);
                
                if (cancel) 
                {
                    if(_context.InstallConfiguration.Quiet)
                        Console.WriteLine($"{_context.Installer.Name} has detected that an installer is already running.\n\nPlease close the installer now.");

                    IsFinished = true;
                    // Giving up returns exit code 1 in a quiet run and 0 when the user chose
                    // Cancel.
                    Environment.Exit(_context.InstallConfiguration.Quiet ? 1 : 0);
                    break;
                }
            }
        }

        private void NavigateNext()
        {
            var index = Pages.IndexOf(CurrentPage);
            // Moves to the page after the current one, in the order built by the constructor.
            CurrentPage = Pages[++index];

            // Entering PreOptions sets the Options page's On flag, which that page otherwise sets
            // only when it is activated.
            if (CurrentPage.GetType() == typeof(PreOptionsViewModel))
            {
                var optionsPage = Pages.FirstOrDefault(x => x.GetType() == typeof(OptionsViewModel));
                if (optionsPage is not null)
                {
                    optionsPage.On = true;
                }
            }
            this.RaisePropertyChanged(nameof(NextButtonTitle));
        }

        private void NavigatePrevious()
        {
            var index = Pages.IndexOf(CurrentPage);
            CurrentPage = Pages[--index];
            this.RaisePropertyChanged(nameof(NextButtonTitle));
        }

        private async Task Exit()
        {
            // Only an interactive run that has not finished asks for confirmation. Any answer
            // other than Yes returns and leaves the installer running.
            if (!_context.InstallConfiguration.Quiet && !IsFinished &&
                await DialogHelper.CreateDialog(
                    "Exit Setup",
                    "Setup is not complete. If you exit now, the program will not be installed.\n\n" +
                    "You may run Setup again at another time to complete the installation.\n\n" +
                    "Exit Setup?", ButtonEnum.YesNo) != ButtonResult.Yes)
                return;

            // The program is launched only after a finished, successful install (not an uninstall)
            // whose LaunchOnExit option is present and checked.
            if (IsFinished && _context.Installer.LaunchOnExit != null && 
                _context.Installer.LaunchOnExit.Checked && !_context.InstallConfiguration.IsUninstall && _installSucceeded)
            {
                _installer.LaunchExecutable(_context);
            }

            // Stops helper processes, releases the lock only if this run holds it, and removes
            // extracted resources, all before the process exits.
            ProcessHelpers.Abort();
            if (_ownsLock)
                SmartInstallerLock.ReleaseMutex();
            _resourceExtractor.Cleanup();
            // A quiet run has only its exit code to tell that it failed.
            Environment.Exit(_context.InstallConfiguration.Quiet && !_installSucceeded ? 1 : 0);
        }

        private async Task Exit(CancelEventArgs e)
        {
            // Set before the await, so the window stays open while the confirmation dialog is
            // shown. If the user declines, the window stays open.
            e.Cancel = true;
            await Exit();
        }

        /// <summary>
        /// A named mutex, created without taking it, so every installer process that opens this
        /// name shares the same lock.
        /// </summary>
        private static readonly Mutex SmartInstallerLock = new Mutex(false, "OpenTAP SmartInstaller Lock");
        // An uninstall goes on without the lock, so only a run that took it releases it.
        private bool _ownsLock;

        private static bool TryLock()
        {
            try
            {
                // A timeout of zero tests the lock without blocking.
                return SmartInstallerLock.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // An installer that ended without releasing the lock hands it to this one.
                return true;
            }
        }
    }
}
