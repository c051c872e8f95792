using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Lucent.Diagnostics;

/// <summary>
/// Sends crash reports to a Sentry project, only while the person has the
/// option for it switched on. Builds without a DSN contact nothing.
///
/// Reports wait as files in the app data folder until they are sent. The
/// recent error strings that travel with a report are passed through
/// <see cref="CrashReportScrubber"/> first.
///
/// The DSN comes from the <c>LUCENT_CRASH_DSN</c> environment variable or,
/// failing that, the <c>CrashReportDsn</c> assembly metadata.
/// </summary>
public static class CrashReporter
{
    /// <summary>
    /// Reports older than this are deleted unsent when the pending folder is walked.
    /// </summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);
    private static readonly TimeSpan SendDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Two crash times closer than this are treated as the same crash, whichever source recorded
    /// it.
    /// </summary>
    private static readonly TimeSpan SameCrash = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Save trims the folder so at most this many reports exist after a new one is written.
    /// </summary>
    private const int MaxKept = 10;
    private const int MaxSentPerStart = 5;
    /// <summary>
    /// Passed to the host as the size of the recent-error window; the scrubbed result is still cut
    /// to the scrubber's own limit.
    /// </summary>
    private const int MaxRecentErrors = 3000;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static CrashReportHost? _host;
    private static bool _enabled;

    /// <summary>The address reports are sent to, or null when none is configured.</summary>
    public static Uri? Dsn { get; } = ReadDsn();

    private static string Folder => Path.Combine(Settings.AppDataFolder.Path, "Crash reports");
    private static string CheckedFile => Path.Combine(Folder, "checked");

    /// <summary>
    /// True only when the person has turned the option on. Turning it off also
    /// deletes anything waiting to be sent, so no old report can go out later.
    /// </summary>
    public static bool Enabled { get => _enabled; set { _enabled = value; if (!value) DeletePending(); } }

