/*
 * Defines the root Installer manifest that XmlSerializer reads and writes. Plain string properties
 * map to child elements, XmlElement lists take repeated unwrapped elements, and OpenTap is a
 * wrapped array. Property initializers give the values in effect when the XML omits an element.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

[XmlRoot("Installer")]
public class Installer
{
    public string ID { get; set; } = "0D8A32D8-2873-4EAC-85F0-CAF8A090D03A";
    public string Name { get; set; } = "Keysight Test Automation 2018";
    public string Publisher { get; set; } = "Keysight Technologies";
    public string URL { get; set; } = "http://keysight.example/find/tap";
    public string DefaultInstallDir { get; set; } = "Test Automation";
    public string SetupIcon { get; set; } = "Keysight";
    public string SetupBackground { get; set; } = "Packages/SmartInstaller/SetupBackground.png";
    public string SideImage { get; set; } = "Keysight";
    public string TopImage { get; set; } = "Packages/SmartInstaller/TopImage.png";
    public string SignCert { get; set; } = "Keysight Technologies, Inc.";
    public string AppBranding { get; set; } = "Keysight";
    public string EULA { get; set; }
    public string OS { get; set; }
    public PrivacyNotice Privacy { get; set; }

    [XmlElement("AdditionalRepository")]
    public List<string> AdditionalRepositories { get; set; } = [];
    public List<Option> Options { get; set; } = [];
    public List<StartMenuShortcut> StartMenuShortcuts { get; set; } = [];

    [XmlElement("LaunchOnExit")]
    public LaunchOnExit? LaunchOnExit { get; set; }

    [XmlElement("PrepareUpdate")]
    public PrepareUpdate? PrepareUpdate { get; set; }

    [XmlElement("PrepareUninstall")]
    public PrepareUninstall? PrepareUninstall { get; set; }

    [XmlArray("OpenTap")]
    public List<PackageSpecifier> OpenTap { get; set; } = [];

    [XmlElement("Install")]
    public List<Install> Install { get; set; } = [];

    [XmlElement("Version")]
    public string? Version { get; set; }

    public static Installer FromXML(Stream stream)
    {
        var serializer = new XmlSerializer(typeof(Installer));
        var config = (Installer)serializer.Deserialize(stream);
        // Option's constructor evaluates Default before the attributes are assigned, so each
        // option's IsDefault is recomputed here from its deserialized Default. An unknown
        // expression throws at this point.
        config.Options.ForEach(option => option.Reevaluate());
        return config;
    }

    /// <summary>
    /// Writes with the same attribute mapping, so FromXML can read the output back.
    /// </summary>
    public static void ToXML(Stream stream, Installer config)
    {
        var serializer = new XmlSerializer(typeof(Installer));
        serializer.Serialize(stream, config);
    }
}
