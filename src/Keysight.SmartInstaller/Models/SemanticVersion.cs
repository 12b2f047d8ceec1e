/*
 * Parses version text with one regex into numeric major, minor and patch parts plus optional
 * pre-release and build-metadata strings, and prints it back in dotted form.
 */
using System.Text.RegularExpressions;

namespace Keysight.SmartInstaller.Models;

/// <summary>
/// A version such as 9.25.1 or 9.25.1-beta.3+abc.
/// </summary>
public class SemanticVersion
{
    private static readonly Regex Pattern = new(@"^(?<major>\d+)\.(?<minor>\d+)(\.(?<patch>\d+))?(-(?<pre>[0-9A-Za-z.-]+))?(\+(?<meta>[0-9A-Za-z.-]+))?$");

    public int Major { get; private init; }
    public int Minor { get; private init; }
    public int Patch { get; private init; }
    public string PreRelease { get; private init; }
    public string BuildMetadata { get; private init; }

    public static bool TryParse(string text, out SemanticVersion version)
    {
        // Null becomes an empty string, which fails the match, and surrounding whitespace is
        // trimmed. A missing patch reads as 0, so "9.25" parses to 9.25.0.
        var match = Pattern.Match(text?.Trim() ?? "");
        version = !match.Success ? null : new SemanticVersion
        {
            Major = int.Parse(match.Groups["major"].Value),
            Minor = int.Parse(match.Groups["minor"].Value),
            Patch = match.Groups["patch"].Success ? int.Parse(match.Groups["patch"].Value) : 0,
            PreRelease = match.Groups["pre"].Success ? match.Groups["pre"].Value : null,
            BuildMetadata = match.Groups["meta"].Success ? match.Groups["meta"].Value : null
        };
        return match.Success;
    }

    /// <summary>
    /// Patch is always written, so "9.25" prints as "9.25.0", while "9.25.1-beta.3+abc" prints back
    /// unchanged.
    /// </summary>
    public override string ToString() =>
        $"{Major}.{Minor}.{Patch}" + (PreRelease != null ? "-" + PreRelease : "") + (BuildMetadata != null ? "+" + BuildMetadata : "");
}
