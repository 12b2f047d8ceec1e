/*
 * Checks three things: that command-line arguments reach InstallationContext.InstallConfiguration
 * once Payload.Load has parsed them with ArgumentCollection; that loading stops when the
 * configuration is missing or the bitness is unknown; and that SemanticVersion parses versions.
 * Each test builds its own payload folder with Payload.Create. Load makes that folder the current
 * directory, which is one reason the assembly turns test parallelization off.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Keysight.SmartInstaller.Models;
using Xunit;

namespace Keysight.SmartInstaller.Tests;

public class CommandLineTests
{
    [Fact]
    public void ArgumentsReachTheConfiguration()
    {
        var payload = Payload.Create();

        // With no arguments every value is a default, and the destination lies under the temporary
        // HOME that Payload sets.
        var defaults = Payload.Load(payload).Context.InstallConfiguration;
        Assert.Equal(Path.Combine(Payload.Home, ".local/share/ExampleTestSuite"), defaults.Destination);
        Assert.Equal(InstallationOption.X64, defaults.InstallationOption);
        Assert.Equal(["Settings"], defaults.Options.Select(o => o.Name)); // Demo has Default="false"
        // With no --installer-path, the path is the entry assembly of the running test host.
        Assert.Equal(Assembly.GetEntryAssembly()!.Location, defaults.InstallerPath);
        Assert.False(defaults.Quiet || defaults.Clean || defaults.Verbose || defaults.IsUninstall);

        // ArgumentCollection reads the word after dest, bitness, option and installer-path as that
        // option's value, so the two --option words are kept in order. The rest are flags.
        var configuration = Payload.Load(payload, "--dest", "/opt/bench", "--bitness", "arm64", "--option", "Demo", "--option", "Unknown",
            "--clean", "--verbose", "--installer-path", "\"/tmp/Installer\"", "--quiet", "--uninstall").Context.InstallConfiguration;
        Assert.Equal("/opt/bench", configuration.Destination);
        Assert.Equal(InstallationOption.Arm64, configuration.InstallationOption);
        // A named option is added after the default ones. "Unknown" matches no option in the
        // payload, so it is dropped without an error.
        Assert.Equal(["Settings", "Demo"], configuration.Options.Select(o => o.Name));
        // The surrounding quotes of the --installer-path value are removed.
        Assert.Equal("/tmp/Installer", configuration.InstallerPath);
        Assert.True(configuration.Quiet && configuration.Clean && configuration.Verbose && configuration.IsUninstall);
    }

    [Fact]
    public void LoadStopsOnAMissingConfigurationOrAnUnknownBitness()
    {
        // An empty temporary folder has no configuration, so Load throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => Payload.Load(Directory.CreateTempSubdirectory("empty").FullName, "--quiet"));
        var exception = Assert.Throws<System.ArgumentException>(() => Payload.Load(Payload.Create(), "--bitness", "sparc", "--quiet"));
        Assert.Contains("'bitness' argument could not be parsed: sparc", exception.Message);
        // A bare number is rejected too; it is not read as an InstallationOption value.
        Assert.Throws<System.ArgumentException>(() => Payload.Load(Payload.Create(), "--bitness", "64", "--quiet"));
    }

    [Fact]
    public void SemanticVersionParsesReleasesAndPreReleases()
    {
        Assert.True(SemanticVersion.TryParse("9.25.1", out var release));
        Assert.Equal((9, 25, "9.25.1"), (release.Major, release.Minor, release.ToString()));
        // ToString gives back the pre-release and build parts unchanged.
        Assert.True(SemanticVersion.TryParse("9.25.1-beta.3+abc", out var preRelease));
        Assert.Equal("9.25.1-beta.3+abc", preRelease.ToString());
        Assert.False(SemanticVersion.TryParse("nine", out _));
        // A null input returns false and does not throw.
        Assert.False(SemanticVersion.TryParse(null, out _));
    }
}
