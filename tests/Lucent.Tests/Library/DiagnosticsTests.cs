/*
 * Checks crash reporting: the scrubber removes home folder paths, build paths, mail addresses, URL
 * credentials and paths, and other folder names while keeping source file names, line numbers and
 * extensions. A recorded crash, with reports switched on in saved settings, reaches a Sentry
 * process on the DSN, and the test reads the event it prints and checks that it was scrubbed.
 */
using System.Text.Json.Nodes;
using Lucent.Diagnostics;
using Lucent.Settings;
using Xunit;

namespace Lucent.Tests.Library;

[Collection("App data")]
public class DiagnosticsTests
{
    [Fact]
    public void ACrashReportLosesPersonalDetail()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string text = $"Could not open '{home}/Music/Secret Album/track.flac'\n" +
            "   at Lucent.Library.TagWriter.Prepare() in /home/builder/src/Lucent/Library/TagWriter.cs:line 97\n" +
            "Mail me at someone@example.com, see https://user:pw@example.com/private/path?q=1\n" +
            "Also /mnt/disk/Private Folder/song.mp3 failed";

        string scrubbed = CrashReportScrubber.Scrub(text);

        Assert.DoesNotContain("Secret Album", scrubbed);
        Assert.DoesNotContain("builder", scrubbed);
        Assert.Contains("TagWriter.cs:line 97", scrubbed);
        Assert.DoesNotContain("someone@example.com", scrubbed);
        Assert.DoesNotContain("private/path", scrubbed);
        Assert.DoesNotContain("pw@", scrubbed);
        Assert.DoesNotContain("Private Folder", scrubbed);
        Assert.Contains(".mp3", scrubbed);
        Assert.Equal(string.Empty, CrashReportScrubber.Scrub(null));
    }

    /// <summary>A crash recorded while reports are on goes to the Sentry stand-in named by LUCENT_CRASH_DSN, scrubbed.</summary>
    [Fact]
    public void ACrashIsRecordedAndSent()
    {
        // The process's standard output gives the received event as one JSON line, which is read
        // below.
        using var sentry = StandIn.Start("crash-reports/sentry.py", out string dsn);
        try
        {
            // The DSN and the saved switch are both in place before CrashReporter.Start, which the
            // test needs for the crash to be sent there.
            Environment.SetEnvironmentVariable("LUCENT_CRASH_DSN", dsn);
            var settings = AppSettings.Load();
            settings.SendCrashReports = true;
            settings.Save();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // RecentErrors returns a path under the home folder, so the recent_errors check shows
            // scrubbing covers extra data as well as the exception.
            CrashReporter.Start(new CrashReportHost
            {
                Platform = "Linux", Version = "1.0", SystemVersion = () => "test", GraphicsCards = () => "none",
                RecentErrors = _ => $"Could not open {home}/Music/Secret Album/track.flac", FindSystemCrashes = _ => [],
            });
            try { throw new InvalidOperationException("Seek went past the end"); }
            catch (Exception crash) { CrashReporter.Record(crash); }

            var line = sentry.StandardOutput.ReadLineAsync();
            // Wait returns false after 30 seconds, so a missing event fails the test instead of
            // hanging it.
            Assert.True(line.Wait(TimeSpan.FromSeconds(30)));
            var sent = JsonNode.Parse(line.Result!)!;
            var exception = sent["exception"]!["values"]![0]!;
            Assert.Equal("System.InvalidOperationException", (string?)exception["type"]);
            Assert.Equal("Seek went past the end", (string?)exception["value"]);
            Assert.Equal("lucent@1.0", (string?)sent["release"]);
            Assert.DoesNotContain("Secret Album", (string?)sent["extra"]!["recent_errors"]);
        }
        finally
        {
            // Done in finally so the variable and the process are cleared even when an assertion
            // fails.
            Environment.SetEnvironmentVariable("LUCENT_CRASH_DSN", null);
            sentry.Kill();
        }
    }
}
