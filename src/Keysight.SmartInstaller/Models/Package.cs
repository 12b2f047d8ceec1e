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
        string fileToRead = path;
        if (File.Exists(fileToRead))
        {
            var serializer = new XmlSerializer(typeof(Package));
            using var fileStream = File.OpenRead(fileToRead);
            var result = (serializer.Deserialize(fileStream) as Package);
            if (result is not null)
            {
                return result;
            }
        }
        return null;
    }
}
