/*
 * Builds the installer's run settings in three steps that Load runs in order. It reads the
 * manifest XML from the Files folder under the working directory, derives defaults from it and
 * from any existing installation the platform installer reports, then lets command-line arguments
 * override those defaults. Installer starts as an empty manifest and is replaced by the loaded
 * one, so the later two steps must follow LoadFiles. InstallConfiguration and BitnessDifference
 * hold the outcome. Any failure is logged at error and debug level and rethrown.
 */
using Avalonia.Logging;
using Keysight.SmartInstaller.Models.Manifest;
using Keysight.SmartInstaller.PlatformInstallers;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Keysight.SmartInstaller.Models;

public class InstallationContext
{
    private readonly ILogSink _log;
    public InstallConfiguration InstallConfiguration { get; }
    public ArgumentCollection Arguments { get; }
    public bool BitnessDifference { get; set; }
    /// <summary>
    /// Replaced wholesale by LoadFiles; until then it holds the type's built-in defaults, which the
    /// constructor reads for the first Destination.
    /// </summary>
    public Installer Installer { get; private set; } = new();

    public InstallationContext(ArgumentCollection arguments, ILogSink log)
    {
        InstallConfiguration = new InstallConfiguration() { Destination = Installer.DefaultInstallDir };
        Arguments = arguments;
        _log = log;
    }

    public void Load(IPlatformInstaller installer)
    {
        try
        {
            LoadFiles();
            SetDefaultConfiguration(installer);
            ParseCommandLineArguments(installer);
        }
        catch (Exception ex)
        {
            _log.Log(LogEventLevel.Error, "Main", this, ex.Message);
            _log.Log(LogEventLevel.Debug, "Main", this, ex.ToString());
            throw;
        }
    }

    /// <summary>
    /// Loads the configuration file from the Files folder
    /// </summary>
    private void LoadFiles()
    {
        // Resolved against the current working directory rather than the executable's folder, so
        // the lookup depends on where the process was started.
        var configFile = Path.Combine(Directory.GetCurrentDirectory(), "Files", "SmartInstaller.Config.xml");
        if (!File.Exists(configFile))
        {
            throw new FileNotFoundException("Cannot find configuration file in embedded resources.");
        }
        Installer = Installer.FromXML(File.OpenRead(configFile));
    }

    private void SetDefaultConfiguration(IPlatformInstaller installer)
    {
        var existingInstallation = installer.GetExistingInstallation(this);
        // Expands {Name} placeholders, e.g. {ProgramFiles}\App, before checking whether the path
        // is rooted; a result that is still relative goes under the platform's default
        // installation path.
        var defaultInstallationFolder = ParseSpecialFolders(Installer.DefaultInstallDir);

        if (!Path.IsPathRooted(defaultInstallationFolder))
        {
            defaultInstallationFolder = Path.Combine(installer.GetDefaultInstallationPath(this), defaultInstallationFolder);
        }

        InstallConfiguration.ExistingInstallation = existingInstallation;
        // Overwritten in ParseCommandLineArguments by the installer-path argument or the entry
        // assembly location.
        InstallConfiguration.InstallerPath = Directory.GetCurrentDirectory();
        InstallConfiguration.Destination = defaultInstallationFolder;

        if (existingInstallation != null)
        {
            if (Installer.OpenTap.Count > 1)
            {
                // In this case we ship 2 OpenTAP versions variations.
                // Don't do persistent bitness-switching, instead just update OpenTAP with the right one.
                InstallConfiguration.InstallationOption = existingInstallation.Bitness;
                BitnessDifference = false;
                
            } else
            {
                // With only one OpenTAP, we want to enforce one bitness.
                Architecture openTapArch = new Architecture(Installer.OpenTap[0].Architecture);
                InstallConfiguration.InstallationOption = openTapArch.Bitness;

                // A bitness mismatch forces a clean install at the default destination, while a
                // match becomes an in-place update at the existing location.
                if (existingInstallation.Bitness != InstallConfiguration.InstallationOption)
                {
                    BitnessDifference = true;
                    InstallConfiguration.Clean = true;
                }
                else
                {
                    BitnessDifference = false;
                    InstallConfiguration.IsUpdate = true;
                    InstallConfiguration.Destination = existingInstallation.Location;
                }
            }
        }
        else
        {
            // The process architecture is used as the system architecture here.
            Architecture osArch = new Architecture(RuntimeInformation.ProcessArchitecture.ToString());
            
            // Figure out if the OS architecture is supported. If not, default to the installer architecture.
            var supportedArch = Installer.OpenTap.Select(tap => new Architecture(tap.Architecture)).FirstOrDefault(a =>
                a.Matches(osArch.Bitness));

            // With no shipped package matching, the process bitness is still chosen.
            InstallConfiguration.InstallationOption = (supportedArch ?? osArch).Bitness;
            BitnessDifference = false;
        }

        // Options whose Default expression evaluated true at load are preselected; option
        // arguments later append more, and nothing stops the same option appearing twice.
        foreach (var option in Installer.Options.Where(option => option.IsDefault))
        {
            InstallConfiguration.Options.Add(option);
        }
    }

