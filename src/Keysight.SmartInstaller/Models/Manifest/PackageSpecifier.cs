using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class PackageSpecifier
{
    [XmlAttribute]
    public string Name { get; set; }

    [XmlAttribute]
    public string Version { get; set; }

    [XmlAttribute]
    public string OS { get; set; }

    [XmlAttribute]
    public string Architecture { get; set; }

    /// <summary>
    /// Only install this item if the installer has been run with admin privileges.
    /// </summary>
    [XmlAttribute]
    public bool PrivilegesRequired { get; set; }

    public string GetPackageCacheName()
    {
        // Matches the internal implementation of TAP so we can use the pre-cached packages
        return Name + (Version != null ? "." + Version : "") +
               (Architecture != "AnyCPU" ? "." + Architecture : "") +
               (!string.IsNullOrEmpty(OS) && OS != "Windows" ? "." + OS : "") +
               ".TapPackage";
    }
}
