/*
 * Privacy section of the manifest: purpose strings, an optional metrics text and a community
 * license flag.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class PrivacyNotice
{
    [XmlElement("Purposes", IsNullable = false)]
    public List<string>? Purposes { get; set; }
    
    public string? ApplicationMetrics { get; set; }
    
    public bool ShowCommunityLicense { get; set; }
}
