/*
 * Maps a package XML document in its own namespace to a Version attribute and an Extensions array
 * of Installer manifests. FromXml returns null when the file does not exist. Otherwise it
 * deserializes through a stream that is disposed on return.
 */
using Keysight.SmartInstaller.Models.Manifest;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Keysight.SmartInstaller.Models;

[XmlRoot("Package", Namespace = "http://opentap.io/schemas/package")]
public class Package
{
    [XmlAttribute]
    public string? Version { get; set; }
    [XmlArrayItem("Installer")]
    public List<Installer> Extensions { get; set; }

    public Package()
    {
        Extensions = new List<Installer>();
    }

    public static Package? FromXml(string path)
    {
        if (File.Exists(path))
        {
            var serializer = new XmlSerializer(typeof(Package));
            using var fileStream = File.OpenRead(path);
            return serializer.Deserialize(fileStream) as Package;
        }
        return null;
    }
}
