/*
 * Implements the installer steps for Windows. It installs the .NET desktop runtime, using a
 * bundled file or a download, and checks prerequisites. It then prepares the destination folder
 * and its access rules before handing off to the shared base install. Registration writes an
 * Add/Remove Programs entry and copies the running executable into a per-product ProgramData
 * folder to serve as the uninstaller. Lookup reads that entry back, and uninstall removes
 * packages, optionally the folder, and then the entry. All three derive the same registry path
 * from the installer ID through GetUninstallKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Microsoft.Win32;

namespace Keysight.SmartInstaller.PlatformInstallers;

[SupportedOSPlatform("windows")]
public class WindowsInstaller : PlatformInstallerBase
{
    /// <summary>
    /// Pointer size shows the bitness of the running process, not of the operating system: 8 bytes
    /// means a 64-bit process.
    /// </summary>
    private static bool Is64Bit => IntPtr.Size == 8;
    private const string OnlineDotnet9InstallerX86 = "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/9.0.10/windowsdesktop-runtime-9.0.10-win-x86.exe";
    private const string OnlineDotnet9InstallerX64 = "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/9.0.10/windowsdesktop-runtime-9.0.10-win-x64.exe";

    public override void InstallDotNet(InstallationContext context)
    {
        // The x86 installer is chosen only for X86; every other option, None included, falls back
        // to the x64 file. A bundled copy under Files in the current directory takes priority over
        // downloading.
        var dotnetInstaller = context.InstallConfiguration.InstallationOption == InstallationOption.X86 ? "dotnet9-win-x86.exe" : "dotnet9-win-x64.exe";
        string dotnetInstallerPath = Path.Combine(Directory.GetCurrentDirectory(), "Files", dotnetInstaller);

        if (!File.Exists(dotnetInstallerPath))
        {
            LogHeader("Downloading .NET...");

            var dotnetOnlineDownload = context.InstallConfiguration.InstallationOption == InstallationOption.X86 ? OnlineDotnet9InstallerX86 : OnlineDotnet9InstallerX64;
            // Retry once if the HTTPS connection is dropped mid-download.
            // Some environments intermittently truncate the TLS stream ("Received an unexpected EOF...").
            const string dotnetInstallerEarlyEofSubExceptionMessage = "Received an unexpected EOF or 0 bytes from the transport stream.";
            try
            {
                // The download is written to the same path the bundled file would have, so a later
                // run finds it and skips the download.
                new WebClient().DownloadFile(dotnetOnlineDownload, dotnetInstallerPath);
            }
            catch (WebException exception) when (exception.InnerException is IOException ioEx && ioEx.Message.Contains(dotnetInstallerEarlyEofSubExceptionMessage))
            {
                // Only one retry is made. A second failure, or any other kind of download error,
                // propagates to the caller.
                new WebClient().DownloadFile(dotnetOnlineDownload, dotnetInstallerPath);
            }
        }

        LogHeader("Installing .NET...");

        // Runs elevated, with passive UI and no automatic restart, and streams the installer's
        // output lines to the info log.
        var exitCode = ProcessHelpers.Exec(dotnetInstallerPath, "/passive /norestart", LogInfo, handleInput: null, runAsAdministration: true);
        if (exitCode != 0 && exitCode != ERROR_SUCCESS_REBOOT_REQUIRED)
        {
            // > The install .exe returns one of the following exit codes from the installer engine to indicate whether the installation was successful:
            // > 0 Success
            // > > 0 Install failed
            // https://learn.microsoft.com/en-us/troubleshoot/developer/dotnet/framework/general/fix-error-installing-net-according-error-code
            // so any other non-zero should be an error; 3010 is a success that waits for a restart, which /norestart leaves to the user
            throw new DotNetInstallException($"Failed to install .NET, got exit code: {exitCode}");
        }
    }

    /// <summary>
    /// Order matters here: the icon is staged in temp first, then the registry entry is written,
    /// and finally the uninstaller and icon are copied to the paths the entry already points at.
    /// </summary>
    public override void RegisterInstallation(InstallationContext context)
    {
        // Extract the icon from the embedded assets.
        using var iconStream = AssetsHelper.GetStream("SetupIcon.ico");
        var tempIconFile = Path.Combine(Path.GetTempPath(), "SetupIcon.ico");
        using (var fileIconStream = new FileStream(tempIconFile, FileMode.Create, FileAccess.Write))
        {
            iconStream.CopyTo(fileIconStream);
        }

        // The key is created under the machine-wide hive, so this step needs administrative
        // rights. A null key aborts registration before any value is written.
        var registryKey = Registry.LocalMachine.CreateSubKey(GetUninstallKey(context));
        if (registryKey is null)
        {
            throw new Exception("Failed to register application in Add/Remove Programs.");
        }

        var uninstallDirectory = GetUninstallDirectory(context);
        var uninstallExePath = Path.Combine(uninstallDirectory, "uninstall.exe");
        // The icon is stored next to uninstall.exe in the same ProgramData folder, not in the
        // install destination.
        var uninstallIconPath = Path.Combine(Path.GetDirectoryName(uninstallExePath), "SetupIcon.ico");

        registryKey.SetValue("DisplayName", context.Installer.Name);
        // Both the normal and the quiet uninstall run the copied installer with --uninstall. The
        // quotes keep a path containing spaces together as one argument.
        registryKey.SetValue("UninstallString", $"\"{uninstallExePath}\" --uninstall");
        registryKey.SetValue("QuietUninstallString", $"\"{uninstallExePath}\" --uninstall");
        // Forward slashes are normalised to backslashes so the stored path uses Windows
        // separators.
        registryKey.SetValue("InstallLocation", context.InstallConfiguration.Destination.Replace("/", "\\"));
        registryKey.SetValue("Inno Setup CodeFile: InstallDir", context.InstallConfiguration.Destination.Replace("/", "\\"));
        // Stored as eight digits in year, month, day order, using today's local date.
        registryKey.SetValue("InstallDate", DateTime.Today.ToString("yyyyMMdd"));
        registryKey.SetValue("DisplayIcon", uninstallIconPath);
        registryKey.SetValue("Publisher", context.Installer.Publisher);
        registryKey.SetValue("HelpLink", context.Installer.URL);
        // A value of 1 for NoModify and NoRepair tells Add/Remove Programs to offer only removal.
        registryKey.SetValue("NoModify", 1);
        registryKey.SetValue("NoRepair", 1);
        // Writes the enum name, which the lookup at registry read time parses back into Bitness,
        // ignoring case.
        registryKey.SetValue("Bitness", context.InstallConfiguration.InstallationOption.ToString());

        try
        {
            var openTapPackage = Package.FromXml(Path.Combine(context.InstallConfiguration.Destination, "Packages/OpenTAP/package.xml"));
            // The installer's own version wins. The OpenTAP package.xml version inside the
            // destination is used only when the installer version does not parse. If neither
            // parses, no version values are written.
            if (SemanticVersion.TryParse(context.Installer.Version, out var installerVersion)
                || (openTapPackage is not null && SemanticVersion.TryParse(openTapPackage.Version, out installerVersion)))
            {
                registryKey.SetValue("DisplayVersion", installerVersion.ToString());
                registryKey.SetValue("VersionMajor", installerVersion.Major);
                registryKey.SetValue("VersionMinor", installerVersion.Minor);
            }
        }
        catch
        {
            // No worries, we will manage to get a version!
        }

        // Estimate the size of the installed application in KB.
        try
        {
            long installSize = 0;
            var installDirInfo = new DirectoryInfo(context.InstallConfiguration.Destination);
            foreach (var file in installDirInfo.GetFiles("*", SearchOption.AllDirectories))
            {
                installSize += file.Length;
            }
            // Sums the bytes of every file under the destination and stores whole kilobytes, so
            // 5,000,000 bytes gives 4882.
            registryKey.SetValue("EstimatedSize", installSize / 1024, RegistryValueKind.DWord);
        }
        catch
        {
            // No worries if we can't get the size.
        }

        if (!Directory.Exists(uninstallDirectory))
        {
            Directory.CreateDirectory(uninstallDirectory);
        }

        // An existing uninstaller may be locked, for example while it is the program being run.
        // Only an access-denied failure triggers the fallback, and other delete errors propagate.
        if (File.Exists(uninstallExePath))
        {
            // Remove the original by force. 
            try
            {
                File.Delete(uninstallExePath);
            }
            catch (UnauthorizedAccessException ex)
            {
                // The locked file is renamed to a unique temp name. This frees the original path
                // for the copy below, and the renamed file is deleted at the next restart.
                string tempUninstallerSnapshot = Path.Combine(Path.GetTempPath(), $"uninstall_{Guid.NewGuid()}.exe");
                try
                {
                    File.Move(uninstallExePath, tempUninstallerSnapshot);
                    MoveFileEx(tempUninstallerSnapshot, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                }
                catch (Exception moveEx)
                {
                    LogWarning("Failed to move locked file to temp directory: Attempting to mark original file for deletion.");
                    LogInfo(moveEx.Message);
                    // Fallback: mark for deletion after reboot
                    if (!MoveFileEx(uninstallExePath, null, MOVEFILE_DELAY_UNTIL_REBOOT))
                    {
                        int error = Marshal.GetLastWin32Error();
                        LogError($"Failed to mark original file for deletion on reboot: {uninstallExePath}. Win32 error code: {error}");
                    }
                    else
                    {
                        LogInfo($"Marked locked file for deletion on reboot: {uninstallExePath}");
                    }
                }
            }
        }
        
        // The running executable itself becomes the uninstaller, so the registered uninstall
        // command reruns this same program in uninstall mode.
        FileSystem.CopyWithRetry(Environment.ProcessPath, uninstallExePath);
        FileSystem.CopyWithRetry(tempIconFile, uninstallIconPath);
    }

    private static string GetUninstallDirectory(InstallationContext context)
    {
        // Gives the common application data folder joined with the installer ID, with backslashes,
        // for example ProgramData\<ID>.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), context.Installer.ID).Replace("/", "\\");
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string lpExistingFileName, string? lpNewFileName, int dwFlags);
    private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;
    private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

    /// <summary>
    /// Removal is attempted in both the per-user and the machine hives, and in both registry views
    /// of each, so four deletions are tried.
    /// </summary>
    public override void UnregisterInstallation(InstallationContext context)
    {
        var uninstallKey = GetUninstallKey(context);

        // Remove both 32- and 64-bit (WOW6432Node) uninstall entries.
        DeleteRegistryKeyTree(RegistryHive.CurrentUser, uninstallKey);
        DeleteRegistryKeyTree(RegistryHive.LocalMachine, uninstallKey);

        LogInfo("Unregistered application");
    }

    /// <summary>
    /// Deletes a registry key tree from both the 64-bit and 32-bit (WOW6432Node) registry views.
    /// Swallows errors so that callers can proceed with best-effort cleanup of uninstall registrations.
    /// </summary>
    private static void DeleteRegistryKeyTree(RegistryHive hive, string subKeyPath)
    {
        // Each view is opened and cleaned independently, so a failure in the 64-bit view does not
        // stop the 32-bit attempt.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                // A missing key is not an error, so calling this when nothing was registered is
                // harmless.
                baseKey.DeleteSubKeyTree(subKeyPath, throwOnMissingSubKey: false);
            }
            catch
            {
                // Ignore failures here, since this function runs during both install and uninstall and is best-effort cleanup.
            }
        }
    }

    protected override string TapExecutableFileName => "tap.exe";

    public override void Install(InstallationContext context)
    {
        // Check for KB2999226 on Windows 7 and lower.
        if (Environment.OSVersion.Version < new Version(6, 2) && !IsKbInstalled("kb2999226"))
        {
            LogError("Windows KB2999226 Update for Universal C Runtime is not installed. This could cause issues running OpenTAP.");
            LogInfo("Try installing Windows KB2999226 Chain Update.");
            LogInfo("x64:");
            LogInfo("https://download.microsoft.com/download/1/1/5/11565A9A-EA09-4F0A-A57E-520D5D138140/Windows6.1-KB2999226-x64.msu");
            LogInfo("x86:");
            LogInfo("https://download.microsoft.com/download/4/F/E/4FE73868-5EDD-4B47-8B33-CE1BB7B2B16A/Windows6.1-KB2999226-x86.msu");
            // this part of the installer shows a dialog asking the user if they want to download the missing chain update
            if (!context.InstallConfiguration.Quiet)
            {
                var result = DialogHelper.CreateDialog("Windows KB2999226 Update for Universal C Runtime is not installed. This could cause issues running OpenTAP.\nDo you want to download this update?", "Missing Update for Universal C Runtime.", ButtonEnum.YesNo).GetAwaiter().GetResult();
                if (result == ButtonResult.Yes)
                {
                    // The update is saved beside the installer executable, and the download uses
                    // the bitness of the running process.
                    var outputPath = Path.Combine(Path.GetDirectoryName(context.InstallConfiguration.InstallerPath), "KB2999226.msu");
                    LogInfo($"Downloading Windows KB2999226 Chain Update to '{outputPath}'.");
                    new WebClient().DownloadFile(Is64Bit ? "https://download.microsoft.com/download/1/1/5/11565A9A-EA09-4F0A-A57E-520D5D138140/Windows6.1-KB2999226-x64.msu" : "https://download.microsoft.com/download/4/F/E/4FE73868-5EDD-4B47-8B33-CE1BB7B2B16A/Windows6.1-KB2999226-x86.msu", outputPath);
                }
            }
            throw new InstallerException("Please install the Windows Patch and try running this installer again.");
        }

        // The folder must exist before its access rules can be read and changed below, and the
        // permissions are set before the base install writes any files.
        if (!Directory.Exists(context.InstallConfiguration.Destination))
        {
            LogHeader($"Creating destination directory: '{context.InstallConfiguration.Destination}'");
            Directory.CreateDirectory(context.InstallConfiguration.Destination);
        }

        if (!SetDirectoryPermission(context.InstallConfiguration.Destination))
        {
            throw new InstallerException("Could not set the right permission for installation");
        }

        base.Install(context);
    }

    public override ExistingInstallation? GetExistingInstallation(InstallationContext context)
    {
        // The per-user hive is checked before the machine hive, and within each hive the 64-bit
        // view before the 32-bit one. The first usable entry wins.
        return GetExistingInstallation(context, "HKEY_CURRENT_USER") ?? GetExistingInstallation(context, "HKEY_LOCAL_MACHINE");
    }

    private static ExistingInstallation? GetExistingInstallation(InstallationContext context, string rootRegistryKey)
    {
        var uninstallKey = GetUninstallKey(context);

        var hive = rootRegistryKey switch
        {
            "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
            "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            _ => throw new ArgumentException("Unsupported root registry key"),
        };

        // Prefer 64-bit hive; fall back to 32-bit hive.
        var result = TryGetExistingInstallationFromView(hive, RegistryView.Registry64, uninstallKey, context);
        if (result != null)
        {
            return result;
        }

        return TryGetExistingInstallationFromView(hive, RegistryView.Registry32, uninstallKey, context);
    }

    private static ExistingInstallation? TryGetExistingInstallationFromView(
        RegistryHive hive,
        RegistryView view,
        string subKey,
        InstallationContext context)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var registryKey = baseKey.OpenSubKey(subKey);
        if (registryKey == null)
        {
            return null;
        }

        var uninstallString = registryKey.GetValue("UninstallString") as string;
        var installLocation = registryKey.GetValue("InstallLocation") as string;
        var displayVersion = registryKey.GetValue("DisplayVersion") as string;
        var bitness = registryKey.GetValue("Bitness") as string;

        // An entry lacking either an uninstall command or a location is treated as no
        // installation, and the next view or hive is tried.
        if (string.IsNullOrWhiteSpace(uninstallString) || string.IsNullOrWhiteSpace(installLocation))
        {
            return null;
        }

        return new ExistingInstallation
        {
            Version = displayVersion,
            Location = installLocation,
            Bitness = Enum.TryParse<InstallationOption>(bitness, true, out var parsedBitness) ? parsedBitness : InstallationOption.None,
            Architecture = context.InstallConfiguration.InstallationOption.ToString(),
            UninstallString = uninstallString
        };
    }

    /// <summary>
    /// Looks for dotnet.exe in the Program Files folder that matches the selected bitness, then
    /// asks it for runtimes and SDKs. Any output line containing "9." from either list counts as
    /// installed.
    /// </summary>
    public override bool IsDotNetInstalled(InstallationContext context)
    {
        var installed = false;
        var programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // The 'Program Files' special folder does not honour WOW6432Node redirection, so
        // when using an x86 installer on an x64 machine we need to redirect it manually.
        if (context.InstallConfiguration.InstallationOption == InstallationOption.X86 && Is64Bit)
        {
            // For example, C:\Program Files becomes C:\Program Files (x86).
            programFilesFolder = programFilesFolder.Replace("Program Files", "Program Files (x86)");
        }
        var dotnetPath = Path.Combine(programFilesFolder, "dotnet\\dotnet.exe");
        if (!File.Exists(dotnetPath))
        {
            // A missing dotnet.exe is reported as not installed without running anything.
            return false;
        }

        ProcessHelpers.Exec(dotnetPath, "--list-runtimes", str =>
        {
            if (str.Contains("9."))
                installed = true;
        }, handleInput: null, runAsAdministration: true);

        ProcessHelpers.Exec(dotnetPath, "--list-sdks", str =>
        {
            if (str.Contains("9."))
                installed = true;
        }, handleInput: null, runAsAdministration: true);
        
        return installed;
    }

    public override void Uninstall(InstallationContext context)
    {
        // Without a known install location there is nothing on disk to remove, so only the
        // registry entries are cleared.
        var existingInstallationPath = context.InstallConfiguration.ExistingInstallation?.Location;
        var exitCode = 0;

        if (existingInstallationPath is null)
        {
            UnregisterInstallation(context);
            return;
        }

        try
        {
            // If this throws, exitCode still holds its initial 0, because the assignment never
            // completes, and that 0 is what the warning shows.
            exitCode = UninstallAllPackages(context);
        }
        catch (Exception ex)
        {
            LogWarning($"Uninstalling all packages failed with exit code {exitCode} : {context.InstallConfiguration.ExistingInstallation?.Location}");
            LogInfo(ex.Message);
            LogInfo("Continuing installation.");
        }

        // The folder is deleted only for a clean uninstall. Otherwise installed files stay, and
        // only the packages removed above and the registry entry go.
        if (context.InstallConfiguration.Clean)
        {
            try
            {
                DeletePathWithRetry(existingInstallationPath);
            }
            catch (Exception ex)
            {
                LogWarning($"Failed to completely remove existing installation directory: {context.InstallConfiguration.ExistingInstallation?.Location}");
                LogInfo(ex.Message);
                LogInfo("Continuing installation.");
            }
        }

        // The registration is removed even when package or folder removal failed, since both
        // failures are only logged.
        UnregisterInstallation(context);
    }
    
    public override void OnLaunchExecutable(InstallationContext context, string executablePath)
    {
        // The executable is opened as a URI through the main window's launcher. When no launcher
        // is available, nothing happens.
        MainWindowTopLevel.GetLauncher()?.LaunchUriAsync(new Uri(executablePath));
    }

    public override string GetDefaultInstallationPath(InstallationContext context)
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    }

    public override string GetDefaultInstallationPathForCurrentBitness(InstallationContext context, InstallationOption bitness)
    {
        // Only X64 and X86 have a default folder; None or any other value throws.
        var defaultLocation = bitness switch
        {
            InstallationOption.X64 => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            InstallationOption.X86 => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            _ => throw new ArgumentOutOfRangeException(nameof(bitness), bitness, null)
        };

        return Path.Combine(defaultLocation, context.Installer.DefaultInstallDir);
    }

    private static bool IsKbInstalled(string kb)
    {
        var isInstalled = false;
        // Lists installed hotfix IDs. Each output line is trimmed and compared ignoring case, so
        // "KB2999226  " matches "kb2999226".
        ProcessHelpers.Exec("wmic", "qfe get Hotfixid", str =>
        {
            if (string.Compare(str.Trim(), kb, true, CultureInfo.InvariantCulture) == 0)
            {
                isInstalled = true;
            }
        }, handleInput: null, runAsAdministration: true);
        return isInstalled;
    }

    /// <summary>
    /// Makes up to ten delete attempts one second apart, with no wait after the last. If every
    /// attempt fails, the folder is moved to temp and scheduled for deletion at restart.
    /// </summary>
    private void DeletePathWithRetry(string path)
    {
        int maxRetries = 10;
        for (int i = 0; i < maxRetries; i++)
        {
            try
            {
                // A blank or already missing path counts as success and returns at once.
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                    Directory.Delete(path, true);
                return;
            }
            catch (Exception)
            {
                if (i == maxRetries - 1)
                    continue;
                Thread.Sleep(1000);
            }
        }

        var tempPath = Path.Combine(Path.GetTempPath(), $"SmartInstaller_uninstall_{Guid.NewGuid()}");
        try
        {
            Directory.Move(path, tempPath);
            // A folder is only deleted at restart when it is empty, so its contents go first, the deepest first.
            foreach (var entry in Directory.EnumerateFileSystemEntries(tempPath, "*", SearchOption.AllDirectories).Reverse())
                MoveFileEx(entry, null, MOVEFILE_DELAY_UNTIL_REBOOT);
            MoveFileEx(tempPath, null, MOVEFILE_DELAY_UNTIL_REBOOT);
        }
        catch (Exception ex)
        {
            LogWarning("Failed to move the previous installtion directory to a temp directory");
            LogInfo(ex.Message);
            // Failure of the fallback is reported as an installer error that names the path. The
            // caller at uninstall time logs it and continues.
            throw new InstallerException($"Failed to delete path: {path}");
        }
    }

    private static string GetUninstallKey(InstallationContext context)
    {
        // The doubled braces produce literal braces, so an ID of abc gives
        // ...\Uninstall\{abc}_is1.
        return $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{{{context.Installer.ID}}}_is1";
    }

    /// <summary>
    /// If the folder's ACL is not in canonical order, it is rewritten once through PowerShell and
    /// the change is retried once. A second failure propagates.
    /// </summary>
    static bool SetDirectoryPermission(string dir)
    {
        try
        {
            return SetDirectoryPermissionCore(dir);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("not in canonical form"))
        {
            // Fix the ACL with PowerShell
            FixCanonicalAclWithPowerShell(dir);
            // Try again
            return SetDirectoryPermissionCore(dir);
        }
    }

    static bool SetDirectoryPermissionCore(string dir)
    {
        var di = new DirectoryInfo(dir);

        // Get the DirectorySecurity object that represents the current security settings.
        var dSecurity = di.GetAccessControl();
        // Add a new FileSystemAccessRule to the security settings.
        // Only the installing user gets full control, so no other user can replace the installed files.
        var userIdentity = WindowsIdentity.GetCurrent().User;
        // This first rule covers the folder itself only; no inheritance is set.
        var newRule = new FileSystemAccessRule(userIdentity,
                                                      FileSystemRights.FullControl,
                                                      InheritanceFlags.None,
                                                      PropagationFlags.NoPropagateInherit,
                                                      AccessControlType.Allow);
        // First modify the root container with no container inherit flags.
        dSecurity.ModifyAccessRule(AccessControlModification.Set, newRule, out var changed);
        if (!changed)
            return false;

        // Now modify the child containers with both container inherit flags.
        newRule = new FileSystemAccessRule(userIdentity,
                                           FileSystemRights.FullControl,
                                           InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                           PropagationFlags.InheritOnly,
                                           AccessControlType.Allow);
        dSecurity.ModifyAccessRule(AccessControlModification.Add, newRule, out changed);
        if (!changed)
            return false;
        // Set the new access settings.
        di.SetAccessControl(dSecurity);
        return true;
    }

    /// <summary>
    /// Fix the <see cref="InvalidOperationException"/> about an ACL that is not in canonical form when setting security.
    /// </summary>
    static void FixCanonicalAclWithPowerShell(string dir)
    {
        // Single quotes are doubled for a PowerShell single-quoted string, so C:\a'b becomes
        // C:\a''b.
        var escapedDir = dir.Replace("'", "''");
        var processInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "powershell",
            Arguments = $"-NoProfile -Command \"$acl = Get-Acl '{escapedDir}'; Set-Acl '{escapedDir}' $acl\"",
            UseShellExecute = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        };
        using var process = System.Diagnostics.Process.Start(processInfo);
        // Waits for PowerShell to finish so the retry sees the rewritten ACL. The exit code is not
        // checked.
        process?.WaitForExit();
    }
}
