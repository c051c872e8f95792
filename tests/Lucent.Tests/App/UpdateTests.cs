/*
 * Builds a one-package release feed in a temporary folder, makes Velopack treat the running
 * process as an installed Lucent 1.0.0, and points AppUpdater at the feed process through
 * LUCENT_UPDATE_FEED. A single check must then download 1.1.0 into the packages folder, raise
 * UpdateReady, set ReadyVersion and read the notes.
 */
using System.IO.Compression;
using Lucent.Mac.Updates;
using Velopack;
using Velopack.Locators;
using Xunit;

namespace Lucent.Tests.App;

public class UpdateTests
{
    /// <summary>
    /// An installed Lucent 1.0.0 checks the local update feed stand-in, which offers 1.1.0: the
    /// updater downloads it, says it is ready, and reads its release notes.
    /// </summary>
    [Fact]
    public async Task UpdaterDownloadsANewerReleaseFromTheFeed()
    {
        string root = Directory.CreateTempSubdirectory("lucent-updates").FullName;
        string feedFolder = Directory.CreateDirectory(Path.Combine(root, "feed")).FullName;
        string packages = Directory.CreateDirectory(Path.Combine(root, "packages")).FullName;
        // The package is a zip holding only a nuspec with an id and a version, which is all the
        // check needs to see 1.1.0 as newer.
        using (var zip = ZipFile.Open(Path.Combine(feedFolder, "Lucent-1.1.0-full.nupkg"), ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(zip.CreateEntry("Lucent.nuspec").Open());
            writer.Write("<package><metadata><id>Lucent</id><version>1.1.0</version></metadata></package>");
        }
        File.WriteAllText(Path.Combine(feedFolder, "Lucent-1.1.0-full.md"), "Changes\n- Faster scans\n- Fixed the seek bar\n");

        // Runs with this locator before AppUpdater is made, so the updater sees version 1.0.0 and
        // downloads into the packages folder.
        VelopackApp.Build().SetArgs([]).SetLocator(new TestVelopackLocator("Lucent", "1.0.0", packages, null)).Run();
        using var feed = StandIn.Start("update-feed/feed.py", out string address, feedFolder);
        Environment.SetEnvironmentVariable("LUCENT_UPDATE_FEED", address);
        try
        {
            var updater = new AppUpdater();
            string? announced = null;
            updater.UpdateReady += version => announced = version;

            var result = await updater.CheckNowAsync();

            Assert.Equal(UpdateCheckOutcome.Ready, result.Outcome);
            Assert.Equal("1.1.0", result.Version);
            Assert.Equal("1.1.0", announced);
            Assert.Equal("1.1.0", updater.ReadyVersion);
            Assert.True(File.Exists(Path.Combine(packages, "Lucent-1.1.0-full.nupkg")));
            Assert.Equal(["Faster scans", "Fixed the seek bar"], await updater.WhatsNewAsync());
        }
        finally
        {
            // Cleared, and the feed killed, even when an assert fails, so later tests see no feed.
            Environment.SetEnvironmentVariable("LUCENT_UPDATE_FEED", null);
            feed.Kill();
        }
    }
}
