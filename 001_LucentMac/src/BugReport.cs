using System.Diagnostics;
using System.Linq;

namespace Lucent.Mac;

/// <summary>
/// Prefills a GitHub issue with the version/system/GPU/log diagnostics,
/// using the bug_report.yml issue template's query parameters (version,
/// windows, gpu, log) and skipping empty values.
/// </summary>
public static class BugReport
{
    private const string NewIssueUrl = "https://github.com/sample-dev/sample-app/issues/new";
    private const int MaxLogChars = 2000;

    /// <summary>
    /// The new-issue URL carrying every non-empty diagnostic as a query
    /// parameter, so the issue form opens prefilled.
    /// </summary>
    public static string Url {
        // Rebuilt on every read, so the diagnostics and the log tail are current each time.
        get {
            (string Key, string Value)[] parameters = {
                ("template",  "bug_report.yml"),
                ("version",   AppInfo.Version),
                ("windows",   AppInfo.SystemVersion),
                ("gpu",       AppInfo.GraphicsCards),
                ("log",       ErrorLog.ReadTail(MaxLogChars))
            };
            // Empty values are dropped. EscapeDataString keeps '&', '=' and newlines in the log
            // from breaking the query.
            string query = string.Join("&", parameters
                .Where(entry => entry.Value.Length > 0)
                .Select(entry => entry.Key + "=" + Uri.EscapeDataString(entry.Value)));
            return NewIssueUrl + "?" + query;
        }
    }

    public static void Open() {
        try {
            // UseShellExecute hands the URL to the default browser instead of trying to run it as
            // a program.
            Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true });
        } catch (Exception) {
            // Opening the browser is fire-and-forget.
        }
    }
}
