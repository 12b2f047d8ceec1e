/*
 * Describes a selectable installation option read from XML attributes. Default and Enabled hold
 * expressions that Evaluate turns into booleans: either a literal true or false, or a key of a
 * small context table. IsDefault is a stored value refreshed by Reevaluate, while IsEnabled is
 * evaluated on every read.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models.Manifest;

public class Option
{
    [XmlAttribute]
    public string Name { get; set; }

    [XmlAttribute]
    public string Default { get; set; }

    [XmlAttribute]
    public string Enabled { get; set; }

    [XmlAttribute]
    public bool Visible { get; set; }

    [XmlAttribute]
    public string Text { get; set; }

    [XmlAttribute]
    public string Description { get; set; }

    [XmlAttribute]
    public string Group { get; set; }

    [XmlAttribute]
    public string Tooltip { get; set; }

    public bool IsDefault
    {
        get => isDefault;
        set => isDefault = value;
    }

    public bool IsEnabled
    {
        // Throws InvalidOperationException on each read if Enabled is not a known expression.
        get => Evaluate(Enabled);
    }

    public void Reevaluate()
    {
        IsDefault = Evaluate(Default);
    }

    bool isDefault;

    /// <summary>
    /// The single key reports whether the OS architecture is not x86; a null entry would evaluate
    /// false.
    /// </summary>
    private Dictionary<string, bool?> context = new()
    {
        {"IsNotX86", !RuntimeInformation.OSArchitecture.Equals(System.Runtime.InteropServices.Architecture.X86)}
    };

    /// <summary>
    /// An option taking care of installation details. E.g. features or installation bitness.
    /// </summary>
    public Option()
    {
        Visible = true;
        Default = "true";
        Enabled = "true";
        // Evaluated here with the literal default; FromXML calls Reevaluate once the attributes
        // are loaded.
        IsDefault = Evaluate(Default);
        Group = "Additional Installations";
    }

    bool Evaluate(string expression)
    {
        // bool.TryParse ignores case and surrounding whitespace, so "True" also parses.
        if (bool.TryParse(expression, out bool result))
            return result;
        else if (context is not null)
        {
            if (context.TryGetValue(expression, out var value))
            {
                return value == true;
            }
        }
        throw new System.InvalidOperationException($"Unknown expression: '{expression}'");
    }
}
