using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Zenrevio.Infrastructure.Windows.Diagnostics;

public sealed partial class SensitiveDataSanitizer
{
    private readonly string userProfilePath;
    /// <summary>
    /// Trailing separators are trimmed so the match stops at the profile folder:
    /// "C:\Users\x\app.log" becomes "%USERPROFILE%\app.log".
    /// </summary>
    public SensitiveDataSanitizer(string userProfilePath) => this.userProfilePath = userProfilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    public string Sanitize(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // An empty pattern would match between every character, so an empty profile path skips
        // this step.
        var result = string.IsNullOrEmpty(userProfilePath) ? text : Regex.Replace(text, Regex.Escape(userProfilePath), "%USERPROFILE%", RegexOptions.IgnoreCase);
        // Group 1 keeps the key and separator: "password=abc" becomes "password=[REDACTED]".
        // Because this runs first and consumes an optional Bearer or Basic prefix, "Authorization:
        // Bearer x" is redacted once.
        result = SecretPattern().Replace(result, match => $"{match.Groups[1].Value}[REDACTED]");
        result = BearerPattern().Replace(result, match => $"{match.Groups[1].Value} [REDACTED]");
        // IPEndPoint.TryParse also accepts a bare number such as "12345" as an IPv4 address;
        // requiring three dots or IPv6 keeps such numbers unchanged.
        result = NetworkAddressPattern().Replace(result, match => IPEndPoint.TryParse(match.Value, out var endPoint)
            && (endPoint.AddressFamily == AddressFamily.InterNetworkV6 || match.Value.Count(character => character == '.') == 3)
            ? "[REDACTED-IP]"
            : match.Value);
        return result;
    }

    /// <summary>
    /// The key must match whole and ignores case: "Password" hides the entire value, while
    /// "passwordHint" only goes through Sanitize.
    /// </summary>
    public string SanitizeProperty(string key, string value)
        => SensitiveKeyPattern().IsMatch(key) ? "[REDACTED]" : Sanitize(value);

    [GeneratedRegex("(?i)([\"']?(?:password|passwd|token|api[_-]?key|secret|authorization)[\"']?\\s*[:=]\\s*[\"']?)(?:(?:Bearer|Basic)\\s+)?[^\"'\\s,;}]+")]
    private static partial Regex SecretPattern();

    [GeneratedRegex("(?i)\\b(Bearer|Basic)\\s+[^\"'\\s,;}]+")]
    private static partial Regex BearerPattern();

    [GeneratedRegex("(?<![0-9A-Fa-f:.])[0-9A-Fa-f:.]{2,}[0-9A-Fa-f:](?![0-9A-Fa-f:]|\\.[0-9A-Fa-f:])")]
    private static partial Regex NetworkAddressPattern();

    [GeneratedRegex("(?i)^(password|passwd|token|api[_-]?key|secret|authorization)$")]
    private static partial Regex SensitiveKeyPattern();
}
