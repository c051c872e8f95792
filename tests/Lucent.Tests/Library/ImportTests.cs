/*
 * Checks importing from another player. An iTunes library XML and M3U, PLS and XSPF playlist files
 * are read, and their tracks are matched to the local WAV files by exact path, by a path from
 * another home, by path case, or by title and artist. The results go to play counts, loved songs
 * and saved playlists. The last part checks that two lists sharing a name are saved apart, and
 * that applying the same read again gives the same saved names.
 */
using Lucent.Import;
using Lucent.Playlist;
using Xunit;

namespace Lucent.Tests.Library;

[Collection("App data")]
public class ImportTests
{
    [Fact]
    public async Task AnITunesLibraryAndPlaylistFilesAreMatchedToTheFilesHere()
    {
        // The library here: Music/Artist/Album/song.wav, tagged.
        string music = TestFiles.Folder("music");
        // Only the third file is tagged: the export gives that song no location, so it can only be
        // reached through the title and artist written here.
        string atlas = TestFiles.Wav(Path.Combine(music, "Bicep", "Isles", "01 Atlas.wav"));
        string saku = TestFiles.Wav(Path.Combine(music, "Bicep", "Isles", "04 Saku.wav"));
        string hawk = TestFiles.Wav(Path.Combine(music, "Bicep", "Isles", "track9.wav"), seconds: 3);
        var changes = new Lucent.Library.TagChanges();
        changes.Fields[Lucent.Library.TagField.Title] = "Hawk";
        changes.Fields[Lucent.Library.TagField.Artist] = "Bicep";
        Lucent.Library.TagWriter.Commit(Lucent.Library.TagWriter.Prepare(hawk, changes));

        // The other player's export: Atlas by its old path in another home, Saku at its own path,
        // Hawk only by title and artist, and one song that is nowhere here.
        string xml = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <plist version="1.0"><dict>
            <key>Tracks</key><dict>
              <key>1</key><dict><key>Track ID</key><integer>1</integer><key>Name</key><string>Atlas</string><key>Artist</key><string>Bicep</string>
                <key>Location</key><string>file:///Users/someone/Music/Bicep/Isles/01%20Atlas.wav</string><key>Play Count</key><integer>7</integer><key>Loved</key><true/></dict>
              <key>2</key><dict><key>Track ID</key><integer>2</integer><key>Name</key><string>Saku</string><key>Artist</key><string>Bicep</string>
                <key>Location</key><string>{new Uri(saku).AbsoluteUri}</string></dict>
              <key>3</key><dict><key>Track ID</key><integer>3</integer><key>Name</key><string>Hawk</string><key>Artist</key><string>Bicep</string>
                <key>Total Time</key><integer>3000</integer></dict>
              <key>4</key><dict><key>Track ID</key><integer>4</integer><key>Name</key><string>Lost Song</string><key>Artist</key><string>Nobody</string></dict>
              <key>5</key><dict><key>Track ID</key><integer>5</integer><key>Name</key><string>A film</string><key>Has Video</key><true/></dict>
            </dict>
            <key>Playlists</key><array>
              <dict><key>Name</key><string>Library</string><key>Master</key><true/><key>Playlist Items</key><array><dict><key>Track ID</key><integer>1</integer></dict></array></dict>
              <dict><key>Name</key><string>Night</string><key>Playlist Items</key><array>
                <dict><key>Track ID</key><integer>3</integer></dict><dict><key>Track ID</key><integer>1</integer></dict><dict><key>Track ID</key><integer>4</integer></dict></array></dict>
            </array>
            </dict></plist>
            """;
        // Track 5 is marked as having video, which is why five entries give only four songs below.
        string libraryFile = Path.Combine(TestFiles.Folder("itunes"), "Library.xml");
        File.WriteAllText(libraryFile, xml);

        var files = new[] { atlas, saku, hawk };
        var result = await ImportRunner.RunAsync(_ => Task.FromResult(ITunesLibraryReader.Read(libraryFile)), files,
            Track.FromFile, new Progress<string>(), CancellationToken.None);

        // Found is three because the song by Nobody matches no file. The master Library playlist
        // is not saved, so the single saved list is Night, which keeps Hawk then Atlas and drops
        // its unmatched song.
        Assert.Equal(4, result.Songs);
        Assert.Equal(3, result.Found);
        Assert.Equal(["Nobody – Lost Song"], result.Missing);
        Assert.Equal([atlas], result.Loved);
        // Only Atlas carries a play count, so the stats of one song change.
        Assert.Equal(1, result.StatsUpdated);
        string saved = Assert.Single(result.Playlists);
        Assert.Equal([hawk, atlas], SavedPlaylists.Read(saved).Select(song => song.Path));

        // M3U and PLS files from another player, read and matched the same way.
        string lists = TestFiles.Folder("lists");
        // Hawk's entry points at an old drive path that does not exist here, so it has to be
        // matched from the artist and title in its EXTINF line.
        File.WriteAllText(Path.Combine(lists, "Drive.m3u8"), $"#EXTM3U\n#EXTINF:1,Bicep - Saku\n{saku}\n#EXTINF:3,Bicep - Hawk\nC:\\Old\\Hawk.mp3\n");
        File.WriteAllText(Path.Combine(lists, "Walk.pls"), $"[playlist]\nFile1={atlas}\nTitle1=Atlas\nNumberOfEntries=1\nVersion=2\n");
        // An XSPF list is named by its own title.
        File.WriteAllText(Path.Combine(lists, "x.xspf"), $"<playlist xmlns=\"http://xspf.org/ns/0/\"><title>Evening</title><trackList>" +
            $"<track><location>{new Uri(hawk).AbsoluteUri}</location><title>Hawk</title></track></trackList></playlist>");
        // Order sorts the names so the check does not depend on the order the directory lists its
        // files.
        var read = PlaylistFileReader.ReadAll(Directory.GetFiles(lists), ImportSource.PlaylistFiles);
        Assert.Equal(["Drive", "Evening", "Walk"], read.Playlists.Select(list => list.Name).Order());
        // The matcher knows only the three local files and reads their tags with Track.FromFile.
        var matcher = new LibraryMatcher(files, Track.FromFile);
        Assert.Equal([saku, hawk], read.Playlists.Single(list => list.Name == "Drive").Tracks.Select(matcher.Find));
        Assert.Equal([atlas], read.Playlists.Single(list => list.Name == "Walk").Tracks.Select(matcher.Find));
        Assert.Equal([hawk], read.Playlists.Single(list => list.Name == "Evening").Tracks.Select(matcher.Find));
        // A path that differs only in case gives the library's own path.
        Assert.Equal(saku, matcher.Find(new ImportedTrack { Path = saku.ToUpperInvariant() }));

        // Two lists of one name are saved apart, and a second import puts each back where it went.
        string more = TestFiles.Folder("lists");
        File.WriteAllText(Path.Combine(more, "Drive.m3u8"), $"#EXTM3U\n{atlas}\n");
        var twice = PlaylistFileReader.ReadAll([Path.Combine(lists, "Drive.m3u8"), Path.Combine(more, "Drive.m3u8")], ImportSource.PlaylistFiles);
        var first = LibraryImporter.Apply(twice, matcher, Lucent.Library.TrackStats.Shared, Track.FromFile).Playlists;
        // Applying the same read twice gives the same playlist names, so a second import makes no
        // further names.
        Assert.Equal(first, LibraryImporter.Apply(twice, matcher, Lucent.Library.TrackStats.Shared, Track.FromFile).Playlists);
        // first[0] comes from the first Drive file (Saku, Hawk) and first[1] from the second
        // (Atlas), in the order the paths were given.
        Assert.Equal([saku, hawk], SavedPlaylists.Read(first[0]).Select(song => song.Path));
        Assert.Equal([atlas], SavedPlaylists.Read(first[1]).Select(song => song.Path));
    }

    [Fact]
    public void AFileThatIsNoLibraryIsRefused()
    {
        // This plist has a version key but no Tracks dictionary, and Read throws instead of
        // returning an empty library.
        using var stream = new MemoryStream("<?xml version=\"1.0\"?><plist><dict><key>Major Version</key><integer>1</integer></dict></plist>"u8.ToArray());
        Assert.Throws<InvalidDataException>(() => ITunesLibraryReader.Read(stream));
    }
}
