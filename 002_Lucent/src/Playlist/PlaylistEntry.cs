using System.ComponentModel;

namespace Lucent.Playlist;

/// <summary>One song in a list on screen. Holds a Track rather than loose fields, so that
/// "now playing" and "queue" can both describe the same song.</summary>
public sealed class PlaylistEntry : INotifyPropertyChanged
{
    private bool _isCurrent;

    /// <summary>
    /// Indicator and IsCurrent start false.
    /// </summary>
    public PlaylistEntry(Track track) => Track = track;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The song this row shows.</summary>
    public Track Track { get; private set; }

    /// <summary>" · artist", ready for display, or nothing. One place to
    /// decide how a song is shown in a list.</summary>
    public string   ArtistSuffix => string.IsNullOrEmpty(Track.Artist) ? string.Empty
                                                                        : "  ·  " + Track.Artist;
    /// <summary>A "▶" in the playing row, nothing elsewhere — no extra column is needed.</summary>
    public  string  Indicator    => _isCurrent ? "▶" : string.Empty;

    /// <summary>The text of the classic list's single column: "Artist - Title", or just the
    /// title when the artist is not known.</summary>
    public  string  ClassicText  => string.IsNullOrEmpty(Track.Artist)
                                        ? Track.Title : Track.Artist + " - " + Track.Title;

    /// <summary>Fills the row with freshly-read details: the same object can stay in the
    /// table while the data is loaded.</summary>
    public void Refresh(Track track)
    {
        Track = track;
        // Only the properties built from Track are raised; Indicator does not depend on it.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Track)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ArtistSuffix)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ClassicText)));
    }

    /// <summary>true while this song is the one playing.</summary>
    public bool IsCurrent
    {
        get => _isCurrent;
        set
        {
            // Repeating the same value raises no events.
            if (_isCurrent == value) return;
            _isCurrent = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCurrent)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Indicator)));
        }
    }
}
