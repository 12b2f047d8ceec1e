/*
 * Installs, registers, launches and removes an application for the current non-root Linux user
 * under the home folder's .local/share tree. Install creates the destination, looks for a .NET
 * runtime of at least the minimum major version, runs the base install steps, then writes desktop
 * entries and MIME handlers for any shortcuts. The registration file saved by RegisterInstallation
 * is read back by GetExistingInstallation, and its shortcut list drives what Uninstall deletes.
 * Privileged steps run through pkexec, and installing .NET also appends environment lines to the
 * user's shell rc file. Every desktop, MIME and registration path is derived from the user profile
 * folder, so install and uninstall must build the same names.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Keysight.SmartInstaller.Helpers;
using Keysight.SmartInstaller.Models;
using Keysight.SmartInstaller.Models.Manifest;

#pragma warning disable CA1416  // Validate platform compatibility
namespace Keysight.SmartInstaller.PlatformInstallers
{
    [SupportedOSPlatform("linux")]
    public class LinuxInstaller : PlatformInstallerBase
    {
        /// <summary>
        /// Lowest .NET runtime major version that FindDotnet accepts; it matches the 9.0.10 runtime
        /// that InstallDotNet requests.
        /// </summary>
        private static readonly int DotnetMinimumVersion = 9;

        /// <summary>
        /// Yields the profile folder plus "/.local/share", which also serves as the root for the
        /// registration file.
        /// </summary>
        public override string GetDefaultInstallationPath(InstallationContext context)
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/.local/share";
        }

        /// <summary>
        /// The destination is already chosen, so bitness does not change the path here.
        /// </summary>
        public override string GetDefaultInstallationPathForCurrentBitness(InstallationContext context, InstallationOption bitness)
        {
            return context.InstallConfiguration.Destination;
        }

        /// <summary>
        /// The constructor ends the whole process with exit code 1 when the effective user id is 0,
        /// so no installer object ever exists under root.
        /// </summary>
        public LinuxInstaller()
        {
            if (UserRunningAsRoot())
            {
                Console.WriteLine("The Installer does not support being run as root.");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// FindDotnet runs before base.Install, so a runtime directory it finds is already
        /// prepended to this process's PATH while packages are installed. If no runtime is found,
        /// the bare name "dotnet" is written into desktop entries and resolved through PATH at
        /// launch.
        /// </summary>
        public override void Install(InstallationContext context)
        {
            if (!Directory.Exists(context.InstallConfiguration.Destination))
            {
                LogHeader($"Creating destination directory: '{context.InstallConfiguration.Destination}'");
                // Perm755 gives the new folder rwxr-xr-x, so other users can read and enter it.
                Directory.CreateDirectory(context.InstallConfiguration.Destination, Perm755);
            }

            string dotnetPath;
            if (!FindDotnet(context, out dotnetPath))
                dotnetPath = "dotnet";

            base.Install(context);

            // Desktop and MIME entries are written only after the base install has placed the
            // executables they point to.
            if (context.Installer.StartMenuShortcuts.Any())
            {
                CreateDesktopShortcut(context,dotnetPath);
            }
        }

        /// <summary>
        /// Returns null when no registration file exists; otherwise the JSON written by
        /// RegisterInstallation is deserialized.
        /// </summary>
        public override ExistingInstallation? GetExistingInstallation(InstallationContext? context)
        {
            string regFile = GetInstallRegistrationFile(context);

            if (!File.Exists(regFile))
                return null;

            return JsonSerializer.Deserialize<ExistingInstallation>(File.ReadAllText(regFile));
        }

        /// <summary>
        /// rw-r--r--: the owner can write, everyone can read; used for the registration file.
        /// </summary>
        const UnixFileMode Perm644 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
        /// <summary>
        /// rwxr-xr-x: used for created folders, the generated pkexec script and the tap executable.
        /// </summary>
        const UnixFileMode Perm755 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute;

        /// <summary>
        /// Native libc call that returns the effective user id of this process.
        /// </summary>
        [DllImport("libc")] internal static extern uint geteuid();

        /// <summary>
        /// The unprivileged path goes straight to the base class. The privileged path wraps the
        /// command in a generated shell script and runs that script through pkexec.
        /// </summary>
        protected override int StartProcess(string executable, List<string> arguments, bool runPrivileged, string? targetDir)
        {
            if (!runPrivileged)
                return base.StartProcess(executable, arguments, runPrivileged, targetDir);

            // Write a script that contains the command and run that with pkexec instead.
            // Write it to the current working directory for diagnostic purposes.

            var packageFolder = Path.GetDirectoryName(executable);
            // The user's numeric uid and gid are needed so the script can give ownership of files
            // created as root back to the invoking user.
            var userInfo = GetUserInfo(Environment.UserName);
            if (userInfo == null)
                throw new Exception("Failed to lookup user");

            // The current PATH is exported into the script so the command resolves the same tools
            // under pkexec. Afterwards chown -R hands the folder that contains the executable back
            // to the user. Every interpolated value goes through ShellQuote.
            var script = $"""
                #!/bin/sh
                echo "Installing system wide packages"
                export PATH={ShellQuote(Environment.GetEnvironmentVariable("PATH") ?? "")}
                {ShellQuote(executable)} {string.Join(' ', arguments.Select(ShellQuote))}
                echo "Correcting permissions in installation folder"
                chown -R {userInfo.UserId}:{userInfo.GroupId} {ShellQuote(packageFolder ?? "")}
                """;
            // The script lands in the current working directory, and a later privileged run
            // overwrites it.
            var scriptfile = Path.Combine(Environment.CurrentDirectory, "install-packages.sh");

            File.WriteAllText(scriptfile, script);
            // The script needs the execute bit, because pkexec runs it directly as a program.
            File.SetUnixFileMode(scriptfile, Perm755);

            return base.StartProcess("pkexec", [scriptfile], runPrivileged, targetDir);
        }

        /// <summary>
        /// Wraps the value in single quotes and turns each embedded quote into '\'' so the shell
        /// reads it literally; for example it's becomes 'it'\''s'.
        /// </summary>
        private static string ShellQuote(string value)
        {
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// On Linux the tap executable has no extension; OnOpenTapInstalled builds its path from
        /// this name.
        /// </summary>
        protected override string TapExecutableFileName => "tap";

        /// <summary>
        /// For example, an installer ID "X" maps to ~/.local/share/&lt;fixed folder&gt;/X, one file
        /// per installer ID. RegisterInstallation, UnregisterInstallation and
        /// GetExistingInstallation must all use this same path.
        /// </summary>
        string GetInstallRegistrationFile(InstallationContext context)
        {
            // < 0.5 didn't support these, fully support them post 0.5 that have it in .registration directory
            // existing here to be backwards compatible with previous installation formats
            return Path.Combine(GetDefaultInstallationPath(context), "Keysight", context.Installer.ID);
        }

        /// <summary>
        /// Downloads the official dotnet-install.sh into the current directory, installs runtime
        /// 9.0.10 for the user through bash, then patches the shell rc file so later shells can
        /// find it.
        /// </summary>
        public override void InstallDotNet(InstallationContext context)
        {
            LogInfo("Downloading .NET install script...");
            const string dotnetInstallScript = "https://dot.net/v1/dotnet-install.sh";
            string dotnetInstallerScriptName = "dotnet-install.sh";

            // Fetch .net installation script
            try
            {
                // The HTTP call is blocked on synchronously; any failure, including a network or
                // write error, becomes the InstallerException below.
                string dotnetInstallScriptContent = new HttpClient().GetStringAsync(dotnetInstallScript).GetAwaiter().GetResult();
                File.WriteAllText(dotnetInstallerScriptName, dotnetInstallScriptContent);
            }
            catch (Exception)
            {
                throw new InstallerException("Failed to download .NET install script. Please manually install .NET and try again.");
            }

            // The script name is double-quoted in the argument string; output lines go to
            // LogDebug, and a nonzero exit code aborts with an exception.
            int installResult = ProcessHelpers.Exec("bash", $"\"{dotnetInstallerScriptName}\" --runtime dotnet --version 9.0.10", LogDebug);
            if (installResult != 0)
                throw new Exception("Could not install .NET");
            // Runs only after a successful install, so the rc file never points at a runtime that
            // failed to install.
            PatchRcFile();
        }

        /// <summary>
        /// Probes standard system folders, then the shared dotnet folders, then ~/.dotnet, then
        /// each PATH entry, in that order, and stops at the first dotnet whose --list-runtimes
        /// output reports a runtime of the minimum major version or higher.
        /// </summary>
        private bool FindDotnet(InstallationContext context, out string path)
        {
            char[] seps = [':'];
            string[] pathDirectories;
            List<string> searchpaths = [
                Path.Combine("/","bin"),
                Path.Combine("/","sbin"),
                Path.Combine("/","usr","bin"),
                Path.Combine("/","usr","sbin"),
                Path.Combine("/","usr","local","bin"),
                Path.Combine("/","usr","local","sbin"),
                Path.Combine("/","usr","local","share","dotnet"),
                Path.Combine("/","usr","local","share","dotnet","x64"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet")
            ];
            // Empty PATH segments are dropped, so "a::b" yields only a and b; an unset PATH adds
            // nothing.
            pathDirectories = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(seps, StringSplitOptions.RemoveEmptyEntries);
            searchpaths.AddRange(pathDirectories);

            foreach (string dir in searchpaths)
            {
                string exe = Path.Combine(dir, "dotnet");
                // A directory counts only if a dotnet file exists in it.
                if (dir == "" || File.Exists(exe))
                {
                    bool found = false;
                    try
                    {

                        // The callback tests the output it receives; for example
                        // "Microsoft.NETCore.App 9.0.10 [...]" yields Major 9, which meets the
                        // minimum of 9, while a line for version 8 leaves found false.
                        ProcessHelpers.Exec(exe, "--list-runtimes", output => {
                            var m = new Regex(@".*Microsoft.NETCore.App (?<Major>\d+).*", RegexOptions.Compiled).Match(output);
                            if (m.Success)
                            {
                                if (int.Parse(m.Groups["Major"].Value) >= DotnetMinimumVersion)
                                {
                                    found = true;
                                }
                            }
                        }, null, null, true);
                    } catch (Exception)
                    {
                        // Just baddish .NET - try with another
                        continue;
                    }
                    // A folder whose dotnet runs but reports no new enough runtime is skipped, and
                    // the search goes on.
                    if (found)
                    {
                        // The winning folder goes to the front of this process's PATH so child
                        // processes pick the same dotnet first.
                        if (dir != "")
                        {
                            Environment.SetEnvironmentVariable("PATH", $"{dir}:" + Environment.GetEnvironmentVariable("PATH"));
                        }
                        path = exe;
                        return true;
                    }
                }
            }

            // Callers must treat path as null whenever the result is false.
            path = null;
            return false;
        }

        /// <summary>
        /// Runs the same probe as FindDotnet, so it has the same side effect of prepending the
        /// found folder to PATH.
        /// </summary>
        public override bool IsDotNetInstalled(InstallationContext context)
        {
            return FindDotnet(context, out string _);
        }

        /// <summary>
        /// Saves the location, version, architecture and shortcut list as JSON; Uninstall later
        /// reads the shortcuts from this data to know which desktop entries to delete.
        /// </summary>
        public override void RegisterInstallation(InstallationContext context)
        {
            // Version falls back to the first OpenTap entry when the installer version is empty,
            // and Bitness is always recorded as X64.
            var serialized = JsonSerializer.Serialize(new ExistingInstallation
            {
                Version = string.IsNullOrEmpty(context.Installer.Version) ? context.Installer.OpenTap!.First().Version : context.Installer.Version, // Prefer SmartInstaller version if it exists
                Location = context.InstallConfiguration.Destination,
                Architecture = context.InstallConfiguration.InstallationOption.ToString(),
                Shortcuts = context.Installer.StartMenuShortcuts.ToList(),
                Bitness = InstallationOption.X64,
            });

            var regFile = GetInstallRegistrationFile(context);
            var parentDir = Path.GetDirectoryName(regFile);
            // Only a missing parent folder is created, with Perm755; an existing one keeps its
            // mode.
            if (parentDir != null && !Directory.Exists(parentDir))
                Directory.CreateDirectory(parentDir, Perm755);

            File.WriteAllText(regFile, serialized);
            // The mode is applied after writing, so the file ends up rw-r--r-- whether it is new
            // or overwritten.
            File.SetUnixFileMode(regFile, Perm644);
            LogHeader("Successfully registered installation");
        }

        /// <summary>
        /// Deletes this installer's registration file, then removes the shared parent folder only
        /// when no other installer's file is left in it.
        /// </summary>
        public override void UnregisterInstallation(InstallationContext context)
        {
            var regFile = GetInstallRegistrationFile(context);
            if (File.Exists(regFile))
                File.Delete(regFile);

            // Clean up the folder if it is empty.
            var basedir = Path.Join(GetDefaultInstallationPath(context), "Keysight" );
            if (Directory.Exists(basedir) && Directory.EnumerateFileSystemEntries(basedir).Any() is false)
                Directory.Delete(basedir);
        }

        /// <summary>
        /// If a .dll with the same base name sits next to the executable, the app is started as
        /// "dotnet &lt;dll&gt;"; for example /opt/app/Editor runs as dotnet /opt/app/Editor.dll.
        /// Otherwise the executable is started directly, with its own folder as working directory.
        /// </summary>
        public override void OnLaunchExecutable(InstallationContext context, string executablePath)
        {
            var directory = Path.GetDirectoryName(executablePath);
            var fileName = Path.GetFileNameWithoutExtension(executablePath);
            var dllPath = Path.Combine(directory!, fileName + ".dll");
            string binary;
            string? argument = null;

            if (File.Exists(dllPath))
            {
                // Relies on .NET having been found or installed earlier; the return value is
                // ignored.
                FindDotnet(context, out var dotnet);
                binary = dotnet!; // This should never be null, because we checked if already installed
                argument = dllPath;
            }
            else
            {
                binary = executablePath;
            }

            var runInfo = new ProcessStartInfo
            {
                FileName = binary,
                WorkingDirectory = directory,
                UseShellExecute = false
            };

            if (argument != null)
                runInfo.Arguments = argument;


            // The process is started without waiting for it to exit.
            Process.Start(runInfo);
        }

        /// <summary>
        /// For each shortcut this writes a visible launcher desktop entry, and for each of its file
        /// associations a hidden entry declaring a MIME type. It then registers all associations
        /// collected so far as MIME types.
        /// </summary>
        void CreateDesktopShortcut(InstallationContext context,string dotnetPath)
        {
            LogHeader($"Creating .desktop entries");

            List<(FileAssociation Association, StartMenuShortcut Shortcut)> fileAssociationsForMimeType = new List<(FileAssociation Association, StartMenuShortcut Shortcut)>();

            foreach (var shortcut in context.Installer.StartMenuShortcuts)
            {
                string iconPath = "";
                if (!string.IsNullOrWhiteSpace(shortcut.Icon))
                {
                    // Icons are copied from the Files/Icons folder under the current working
                    // directory into Icons under the destination, overwriting any existing copy;
                    // the desktop entry then points at the copy.
                    string target = Path.Combine(context.InstallConfiguration.Destination, Path.Combine("Icons", shortcut.Icon));
                    string source = Path.Combine(Directory.GetCurrentDirectory(), "Files", "Icons", shortcut.Icon);
                    string? targetDir = Path.GetDirectoryName(target);
                    if (!Directory.Exists(targetDir))
                    {
                        Directory.CreateDirectory(targetDir!);
                    }
                    File.Copy(source, target, true);
                    iconPath = target;
                }

                string exepath = Path.Combine(context.InstallConfiguration.Destination, shortcut.Executable);
                string version;
                try
                {
                    // Any failure to read version data falls back to "1.0.0", so a missing or
                    // unreadable executable never stops entry creation.
                    var versionInfo = FileVersionInfo.GetVersionInfo(exepath);
                    version = $"{versionInfo.FileMajorPart}.{versionInfo.FileMinorPart}.{versionInfo.FileBuildPart}";
                }
                catch (Exception)
                {
                    version = "1.0.0";
                }

                // Exec runs the target through the chosen dotnet path. StartupWMClass is the
                // executable's base name, which desktops use to match open windows to this
                // launcher.
                string entry = $"""
                [Desktop Entry]
                Icon={iconPath}
                Exec="{dotnetPath}" "{exepath}"
                Name={shortcut.DisplayName}
                Path={context.InstallConfiguration.Destination}
                Version={version}
                Type=Application
                Categories=Development
                StartupWMClass={Path.GetFileNameWithoutExtension(shortcut.Executable)}
                Terminal=false
                """;
                // The applications folder is created if needed before the main entry is written;
                // the path comes from GetShortcutInstallPath, the same one Uninstall deletes.
                Directory.CreateDirectory(Path.GetDirectoryName(GetShortcutInstallPath(shortcut))!);
                File.WriteAllText(GetShortcutInstallPath(shortcut), entry);

                if (shortcut.FileAssociations != null && shortcut.FileAssociations.Any())
                {
                    foreach (var association in shortcut.FileAssociations)
                    {
                        LogHeader($"{shortcut.DisplayName} is associated with the extension type {association.Extension}");
                        fileAssociationsForMimeType.Add((association, shortcut));

                        // The name must match the one built in RegisterAllMimeTypes and Uninstall.
                        // The extension's leading dot is removed but its case is kept, so ".Abc"
                        // gives a file ending in _Abc.desktop.
                        string appFilename = $"keysight_{shortcut.Identifier}_{association.Extension.TrimStart('.')}.desktop";
                        // NoDisplay hides this entry from menus. The MIME type lowercases the
                        // extension, so ".Abc" becomes application/x-abc, and association.Args is
                        // appended after the executable path.
                        string fileAssociationEntry = $"""
                        [Desktop Entry]
                        Icon={iconPath}
                        Exec="{dotnetPath}" "{exepath}" {association.Args}
                        Name={shortcut.DisplayName} ({association.Extension})
                        Path={context.InstallConfiguration.Destination}
                        Version={version}
                        Type=Application
                        NoDisplay=true
                        MimeType=application/x-{association.Extension.TrimStart('.').ToLower()};
                        Terminal=false
                        """;

                        var localAppPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "applications", appFilename);
                        Directory.CreateDirectory(Path.GetDirectoryName(localAppPath)!);
                        File.WriteAllText(localAppPath, fileAssociationEntry);

                        // The list grows across shortcuts, so each call rewrites the MIME XML with
                        // every association gathered so far, and the last call covers them all.
                        if (fileAssociationsForMimeType.Any())
                        {
                            RegisterAllMimeTypes(fileAssociationsForMimeType);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites one shared MIME package file from scratch, rebuilds the user MIME database from
        /// it, then sets each hidden desktop entry as the default handler for its type with
        /// xdg-mime.
        /// </summary>
        void RegisterAllMimeTypes(IEnumerable<(FileAssociation Association, StartMenuShortcut Shortcut)> associations)
        {
            // 1. Write the custom MIME XML
            var mimePackagesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "mime", "packages");
            Directory.CreateDirectory(mimePackagesDir);

            // All associations share one file, so each call replaces earlier content instead of
            // appending to it.
            var xmlFile = Path.Combine(mimePackagesDir, "keysight-tap.xml");
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<mime-info xmlns=\"http://www.freedesktop.org/standards/shared-mime-info\">");

            foreach (var (association, _) in associations)
            {
                var mimeType = "application/x-" + association.Extension.TrimStart('.').ToLower();
                sb.AppendLine($"  <mime-type type=\"{mimeType}\">");
                sb.AppendLine($"    <comment>Keysight {association.Extension} file</comment>");
                // The glob keeps the extension's original case, while the type name is lowercased;
                // ".Abc" matches *.Abc files.
                sb.AppendLine($"    <glob pattern=\"*{association.Extension}\"/>");
                sb.AppendLine($"  </mime-type>");
            }

            sb.AppendLine("</mime-info>");
            File.WriteAllText(xmlFile, sb.ToString());

            // 2. Update MIME database
            var mimeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "mime");
            // The database has to be rebuilt before xdg-mime can bind handlers to the new types.
            RunProcess("update-mime-database", mimeDir);

            // 3. Register handlers for each MIME type
            foreach (var (association, shortcut) in associations)
            {
                var mimeType = "application/x-" + association.Extension.TrimStart('.').ToLower();
                var desktopFile = $"keysight_{shortcut.Identifier}_{association.Extension.TrimStart('.')}.desktop";

                // Use xdg-mime, which most desktops rely on
                RunProcess("xdg-mime", $"default {desktopFile} {mimeType}");
            }
        }

        /// <summary>
        /// Errors from missing tools or a failed start are logged, not thrown, so MIME and desktop
        /// database steps never abort install or uninstall; the exit code is not checked.
        /// </summary>
        void RunProcess(string exe, string args)
        {
            try
            {
                var startInfo = new ProcessStartInfo(exe, args)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Process.Start(startInfo)!.WaitForExit();
            }
            catch (Exception ex)
            {
                LogError($"Failed to run {exe} {args}: {ex.Message}");
            }
        }

        /// <summary>
        /// One launcher entry per shortcut Identifier in the user's applications folder;
        /// CreateDesktopShortcut and Uninstall both rely on this path.
        /// </summary>
        string GetShortcutInstallPath(StartMenuShortcut shortcut)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "applications", "keysight_" + shortcut.Identifier + ".desktop");
        }

        /// <summary>
        /// Runs in four stages: package removal, optional folder deletion, desktop and MIME
        /// cleanup, then database refresh. Failures in the first two are logged and skipped, while
        /// a failure in the cleanup stage is rethrown as an InstallerException.
        /// </summary>
        public override void Uninstall(InstallationContext context)
        {
            var uninstallStatus = 0;
            // Requires ExistingInstallation to be set; the location is captured before any step
            // can change it.
            var existingInstallationPath = context.InstallConfiguration.ExistingInstallation!.Location;
            try
            {
                uninstallStatus = UninstallAllPackages(context);
            }
            catch (Exception ex)
            {
                LogWarning($"Uninstalling all packages failed with exit code {uninstallStatus} : {context.InstallConfiguration.ExistingInstallation?.Location}");
                LogInfo(ex.Message);
                LogInfo("Continuing installation.");
            }

            // The installation folder is deleted only when a clean uninstall is requested.
            if (context.InstallConfiguration.Clean)
            {
                try
                {
                    if (Directory.Exists(existingInstallationPath))
                    {
                        // Deletion escalates to pkexec rm -rf only when a rename test suggests
                        // plain permissions are not enough; "--" stops a path that starts with a
                        // dash from being read as an option.
                        if (NeedsRootToDelete(existingInstallationPath))
                        {
                            // runPrivileged is false, so the call goes straight to the base
                            // implementation with pkexec as the program instead of through the
                            // generated script.
                            var status = StartProcess("pkexec", ["rm", "-rf", "--", existingInstallationPath] , false, null);
                            if (status != 0)
                            {
                                throw new InstallerException($"Failed to delete directory '{existingInstallationPath}' with elevated privileges. Exit code: {status}");
                            }
                        }
                        else
                        {
                            Directory.Delete(existingInstallationPath, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWarning("Failed to completely remove existing installation directory: " + context.InstallConfiguration.ExistingInstallation?.Location);
                    LogInfo(ex.Message);
                    LogInfo("Continuing installation.");
                }
            }

            try
            {
                // Shortcuts come from the registration data, not the current installer, so entries
                // written by the earlier install are removed even if the shortcut list has changed
                // since.
                var shortcuts = context.InstallConfiguration.ExistingInstallation!.Shortcuts ?? [];

                foreach (var shortcut in shortcuts)
                {
                    // Remove main desktop shortcut
                    var shortcutPath = GetShortcutInstallPath(shortcut);
                    if (File.Exists(shortcutPath))
                    {
                        File.Delete(shortcutPath);
                        LogHeader("Removed desktop shortcut: " + shortcutPath);
                    }

                    // Remove file association launchers (if any)
                    foreach (var association in shortcut.FileAssociations ?? [])
                    {
                        // Each file association has its own .desktop entry
                        string appFileName = $"keysight_{shortcut.Identifier}_{association.Extension.TrimStart('.')}.desktop";
                        var associationPath = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            ".local",
                            "share",
                            "applications",
                            appFileName
                        );

                        if (File.Exists(associationPath))
                        {
                            File.Delete(associationPath);
                            LogHeader("Removed file association desktop entry: " + associationPath);
                        }
                    }
                }

                // The whole shared MIME package file is removed, not just this installer's types.
                var mimeXml = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local",
                    "share",
                    "mime",
                    "packages",
                    "keysight-tap.xml"
                );

                if (File.Exists(mimeXml))
                {
                    File.Delete(mimeXml);
                    LogHeader("Removed MIME definition XML: " + mimeXml);
                }               

                
                // Both databases are rebuilt after deletion so removed types and launchers
                // disappear from the desktop.
                RunProcess("update-mime-database", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "mime"));
                RunProcess("update-desktop-database", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "applications"));
            }
            catch (Exception ex)
            {
                throw new InstallerException("Failed to completely remove existing installation: " + context.InstallConfiguration.ExistingInstallation?.Location, ex);
            }
        }

        /// <summary>
        /// Marks the tap executable rwxr-xr-x after install so it can be run directly; if it is
        /// missing, nothing happens.
        /// </summary>
        protected override void OnOpenTapInstalled(InstallationContext context)
        {
            var tapExecutable = Path.Combine(context.InstallConfiguration.Destination, TapExecutableFileName);
            if (File.Exists(tapExecutable))
            {
                File.SetUnixFileMode(tapExecutable, Perm755);
            }
        }

        /// <summary>
        /// Shells whose rc files PatchRcFile knows how to edit; Unknown means no rc file is chosen.
        /// </summary>
        enum Shell
        {
            Unknown,
            Bash,
            Fish,
            Zsh,
            Ksh,
            Tcsh
        }

        /// <summary>
        /// Picks the rc file for the user's login shell from the passwd entry. It creates a missing
        /// parent folder, such as ~/.config/fish, and an empty rc file, then makes sure DOTNET_ROOT
        /// and PATH lines are present.
        /// </summary>
        void PatchRcFile()
        {
            var userInfo = GetUserInfo(Environment.UserName);

            if(userInfo == null)
                throw new Exception("Failed to lookup user");

            var rcFile = userInfo.Shell switch
            {
                Shell.Bash => Path.Combine(userInfo.HomeDirectory, ".bashrc"),
                Shell.Fish => Path.Combine(userInfo.HomeDirectory, ".config", "fish", "config.fish"),
                Shell.Zsh => Path.Combine(userInfo.HomeDirectory, ".zshrc"),
                Shell.Ksh => Path.Combine(userInfo.HomeDirectory, ".kshrc"),
                Shell.Tcsh => Path.Combine(userInfo.HomeDirectory, ".tcshrc"),
                _ => null
            };

            // An unrecognized shell throws instead of silently leaving .NET off the user's PATH.
            if(rcFile == null)
                throw new Exception("Could not detect the user shell");

            var parentDir = Path.GetDirectoryName(rcFile);
            if(parentDir != null && parentDir != userInfo.HomeDirectory && !Directory.Exists(parentDir))
                Directory.CreateDirectory(parentDir);

            if(!File.Exists(rcFile))
                File.Create(rcFile).Dispose();
            
            // DOTNET_ROOT is listed first because the PATH value expands $DOTNET_ROOT, and the
            // lines are appended in this order.
            EnsureEnvExistsInFile(userInfo.Shell, rcFile, new Dictionary<string, string>
            {
                ["DOTNET_ROOT"] = "$HOME/.dotnet",
                ["PATH"] = "$DOTNET_ROOT:$DOTNET_ROOT/tools:$PATH"
            });
        }

        /// <summary>
        /// One stream serves both reader and writer, so a missing line is appended at the stream's
        /// current position after the reader has run to the end of the file or to a match.
        /// Variables are handled in dictionary order.
        /// </summary>
        void EnsureEnvExistsInFile(Shell shell, string rcFile, Dictionary<string, string> envs)
        {
            using var fileStream = File.Open(rcFile, FileMode.OpenOrCreate);
            using var reader = new StreamReader(fileStream);
            using var writer = new StreamWriter(fileStream);
            var hasLoggedPatching = false;
            
            foreach (var (name, value) in envs)
            {
                // Bash, zsh and ksh use export, fish uses set -gx, and tcsh escapes colons; for
                // example "$DOTNET_ROOT:$PATH" becomes "$DOTNET_ROOT\:$PATH".
                string? line = shell switch
                {
                    Shell.Bash or Shell.Zsh or Shell.Ksh => $"export {name}={value}",
                    Shell.Fish => $"set -gx {name} {value}",
                    Shell.Tcsh => $"setenv {name} {value.Replace(":","\\:")}",
                    _ => null
                };

                if (line == null)
                {
                    LogInfo("Could not determine which shell file to patch");
                    return;
                }
                
                bool found = false;
                
                while (!reader.EndOfStream)
                {
                    var text = reader.ReadLine();
                    // Trailing whitespace is ignored, but the line must otherwise match exactly; a
                    // differently formatted but equivalent line does not count.
                    if(text?.TrimEnd() == line)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // The patching message is logged once per file, however many lines are added.
                    if (!hasLoggedPatching)
                    {
                        hasLoggedPatching = true;
                        LogInfo($"Patching shell rc file: {rcFile}");
                    }

                    // Each appended line gets a blank line and a marker comment above it.
                    writer.WriteLine();
                    writer.WriteLine("# Added by Keysight SmartInstaller");
                    writer.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Runs getent passwd for the name and splits the seven colon-separated fields; for example
        /// "user:x:1000:1000::/home/user:/bin/bash" gives uid 1000, gid 1000, home /home/user and
        /// Shell.Bash.
        /// </summary>
        private static UserInfo? GetUserInfo(string usernameOrUserId)
        {
            var psi = new ProcessStartInfo();
            psi.FileName = "getent";
            psi.ArgumentList.Add("passwd");
            psi.ArgumentList.Add(usernameOrUserId);
            psi.RedirectStandardOutput = true;
            var process = Process.Start(psi);
            var output = process?.StandardOutput.ReadToEnd();

            // Null output means the process could not be started; only then is null returned.
            if (output == null)
                return null;

            var info = output.TrimEnd().Split(':');
            var username = info[0];
            var password = info[1];
            var userId = int.Parse(info[2]);
            var groupId = int.Parse(info[3]);
            var gecos = info[4];
            var homeDir = info[5];

            // Only the last path segment of the login shell counts, so /usr/bin/zsh and /bin/zsh
            // both map to Zsh.
            var shell = info[6].TrimEnd().Split(Path.DirectorySeparatorChar).Last() switch
            {
                "bash" => Shell.Bash,
                "fish" => Shell.Fish,
                "zsh" => Shell.Zsh,
                "ksh" => Shell.Ksh,
                "tcsh" => Shell.Tcsh,
                _ => Shell.Unknown
            };
            
            return new UserInfo(username,password,userId,groupId,gecos,homeDir,shell);
        }
        
        /// <summary>
        /// Holds the passwd fields in their getent order.
        /// </summary>
        private record UserInfo(string Username, string Password, int UserId, int GroupId, string Gecos, string HomeDirectory, Shell Shell);

        /// <summary>
        /// Tests permissions by renaming the folder to a sibling named with ".testdelete" and then
        /// renaming it back; any failure, or a folder with no usable parent, returns true and so
        /// triggers pkexec deletion.
        /// </summary>
        public static bool NeedsRootToDelete(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    // Doesn't exist – nothing to delete
                    return false;
                }

                string? parentDir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(parentDir) || !Directory.Exists(parentDir))
                {
                    // If there's no valid parent directory, a rename is unnecessary
                    // but you could check UnauthorizedAccess via new DirectoryInfo(path).Delete() instead.
                    // For simplicity, assume root might be needed if there's no parent.
                    return true;
                }

                // Construct a temporary path in the same parent
                string tempPath = Path.Combine(parentDir, Path.GetFileName(path) + ".testdelete");

                // Try to move (rename) the directory
                Directory.Move(path, tempPath);

                // If we can move it, rename it back so we don't lose it
                // (We won't actually delete it, but in a real scenario you could
                //  proceed to remove it from the temp path if you have permissions.)
                Directory.Move(tempPath, path);

                // If both moves succeeded, we likely don't need root
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Not enough permissions to rename (i.e., delete) this folder
                return true;
            }
            catch (IOException)
            {
                // Possibly "device busy" or another I/O error – root might be needed
                return true;
            }
            catch
            {
                // Fallback: assume we need root if something else fails
                return true;
            }
        }

        /// <summary>
        /// Effective-uid check used by the constructor to refuse running as root.
        /// </summary>
        private bool UserRunningAsRoot()
        {
            return Geteuid() == 0; //Effective user id (0 == root)
        }

        private uint Geteuid()
        {
            return geteuid(); //Effective user id
        }
    }
}
#pragma warning restore CA1416
