/*
 * Holds one log entry's text, a header flag and a level that defaults to Information.
 */
using Avalonia.Logging;

namespace Keysight.SmartInstaller.Models;

public class LogMessage
{
    public string Message { get; set; }
    public bool IsHeader { get; set; }
    public LogEventLevel LogLevel { get; set; } = LogEventLevel.Information;

    public LogMessage(string message)
    {
        Message = message;
    }
}
