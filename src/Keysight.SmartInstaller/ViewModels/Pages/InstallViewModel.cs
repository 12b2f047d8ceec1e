/*
 * Runs the platform install or uninstall in the background and shows its progress and log on the
 * page. On activation InstallService.Run starts on a worker thread with OnLogged as its callback.
 * Each log line and the final result are posted back to the UI thread, where lines go into
 * LogMessages and the ILogSink, and Success or Fail sets State, Status and whether launching is
 * offered. Completed then reports whether the run ended without an exception. Quiet keeps messages
 * off the page but still sends them to the sink, and Verbose adds debug lines and stack traces.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Logging;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Models.Manifest;
using Keysight.SmartInstaller.PlatformInstallers;
using MsBox.Avalonia.Enums;
using ReactiveUI;
using Application = Avalonia.Application;

namespace Keysight.SmartInstaller.ViewModels.Pages;

public class InstallViewModel : PageViewModelBase
{
    private readonly InstallationContext _context;
    private readonly InstallService _installService;
    /// <summary>
    /// Read once from IsUninstall in the constructor; it chooses the page name, title and
    /// description.
    /// </summary>
    private readonly bool _uninstalling;
    private string _status;
    private string _title;
    private string _description;
    private ProgressState _state;
    private bool _canLaunchOnExit;
    private ObservableCollection<LogMessage> _logMessages;
    public ICommand CopyCommand { get; }
    
    /// <summary>
    /// Holds the rows whose text CopyToClipboardAsync copies.
    /// </summary>
    public ObservableCollection<LogMessage> SelectedMessages { get; set; }

    /// <summary>
    /// Raised on the UI thread once a run ends, with true when no exception was thrown.
    /// </summary>
    public event EventHandler<bool> Completed;

    public override bool CanNavigateNext => false;
    public override bool CanNavigatePrevious => false;

    private ILogSink Log { get; }
    public override string PageName => !_uninstalling ? "Install" : "Uninstall";

    public string Status
    {
        get => _status;
        set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public ObservableCollection<LogMessage> LogMessages 
    { 
        get => _logMessages;
        set
        {
            _logMessages = value;
        }
    }

    public ProgressState State
    {
        get => _state;
        set => this.RaiseAndSetIfChanged(ref _state, value);
    }

    public string Description
    {
        get => _description;
        set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    /// <summary>
    /// Offered only for an install that has a launch option, never during uninstall.
    /// </summary>
    public bool ShowLaunchCheckBox => LaunchOnExit != null && !_context.InstallConfiguration.IsUninstall;

    /// <summary>
    /// DisplayText wins when set; otherwise the label is built from the executable's file name
    /// without extension, so Executable bin/App.exe gives Launch App.
    /// </summary>
    public string LaunchText => LaunchOnExit != null 
        ? (string.IsNullOrEmpty(LaunchOnExit.DisplayText)
            ? $"Launch {Path.GetFileNameWithoutExtension(LaunchOnExit.Executable)}"
            : LaunchOnExit.DisplayText)
        : string.Empty;

    public bool CanLaunchOnExit
    {
        get => _canLaunchOnExit;
        set => this.RaiseAndSetIfChanged(ref _canLaunchOnExit, value);
    }

    public LaunchOnExit LaunchOnExit { get; set; }

    public InstallViewModel(InstallationContext context, InstallService installService, ILogSink log)
    {
        _context = context;
        _installService = installService;
        _uninstalling = context.InstallConfiguration.IsUninstall;
        Log = log;
        Title = _uninstalling ? $"Uninstalling {context.Installer.Name}" : $"Installing {context.Installer.Name}";
        Description = _uninstalling
            ? $"Please wait while {context.Installer.Name} is removed from your computer."
            : $"Please wait while {context.Installer.Name} is installed on your computer.";
        LaunchOnExit = context.Installer.LaunchOnExit;
        LogMessages = new ObservableCollection<LogMessage>();
        SelectedMessages = new ObservableCollection<LogMessage>();
        CopyCommand = ReactiveCommand.CreateFromTask(CopyToClipboardAsync);

        // Each activation starts a new run of the install service.
        this.WhenActivated((CompositeDisposable _) =>
        {
            // The continuation runs on a pool thread, so everything that touches bound properties
            // is posted to the UI thread.
            Task.Run(() => _installService.Run(OnLogged)).ContinueWith(task => Dispatcher.UIThread.Post(() =>
            {
                // Task.Run wraps a failure in an AggregateException, so its first inner exception
                // is the one thrown by Run.
                var exception = task.Exception?.InnerException;
                if (exception == null)
                    Success();
                else
                    Fail(exception);

                // When .NET could not be installed and the run is interactive, the user is told to
                // install it by hand; that call is not awaited, so Completed fires right away.
                if (exception is DotNetInstallException && !_context.InstallConfiguration.Quiet)
                    ManualInstallDotnet();
                Completed?.Invoke(this, exception == null);
            }));
        });
    }

    /// <summary>
    /// A log line of the platform installer, shown (on the UI thread) through the method of its kind.
    /// </summary>
    private void OnLogged(LogMessage message) => Dispatcher.UIThread.Post(() =>
    {
        // Headers always pass; errors and warnings go to their own methods, debug lines are
        // dropped unless Verbose is set, and all other levels go to LogInfo.
        if (message.IsHeader)
            LogHeader(message.Message);
        else if (message.LogLevel == LogEventLevel.Error)
            LogError(message.Message);
        else if (message.LogLevel == LogEventLevel.Warning)
            LogWarning(message.Message);
        else if (message.LogLevel != LogEventLevel.Debug || _context.InstallConfiguration.Verbose)
            LogInfo(message.Message);
    });


    /// <summary>
    /// Shows a dialog, opens the .NET download page with the window's launcher, then ends the
    /// process with exit code 0, so the installer does not go on after this.
    /// </summary>
    public async void ManualInstallDotnet()
    {
        await DialogHelper.CreateDialog("Unable to install .NET", "Please install .NET 9 manually and then try to run the installer again.");
        
        // Retrieve the top-level window for the launcher
        var lifetime = Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        
        var topLevel = TopLevel.GetTopLevel(lifetime.MainWindow);
        
        // Open download page for .NET 9
        await topLevel.Launcher.LaunchUriAsync(new Uri("https://dotnet.microsoft.com/en-us/download/dotnet/9.0"));
        
        Environment.Exit(0);
    }

    private async Task CopyToClipboardAsync()
    {
        // With nothing selected the clipboard is left as it is.
        if (SelectedMessages.Count == 0)
            return;
        
        // Each message goes on its own line, in the collection's order.
        var sb = new StringBuilder();
        foreach (var log in SelectedMessages)
        {
            sb.AppendLine(log.Message);
        }
        
        // Retrieve the top-level window for the clipboard
        var lifetime = Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        
        var topLevel = TopLevel.GetTopLevel(lifetime.MainWindow);

        var clipboard = topLevel.Clipboard;
        
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(sb.ToString());
        }
    }

    private void LogHeader(string message)
    {
        if (message == null)
            return;
        
        // Trailing line breaks from installer output are stripped so rows do not end in blank
        // lines; LogError and LogWarning keep the text as given.
        message = message.TrimEnd('\r', '\n');
        
        if (!_context.InstallConfiguration.Quiet)
        {
            SafeAddLogMessage(new LogMessage(message)
            {
                IsHeader = true
            });
        }
        // The sink gets the message even when Quiet keeps it off the page.
        Log.Log(LogEventLevel.Information, "Install", this, message);
    }

    private void LogInfo(string message)
    {
        if (message == null)
            return;
        
        message = message.TrimEnd('\r', '\n');
        
        if (!_context.InstallConfiguration.Quiet)
        {
            SafeAddLogMessage(new LogMessage(message));
        }
        Log.Log(LogEventLevel.Information, "Install", this, message);
    }

    private void LogError(string message)
    {
        if (message == null)
            return;
        
        if (!_context.InstallConfiguration.Quiet)
        {
            var logMessage = new LogMessage(message)
            {
                LogLevel = LogEventLevel.Error
            };
            SafeAddLogMessage(logMessage);
        }

        Log.Log(LogEventLevel.Error, "Install", this, message);
    }

    private void LogWarning(string message)
    {
        if (message == null)
            return;
        
        if (!_context.InstallConfiguration.Quiet)
        {
            var logMessage = new LogMessage(message)
            {
                LogLevel = LogEventLevel.Warning
            };
            SafeAddLogMessage(logMessage);
        }

        Log.Log(LogEventLevel.Warning, "Install", this, message);
    }

    private void Success()
    {
        State = ProgressState.Success;
        Status = "Installation completed";
        if (LaunchOnExit != null)
        {
            CanLaunchOnExit = true;
        }
    }

    private void Fail(Exception exception)
    {
        State = ProgressState.Failed;
        Status = $"Failed to install: {exception.Message}";
        if (LaunchOnExit != null)
        {
            CanLaunchOnExit = false;
        }
        // The top message is logged, then at most one level of inner exception; deeper inner
        // exceptions are not followed.
        LogException(exception);

        if (exception.InnerException == null)
            return;
        
        // The leading line break sets the inner exception apart from the outer one.
        LogError(Environment.NewLine + "Inner exception:");
        LogException(exception.InnerException);
    }
    
    public void LogException(Exception exception)
    {
        LogError(exception.Message);
        // Stack traces appear only in Verbose mode and go through LogInfo, so their trailing line
        // breaks are trimmed.
        if (_context.InstallConfiguration.Verbose && exception.StackTrace != null)
        {
            LogError("StackTrace:");
            LogInfo(exception.StackTrace);
        }
    }

    /// <summary>
    /// Any exception from adding a row is caught and written to the sink, so a failed view update
    /// does not stop logging.
    /// </summary>
    private void SafeAddLogMessage(LogMessage logMessage)
    {
        try 
        {
            LogMessages.Add(logMessage);
        } 
        catch (Exception ex)
        {
            Log.Log(LogEventLevel.Error, "Install", this, $"Failed to add log message: {ex.Message}");
        }
    }
}
