/*
 * Holds SourcePath and Path attributes of a File element within an Install block.
 */
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class FileElement
{
    [XmlAttribute]
    public string SourcePath { get; set; }

    [XmlAttribute]
    public string Path { get; set; }
}
