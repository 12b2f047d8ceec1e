/*
 * Pairs a file extension with argument text, both read as XML attributes.
 */
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class FileAssociation
{
    [XmlAttribute]
    public string Extension { get; set; }

    [XmlAttribute]
    public string Args { get; set; }
}
