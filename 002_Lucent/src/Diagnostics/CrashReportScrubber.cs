using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lucent.Diagnostics;

/// <summary>
/// Strips personal detail from text before a crash report leaves the computer.
///
/// Replaced are: the home folder, web addresses (all but scheme and host),
/// email addresses, the folders of source file locations, other file paths
/// (all but the extension), the account name and the computer name.
/// </summary>
public static class CrashReportScrubber
{
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static readonly Regex Url = new(@"\b[a-zA-Z][a-zA-Z0-9+.\-]*://(?<host>[^/\s'""<>?#]*)[^\s'""<>]*", RegexOptions.Compiled);
    private static readonly Regex Email = new(@"[\w.+\-]+@[\w\-]+(?:\.[\w\-]+)+", RegexOptions.Compiled);
    private static readonly Regex SourceFile = new(@"\bin (?<path>[^\r\n]*?[\\/](?<file>[^\\/\r\n]+)):line (?<line>\d+)", RegexOptions.Compiled);
    private static readonly Regex QuotedPath = new(@"(?<q>['""`])(?<path>" + PathStart + @"[^'""`\r\n]*)\k<q>", RegexOptions.Compiled);
    private static readonly Regex BarePath = new(@"(?<![\w.:/\\~\-])" + PathStart + @"[^\r\n,;()\[\]<>""'`]*", RegexOptions.Compiled);
    private static readonly Regex Extension = new(@"\.(?<ext>[A-Za-z0-9]{1,5})$", RegexOptions.Compiled);
    private static readonly Regex FileEnd = new(@"\.[A-Za-z0-9]{1,5}(?=[\s.:]|$)", RegexOptions.Compiled);

    private const int MaxLength = 4000;
    private const string PathStart = @"(?:[A-Za-z]:[\\/]|\\\\[^\\\s]+\\|~(?=[\\/])|/(?:Users|home|Volumes|private|var|tmp|mnt|media|run|opt|Library|Applications|System|usr|etc|root)(?=[/\s'""]|$))";

    /// <summary>
    /// Returns the text with personal detail replaced, and trimmed to a size that
    /// is safe to send. An empty or missing string comes back empty.
    /// </summary>
    public static string Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // Skipped for an empty or one-character profile path so the replacement never rewrites
        // arbitrary single characters.
        if (Home.Length > 1)
            text = text.Replace(Home, "~", OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

        // Runs before the email and path rules so credentials or paths inside a URL are removed
        // together with it.
        text = Url.Replace(text, match =>
        {
            var host = match.Groups["host"].Value;
            return host.Length > 0 ? match.Value[..match.Value.IndexOf("://", StringComparison.Ordinal)] + "://" + host + "/…" : "<link>";
        });
        text = Email.Replace(text, "<email>");
        // Keeps only the file name and line of stack-trace locations; this must run before
        // BarePath, which would otherwise replace the whole path.
        text = SourceFile.Replace(text, match => "in " + match.Groups["file"].Value + ":line " + match.Groups["line"].Value);
        text = QuotedPath.Replace(text, match => match.Groups["q"].Value + Describe(match.Groups["path"].Value) + match.Groups["q"].Value);
        text = BarePath.Replace(text, match =>
        {
            var separator = match.Value.LastIndexOfAny(new[] { '/', '\\' });
            var lastFileEnd = FileEnd.Matches(match.Value, separator + 1).LastOrDefault();
            // Cuts the match after the last extension-like ending in the final segment, so text
            // after the path, such as ": access denied", is kept.
            var path = lastFileEnd is not null ? match.Value[..(lastFileEnd.Index + lastFileEnd.Length)] : match.Value.TrimEnd('.', ' ', ':');
            return Describe(path) + match.Value[path.Length..];
        });
        // Runs last so names that are part of paths or addresses have already been removed with
        // them.
        text = ReplaceWord(text, Environment.UserName, "<user>");
        text = ReplaceWord(text, Environment.MachineName, "<computer>");

        // The cut-off text gets "…" added, so the result can be one character over MaxLength.
        return text.Length <= MaxLength ? text : text[..MaxLength] + "…";
    }

    private static string Describe(string path)
    {
        var match = Extension.Match(path);
        return match.Success ? "<path>." + match.Groups["ext"].Value.ToLowerInvariant() : "<path>";
    }

    /// <summary>
    /// Names shorter than three characters are left alone so common short words are not replaced;
    /// matching is case-insensitive and whole-word only.
    /// </summary>
    private static string ReplaceWord(string text, string word, string replacement)
        => !string.IsNullOrWhiteSpace(word) && word.Length >= 3
            ? Regex.Replace(text, @"(?<![\w])" + Regex.Escape(word) + @"(?![\w])", replacement, RegexOptions.IgnoreCase)
            : text;
}