    /// <summary>
    /// Hooks crash reporting up and, when enabled, sends anything left over from a
    /// previous run. Safe to call more than once; does nothing without a DSN.
    /// </summary>
    public static void Start(CrashReportHost host)
    {
        // A second call returns here, so the unhandled-exception handler is only ever attached
        // once.
        if (Dsn is null || _host is not null)
            return;

        _host = host;
        // The saved setting is read directly into the field so starting up never triggers the
        // deletion the Enabled setter performs.
        _enabled = Settings.AppSettings.Load().SendCrashReports;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception error)
                Record(error);
        };

        // Fire and forget: startup is not held up by disk or network work, and the delay lets the
        // app finish starting first.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(SendDelay).ConfigureAwait(false);
                // Runs before sending so a crash found here can go out in the same pass.
                CollectSystemCrashes();
                await SendPendingAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Never let reporting crash the app.
            }
        });
    }

    /// <summary>
    /// Saves a report for an exception while reporting is on. Always safe to
    /// call; never throws.
    /// </summary>
    public static void Record(Exception exception)
    {
        // Returns silently before Start has run or while the option is off, so nothing touches
        // disk.
        if (!_enabled || _host is null)
            return;

        try
        {
            var report = CrashReport.FromException(exception);
            report.Version = _host.Version;
            report.RecentErrors = CrashReportScrubber.Scrub(_host.RecentErrors(MaxRecentErrors));
            Save(report);
        }
        catch (Exception)
        {
            // Reporting must never make the problem worse.
        }
    }

    private static void Save(CrashReport report)
    {
        Directory.CreateDirectory(Folder);

        // Keep the folder small so it can never fill the drive.
        var pending = Pending().ToList();
        // Deletes the oldest files until MaxKept minus one remain, leaving room for the new one;
        // with 12 pending, 3 are removed and 10 exist afterwards.
        foreach (var file in pending.OrderBy(f => f.LastWriteTimeUtc).Take(Math.Max(0, pending.Count - MaxKept + 1)))
            file.Delete();

        // The report Id doubles as the file name, so saving a report with an existing Id
        // overwrites that file.
        File.WriteAllText(Path.Combine(Folder, report.Id + ".json"), JsonSerializer.Serialize(report, JsonOptions), Encoding.UTF8);
    }

    /// <summary>
    /// Ask the host for anything the system recorded as crashed since the last
    /// look, so a crash the in-process handler missed still produces a report.
    /// </summary>
    private static void CollectSystemCrashes()
    {
        var now = DateTime.UtcNow;
        var lastChecked = ReadChecked();
        // Written before the checks below so the window moves forward even while reporting is off;
        // crashes from an opted-out period are never picked up later.
        WriteChecked(now);

        // No previous timestamp means a first run, so old system crashes are not reported.
        if (lastChecked is null || !_enabled || _host is null)
            return;

        var known = Pending().Select(file => Load(file)).OfType<CrashReport>().Select(report => report.Time).ToList();

        foreach (var crash in _host.FindSystemCrashes(lastChecked.Value))
        {
            // The in-process handler may already have saved the same crash.
            // Don't report it twice.
            if (known.Any(time => (time - crash.Time).Duration() < SameCrash))
                continue;

            crash.Version = string.IsNullOrEmpty(crash.Version) ? _host.Version : crash.Version;
            crash.RecentErrors = CrashReportScrubber.Scrub(_host.RecentErrors(MaxRecentErrors));
            Save(crash);
            // Also guards against duplicates within the list the host returns.
            known.Add(crash.Time);
        }
    }

    private static async Task SendPendingAsync()
    {
        if (!_enabled || _host is null || Dsn is null)
            return;

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        var sent = 0;
        foreach (var file in Pending().OrderBy(f => f.LastWriteTimeUtc))
        {
            var report = Load(file);
            // Unreadable or expired files are deleted without counting towards the upload limit.
            if (report is null || DateTime.UtcNow - report.Time > MaxAge)
            {
                file.Delete();
                continue;
            }

            // The counter is increased before the check, so exactly MaxSentPerStart uploads happen
            // and the next valid file stops the loop unsent.
            if (sent++ >= MaxSentPerStart || !_enabled)
                break; // Limit uploads per start, and stop once the option is turned off.

            var outcome = await SendAsync(http, report).ConfigureAwait(false);
            if (outcome == SendOutcome.TryLater)
                break; // Network problem. Keep the file for next time.

            // Sent or refused: the report has had its chance.
            file.Delete();
        }
    }

    private enum SendOutcome { Sent, Refused, TryLater }

    private static async Task<SendOutcome> SendAsync(HttpClient http, CrashReport report)
    {
        var dsn = Dsn!;
        // Only the part before any colon is used as the public key.
        var key = dsn.UserInfo.Split(':')[0];
        var path = dsn.AbsolutePath.TrimEnd('/');
        var slash = path.LastIndexOf('/');
        var projectId = path[(slash + 1)..];
        // Everything before the last path segment is kept as a prefix; for "/sentry/42" the
        // endpoint becomes "/sentry/api/42/envelope/".
        var proxyPath = path[..Math.Max(0, slash)];
        var endpoint = new Uri($"{dsn.Scheme}://{dsn.Authority}{proxyPath}/api/{projectId}/envelope/");

        var payload = report.ToSentryEvent(_host!).ToJsonString();

        // Sentry's envelope format: a header line, then the item.
        var envelope =
            new JsonObject { ["event_id"] = report.Id, ["sent_at"] = DateTime.UtcNow.ToString("o") }.ToJsonString() + "\n" +
            new JsonObject { ["type"] = "event", ["length"] = Encoding.UTF8.GetByteCount(payload) }.ToJsonString() + "\n" +
            payload + "\n";

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Content = new StringContent(envelope, Encoding.UTF8, "application/x-sentry-envelope");
        request.Headers.TryAddWithoutValidation("X-Sentry-Auth",
            $"Sentry sentry_version=7, sentry_client=lucent/{_host!.Version}, sentry_key={key}");

        try
        {
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            return response.IsSuccessStatusCode
                ? SendOutcome.Sent
                : status == 429 || status >= 500 ? SendOutcome.TryLater : SendOutcome.Refused;
        }
        catch (Exception)
        {
            return SendOutcome.TryLater;
        }
    }

    // --- reports on disk ---------------------------------------------------

    private static IEnumerable<FileInfo> Pending()
    {
        var directory = new DirectoryInfo(Folder);
        return directory.Exists ? directory.GetFiles("*.json") : Enumerable.Empty<FileInfo>();
    }

    private static CrashReport? Load(FileInfo file)
    {
        try
        {
            // A file that cannot be read or parsed gives null, and the caller then deletes it.
            return JsonSerializer.Deserialize<CrashReport>(File.ReadAllText(file.FullName, Encoding.UTF8));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void DeletePending()
    {
        try
        {
            foreach (var file in Pending())
                file.Delete();
        }
        catch (Exception)
        {
            // Nothing to tidy up.
        }
    }

    private static DateTime? ReadChecked()
    {
        try
        {
            // Round-trip parsing keeps the UTC kind written by WriteChecked; any unparsable
            // content is treated as a first run.
            return File.Exists(CheckedFile)
                && DateTime.TryParse(File.ReadAllText(CheckedFile), null, System.Globalization.DateTimeStyles.RoundtripKind, out var time)
                ? time.ToUniversalTime()
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void WriteChecked(DateTime time)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(CheckedFile, time.ToString("o"));
        }
        catch (Exception)
        {
            // Worst case the next start looks a little further back than necessary.
        }
    }

    /// <summary>
    /// Only a well-formed DSN with a key and a project path counts. Anything else contacts nothing.
    /// </summary>
    private static Uri? ReadDsn()
    {
        var fromEnvironment = Environment.GetEnvironmentVariable("LUCENT_CRASH_DSN");
        var fromMetadata = typeof(CrashReporter).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                        .FirstOrDefault(attribute => attribute.Key == "CrashReportDsn")?.Value;
        var value = !string.IsNullOrWhiteSpace(fromEnvironment) ? fromEnvironment : fromMetadata;

        // Requires a user-info key and a path longer than "/" so SendAsync always has a key and a
        // project id to split out.
        return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var dsn)
               && dsn.UserInfo.Length > 0
               && dsn.AbsolutePath.Length > 1
            ? dsn
            : null;
    }
}
