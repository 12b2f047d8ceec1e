/*
 * Collects repeated Action children of a PrepareUpdate element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class PrepareUpdate
{
    [XmlElement("Action")]
    public List<ActionElement> Actions { get; set; }
}
