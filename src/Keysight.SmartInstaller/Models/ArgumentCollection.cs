using System.Collections.Generic;

namespace Keysight.SmartInstaller.Models;

/// <summary>
/// The parsed command line: flags (--quiet) and options that take a value (--dest PATH), which may be given several times (--option NAME).
/// </summary>
public class ArgumentCollection
{
    private static readonly HashSet<string> ValueArguments = ["dest", "bitness", "installer-path", "option"];
    private readonly Dictionary<string, Argument> _arguments = new();

    public class Argument
    {
        public List<string> Values { get; } = [];
        public string Value => Values.Count > 0 ? Values[^1] : null;
    }

    public ArgumentCollection(IEnumerable<string> args)
    {
        using var enumerator = args.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var name = enumerator.Current.TrimStart('-');
            if (!_arguments.TryGetValue(name, out var argument))
                _arguments[name] = argument = new Argument();
            if (ValueArguments.Contains(name) && enumerator.MoveNext())
                argument.Values.Add(enumerator.Current);
        }
    }

    public bool Contains(string name) => _arguments.ContainsKey(name);

    public Argument GetOrDefault(string name) => _arguments.GetValueOrDefault(name);

    public Argument this[string name] => _arguments[name];
}
