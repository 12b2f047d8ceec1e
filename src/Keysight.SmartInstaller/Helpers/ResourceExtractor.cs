using System.IO;
using System.Linq;
using System.Reflection;

namespace Keysight.SmartInstaller.Helpers;

/// <summary>
/// Unpacks the payload embedded in the installer (resources named Files/...) into a new temporary folder and makes that the current directory.
/// With nothing embedded the current directory stays, so its Files/ folder is used.
/// </summary>
public class ResourceExtractor
{
    private string _folder;

    public void Extract()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var names = assembly.GetManifestResourceNames().Where(n => n.StartsWith("Files/")).ToList();
        if (names.Count == 0)
            return;

        _folder = Directory.CreateTempSubdirectory("SmartInstaller").FullName;
        foreach (var name in names)
        {
            var path = Path.Combine(_folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var resource = assembly.GetManifestResourceStream(name)!;
            using var file = File.Create(path);
            resource.CopyTo(file);
        }
        Directory.SetCurrentDirectory(_folder);
    }

    public void Cleanup()
    {
        if (_folder == null || !Directory.Exists(_folder))
            return;
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(_folder, true);
    }
}
