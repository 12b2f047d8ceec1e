/*
 * Shortcut definition with executable, display name, identifier and icon attributes, plus repeated
 * FileAssociation children gathered into a list that starts empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class StartMenuShortcut
{
    [XmlAttribute]
    public string Executable { get; set; }

    [XmlAttribute]
    public string DisplayName { get; set; }

    [XmlElement("FileAssociation")]
    public List<FileAssociation> FileAssociations { get; set; } = [];

    [XmlAttribute]
    public string Identifier { get; set; }

    [XmlAttribute]
    public string Icon { get; set; }
}
