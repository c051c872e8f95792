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
        var song = Song("info", "song", tag => { tag.Title = "Old title"; tag.Performers = ["Band"]; });

        var shown = EditAndSave([song], window =>
        {
            var title = window.FindControl<TextBox>("TitleBox")!;
            var shown = (title.Text, window.FindControl<TextBox>("ArtistBox")!.Text);
            title.Text = "New title";
            return shown;
        });

        Assert.Equal(("Old title", "Band"), shown);
        Assert.Equal("New title", TrackTags.Read(song).Values[TagField.Title]);
    }

    /// <summary>Several songs at once: the title that differs shows empty and stays as each file has it, while the edited artist goes into all.</summary>
    [Fact]
    public void SeveralSongsKeepTheirTitlesWhenTheArtistIsEdited()
    {
        var songs = new[] { "one", "two" }.Select(name => Song("infos", name, tag => tag.Title = name)).ToList();

        var title = EditAndSave(songs, window =>
        {
            window.FindControl<TextBox>("ArtistBox")!.Text = "Both";
            return window.FindControl<TextBox>("TitleBox")!.Text;
        });

        Assert.True(string.IsNullOrEmpty(title));
        Assert.Equal([("one", "Both"), ("two", "Both")],
            songs.Select(TrackTags.Read).Select(tags => (tags.Values[TagField.Title], tags.Values[TagField.Artist])));
    }

    /// <summary>Removing the song's picture and saving takes the artwork out of the file.</summary>
    [Fact]
    public void RemovedPictureIsTakenOutOfTheFile()
    {
        var song = Song("infoart", "song", tag =>
        {
            tag.Title = "Pictured";
            tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(TestFiles.Bmp(8, 8, (x, y) => 0x112233))) { Type = TagLib.PictureType.FrontCover }];
        });

        var listed = EditAndSave([song], window =>
        {
            var listed = window.FindControl<ListBox>("PictureList")!.ItemCount;
            window.FindControl<Button>("RemoveImageButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return listed;
        });

        Assert.Equal(1, listed);
        Assert.Empty(TrackTags.Read(song).Pictures);
    }

    /// <summary>A made song in a new folder, tagged by <paramref name="tag"/>.</summary>
    private static string Song(string folder, string name, Action<TagLib.Tag> tag) =>
        TestFiles.Tagged(Path.Combine(TestFiles.Folder(folder), name + ".wav"), tag);

    /// <summary>Opens the window on the songs, lets <paramref name="edit"/> work once they are read, then saves.</summary>
    private static T EditAndSave<T>(IReadOnlyList<string> songs, Func<TrackInfoWindow, T> edit) =>
        HeadlessApp.Session.Dispatch(async () =>
        {
            var owner = new Window();
            owner.Show();
            var saved = new TaskCompletionSource();
            TrackInfoWindow.TagsSaved += (_, _) => saved.TrySetResult();
            TrackInfoWindow.Open(owner, new AudioPlayer(), new AppSettings(), songs);
            var window = owner.OwnedWindows.OfType<TrackInfoWindow>().Single();
            var save = window.FindControl<Button>("SaveButton")!;
            await Waiting.Until(() => save.IsEnabled, 200, 20);
            var result = edit(window);
            save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));
            owner.Close();
            return result;
        }, CancellationToken.None).GetAwaiter().GetResult();
}
