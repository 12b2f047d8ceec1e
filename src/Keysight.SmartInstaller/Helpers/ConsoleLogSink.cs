using System;
using System.Text.RegularExpressions;
using Avalonia.Logging;

namespace Keysight.SmartInstaller.Helpers;

/// <summary>
/// The installer's log: each line to the console, debug lines only with --verbose.
/// </summary>
public class ConsoleLogSink(bool verbose) : ILogSink
{
    /// <summary>
    /// Verbose and Debug events pass only with verbose set; Information and higher always pass.
    /// </summary>
    public bool IsEnabled(LogEventLevel level, string area) => verbose || level > LogEventLevel.Debug;

    public void Log(LogEventLevel level, string area, object source, string messageTemplate)
    {
        if (!IsEnabled(level, area))
            return;
        // Only Warning and higher get the level as a prefix, e.g. "Error: message".
        Console.WriteLine(level >= LogEventLevel.Warning ? $"{level}: {messageTemplate}" : messageTemplate);
    }

    /// <summary> Fills the template's placeholders, such as {Property}, with the values in their order. </summary>
    public void Log(LogEventLevel level, string area, object source, string messageTemplate, params object[] propertyValues)
    {
        // Placeholders are filled by position, not name, and extras stay as written: "{A} {B}"
        // with one value 5 gives "5 {B}".
        var next = 0;
        Log(level, area, source, Regex.Replace(messageTemplate, @"\{\w+\}",
            placeholder => next < propertyValues.Length ? $"{propertyValues[next++]}" : placeholder.Value));
    }
}
