/*
 * Opens an embedded resource stream by prefixing the name with the assembly's Assets namespace.
 */
using System.IO;
using System.Reflection;

namespace Keysight.SmartInstaller.Helpers;

public static class AssetsHelper
{
    public static Stream GetStream(string name)
    {
        return Assembly.GetExecutingAssembly()
            .GetManifestResourceStream($"Keysight.SmartInstaller.Assets.{name}");
    }
}
