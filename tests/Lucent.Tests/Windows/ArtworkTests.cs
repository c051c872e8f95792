using Lucent.Mac.Library;
using Lucent.Tests.App;
using Lucent.Tests.Library;
using Xunit;

namespace Lucent.Tests.Windows;

public class ArtworkTests
{
    /// <summary>A track with no picture of its own shows the cover beside it, drawn at the size asked.</summary>
    [Fact]
    public void TrackShowsTheCoverInItsFolderAtTheSizeAsked()
    {
        var folder = TestFiles.Folder("cover");
        var song = TestFiles.Wav(Path.Combine(folder, "song.wav"));
        File.WriteAllBytes(Path.Combine(folder, "Cover.bmp"), TestFiles.Bmp(300, 200, (x, y) => 0x336699));

        var (width, height, drawn, file) = HeadlessApp.Session.Dispatch(() =>
        {
            var cover = CoverArt.LoadForTrack(song, 150)!;
            return (cover.PixelWidth, cover.PixelHeight, cover.Image.PixelSize.Width, cover.FilePath);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal((300, 200, 150), (width, height, drawn));
        Assert.Equal(Path.Combine(folder, "Cover.bmp"), file);
    }

    /// <summary>A picture too big to embed is shrunk to JPEG, and says from what size.</summary>
    [Fact]
    public void BigPictureIsShrunkForEmbedding()
    {
        var image = CoverArt.PrepareForEmbedding(TestFiles.Bmp(2800, 700, (x, y) => (uint)x));

        Assert.True(image.WasShrunk);
        Assert.Equal("image/jpeg", image.MimeType);
        Assert.Equal((2800, 700), (image.OriginalWidth, image.OriginalHeight));
        Assert.Equal(CoverArt.MaxEmbedPixels, Lucent.Library.ImageFormats.WidthOf(image.Data));
    }
}
