using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

/// <summary>
/// Read from an Action element; omitted attributes keep the defaults below, so Arguments is empty
/// rather than null.
/// </summary>
public class ActionElement
{
    [XmlAttribute]
    public string Executable { get; set; }

    [XmlAttribute]
    public string Arguments { get; set; } = "";

    [XmlAttribute]
    public bool ExecuteOnUpdate { get; set; } = true;

    [XmlAttribute]
    public bool HideOutput { get; set; } = false;

    [XmlAttribute]
    public string OverrideLogMessage { get; set; } = null;

    /// <summary>
    /// If the installation should not fail if this action returns with a non-zero exit code.
    /// Default is false.
    /// </summary>
    [XmlAttribute]
    public bool AllowFailure { get; set; } = false;
}
