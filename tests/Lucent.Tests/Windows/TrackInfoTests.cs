using Avalonia.Controls;
using Avalonia.Interactivity;
using Lucent.Library;
using Lucent.Mac;
using Lucent.Mac.Audio;
using Lucent.Settings;
using Lucent.Tests.App;
using Lucent.Tests.Library;
using Xunit;

namespace Lucent.Tests.Windows;

public class TrackInfoTests
{
    /// <summary>The track info window shows a song's tags, and Save writes an edited one into the file.</summary>
    [Fact]
    public void EditedTitleIsSavedIntoTheFile()
    {
        var song = TestFiles.Wav(Path.Combine(TestFiles.Folder("info"), "song.wav"));
        using (var file = TagLib.File.Create(song)) { file.Tag.Title = "Old title"; file.Tag.Performers = ["Band"]; file.Save(); }

        var shown = HeadlessApp.Session.Dispatch(async () =>
        {
            var owner = new Window();
            owner.Show();
            var saved = new TaskCompletionSource();
            TrackInfoWindow.TagsSaved += (_, _) => saved.TrySetResult();
            TrackInfoWindow.Open(owner, new AudioPlayer(), new AppSettings(), [song]);
            var window = owner.OwnedWindows.OfType<TrackInfoWindow>().Single();
            var title = window.FindControl<TextBox>("TitleBox")!;
            for (int i = 0; i < 200 && string.IsNullOrEmpty(title.Text); i++) await Task.Delay(20);
            var shown = (title.Text, window.FindControl<TextBox>("ArtistBox")!.Text);
            title.Text = "New title";
            window.FindControl<Button>("SaveButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));
            owner.Close();
            return shown;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal(("Old title", "Band"), shown);
        Assert.Equal("New title", TrackTags.Read(song).Values[TagField.Title]);
    }

    /// <summary>Several songs at once: the title that differs shows empty and stays as each file has it, while the edited artist goes into all.</summary>
    [Fact]
    public void SeveralSongsKeepTheirTitlesWhenTheArtistIsEdited()
    {
        var folder = TestFiles.Folder("infos");
        var songs = new[] { "one", "two" }.Select(name =>
        {
            var path = TestFiles.Wav(Path.Combine(folder, name + ".wav"));
            using var file = TagLib.File.Create(path);
            file.Tag.Title = name;
            file.Save();
            return path;
        }).ToList();

        var title = HeadlessApp.Session.Dispatch(async () =>
        {
            var owner = new Window();
            owner.Show();
            var saved = new TaskCompletionSource();
            TrackInfoWindow.TagsSaved += (_, _) => saved.TrySetResult();
            TrackInfoWindow.Open(owner, new AudioPlayer(), new AppSettings(), songs);
            var window = owner.OwnedWindows.OfType<TrackInfoWindow>().Single();
            var save = window.FindControl<Button>("SaveButton")!;
            for (int i = 0; i < 200 && !save.IsEnabled; i++) await Task.Delay(20);
            var title = window.FindControl<TextBox>("TitleBox")!.Text;
            window.FindControl<TextBox>("ArtistBox")!.Text = "Both";
            save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));
            owner.Close();
            return title;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.True(string.IsNullOrEmpty(title));
        Assert.Equal([("one", "Both"), ("two", "Both")],
            songs.Select(TrackTags.Read).Select(tags => (tags.Values[TagField.Title], tags.Values[TagField.Artist])));
    }

    /// <summary>Removing the song's picture and saving takes the artwork out of the file.</summary>
    [Fact]
    public void RemovedPictureIsTakenOutOfTheFile()
    {
        var song = TestFiles.Wav(Path.Combine(TestFiles.Folder("infoart"), "song.wav"));
        using (var file = TagLib.File.Create(song))
        {
            file.Tag.Title = "Pictured";
            file.Tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(TestFiles.Bmp(8, 8, (x, y) => 0x112233))) { Type = TagLib.PictureType.FrontCover }];
            file.Save();
        }

        var listed = HeadlessApp.Session.Dispatch(async () =>
        {
            var owner = new Window();
            owner.Show();
            var saved = new TaskCompletionSource();
            TrackInfoWindow.TagsSaved += (_, _) => saved.TrySetResult();
            TrackInfoWindow.Open(owner, new AudioPlayer(), new AppSettings(), [song]);
            var window = owner.OwnedWindows.OfType<TrackInfoWindow>().Single();
            var save = window.FindControl<Button>("SaveButton")!;
            for (int i = 0; i < 200 && !save.IsEnabled; i++) await Task.Delay(20);
            var pictures = window.FindControl<ListBox>("PictureList")!;
            var listed = pictures.ItemCount;
            window.FindControl<Button>("RemoveImageButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));
            owner.Close();
            return listed;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal(1, listed);
        Assert.Empty(TrackTags.Read(song).Pictures);
    }
}
