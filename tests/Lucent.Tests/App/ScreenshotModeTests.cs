using System.Diagnostics;
using Xunit;

namespace Lucent.Tests.App;

public class ScreenshotModeTests
{
    /// <summary>The app's --screenshots mode draws the windows named, headless, and writes each as a PNG in the folder.</summary>
    [Fact]
    public void ScreenshotModeWritesPngs()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Lucent.sln"))) root = Path.GetDirectoryName(root)!;
        string app = Directory.GetFiles(Path.Combine(root, "001_LucentMac", "bin"), "Lucent.Mac.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        string folder = Directory.CreateTempSubdirectory("lucent-shots").FullName;

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { app, "--screenshots", folder, "Player", "Player-ClassicSkin", "Player-Pandora" }) start.ArgumentList.Add(arg);
        using var run = Process.Start(start)!;
        string said = run.StandardOutput.ReadToEndAsync().Result + run.StandardError.ReadToEnd();
        Assert.True(run.WaitForExit(TimeSpan.FromMinutes(2)), "the screenshot run didn't finish");

        Assert.True(run.ExitCode == 0, said);
        foreach (var name in new[] { "Player.png", "Player-ClassicSkin.png", "Player-Pandora.png" })
            Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(Path.Combine(folder, name)).Take(4));
        // A player drawn after the classic one wears Lucent's own look again: as wide and high as the first.
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "Player.png"))[16..24], File.ReadAllBytes(Path.Combine(folder, "Player-Pandora.png"))[16..24]);
    }
}