    private void ParseCommandLineArguments(IPlatformInstaller installer)
    {
        // Falls back to this assembly's location when there is no entry assembly.
        var entryPath = Assembly.GetEntryAssembly()?.Location ?? Assembly.GetExecutingAssembly().Location;

        // Surrounding quotes are stripped, so a quoted path containing spaces arrives without
        // them.
        InstallConfiguration.InstallerPath = Arguments.Contains("installer-path")
            ? Arguments.GetOrDefault("installer-path").Value.Trim('"')
            : entryPath;

        if (Arguments.Contains("uninstall"))
        {
            InstallConfiguration.IsUninstall = true;
        }

        if (Arguments.Contains("dest"))
        {
            // Overrides every destination chosen above, including an existing installation's
            // location.
            InstallConfiguration.Destination = Arguments.GetOrDefault("dest").Value;
        }
        
        // Parse platform specific options
        if (Arguments.Contains("bitness"))
        {
            var argument = Arguments.GetOrDefault("bitness");

            // First throws when nothing matches, and the catch turns that into an
            // ArgumentException naming the given value; matching ignores case.
            try
            {
                // Only a bitness by its name, not a number or None.
                InstallConfiguration.InstallationOption = Enum.GetValues<InstallationOption>().First(option =>
                    option != InstallationOption.None && option.ToString().Equals(argument.Value, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                throw new ArgumentException($"'bitness' argument could not be parsed: {argument.Value}");
            }
        }

        if (Arguments.Contains("quiet"))
        {
            InstallConfiguration.Quiet = true;
            // SetDefaultConfiguration already set Destination, so this fallback applies only if it
            // is null here; it joins the unexpanded DefaultInstallDir.
            if (!Arguments.Contains("dest") && InstallConfiguration.Destination == null)
            {
                InstallConfiguration.Destination = Path.Combine(installer.GetDefaultInstallationPath(this), Installer.DefaultInstallDir);
            }
        }

        if (Arguments.Contains("verbose"))
        {
            InstallConfiguration.Verbose = true;
        }

        // Setting Clean here leaves IsUpdate and Destination as SetDefaultConfiguration set them
        // for an existing installation.
        if (Arguments.Contains("clean"))
        {
            InstallConfiguration.Clean = true;
        }

        if (Arguments.Contains("option"))
        {
            foreach (var option in Arguments["option"].Values)
            {
                // Names match case-sensitively, and unknown names are skipped without error.
                var specifiedOption = Installer.Options.FirstOrDefault(o => o.Name == option);
                if (specifiedOption != null)
                {
                    InstallConfiguration.Options.Add(specifiedOption);
                }
            }
        }
    }

    /// <summary>
    /// Replaces each {Word} whose word parses as an Environment.SpecialFolder, e.g.
    /// {ApplicationData} becomes that folder's path; words that do not parse stay as written.
    /// </summary>
    private static string ParseSpecialFolders(string str)
    {
        var matches = new Regex("{(\\w+)}").Matches(str);
        if (matches.Count <= 0)
        {
            return str;
        }

        foreach (Match match in matches)
        {
            var placeholder = match.Groups[0];
            var folderName = match.Groups[1];

            if (placeholder.Success && folderName.Success &&
                Enum.TryParse(folderName.Value, out Environment.SpecialFolder specialFolder))
            {
                str = str.Replace(placeholder.Value, Environment.GetFolderPath(specialFolder));
            }
        }

        return str;
    }
}
