/*
 * Maps one Install element: an Option attribute plus repeated PackageSpecifier, File and Action
 * children, each collected into its own list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class Install
{
    public Install()
    {
        PackageSpecifiers = new();
    }

    [XmlAttribute]
    public string Option { get; set; }

    [XmlElement("PackageSpecifier")]
    public List<PackageSpecifier> PackageSpecifiers { get; set; }

    [XmlElement("File")]
    public List<FileElement>? Files { get; set; }

    [XmlElement("Action")]
    public List<ActionElement> Actions { get; set; }
}
