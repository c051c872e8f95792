/*
 * Puts a WAV and a 400 × 400 cover.bmp in one folder and opens the artwork window for that track.
 * It waits for the image tooltip, whose text begins with the picture's size. Toggling again, here
 * with a null track, must close the window.
 */
using Avalonia.Controls;
using Lucent.Mac;
using Lucent.Mac.Audio;
using Lucent.Playlist;
using Lucent.Settings;
using Lucent.Tests.App;
using Lucent.Tests.Library;
using Xunit;

namespace Lucent.Tests.Windows;

public class ArtworkWindowTests
{
    /// <summary>The artwork window shows the playing song's cover large, and closes again on the second toggle.</summary>
    [Fact]
    public void SongsCoverIsShownLarge()
    {
        var folder = TestFiles.Folder("artwork");
        var song = TestFiles.Wav(Path.Combine(folder, "song.wav"));
        File.WriteAllBytes(Path.Combine(folder, "cover.bmp"), TestFiles.Bmp(400, 400, (x, y) => 0xCC3300));

        var (shown, tip, closed) = HeadlessApp.Session.Dispatch(async () =>
        {
            var owner = new Window();
            owner.Show();
            using var player = new AudioPlayer();
            ArtworkWindow.Toggle(owner, player, new AppSettings(), Track.FromFile(song));
            var image = ((Window)ArtworkWindow.Current!).FindControl<Image>("ArtImage")!;
            // Waits up to 200 × 20 ms, four seconds, for the tooltip, since the cover appears only
            // after loading.
            await Waiting.Until(() => ToolTip.GetTip(image) is not null, 200, 20);
            var shown = image.IsVisible && image.Source is not null;
            var tip = ToolTip.GetTip(image) as string;
            // The second toggle closes the window whatever track it is given.
            ArtworkWindow.Toggle(owner, player, new AppSettings(), null);
            owner.Close();
            return (shown, tip, !ArtworkWindow.IsOpen);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.True(shown);
        Assert.StartsWith("400 × 400", tip);
        Assert.True(closed);
    }
}
