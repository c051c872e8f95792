using Lucent.Diagnostics;
using Xunit;

namespace Lucent.Tests.Library;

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
}
