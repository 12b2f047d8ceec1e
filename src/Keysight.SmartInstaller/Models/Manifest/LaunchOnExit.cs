/*
 * Attributes naming an executable, its display text and a Checked flag that defaults to true.
 */
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class LaunchOnExit
{
    [XmlAttribute]
    public string Executable { get; set; }

    [XmlAttribute]
    public string DisplayText { get; set; }

    [XmlAttribute]
    public bool Checked { get; set; } = true;
}
