/*
 * Wraps a remote track for display in a list, offering its title, an artist-and-title line and
 * optional cells, and tells listeners when it becomes or stops being current.
 */
using System.Collections.Generic;
using Lucent.Library;

namespace Lucent.Streaming;

public sealed class RemoteListEntry : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isCurrent;

    public IReadOnlyList<LibraryCell> Cells { get; init; } = [];

    public RemoteListEntry(RemoteTrack track) => Track = track;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public RemoteTrack Track { get; }
    public string Title => Track.Title;
    public bool HasCells => Cells.Count > 0;
    /// <summary>
    /// With no artist only the title shows; artist A and title B give "A - B".
    /// </summary>
    public string ClassicText => string.IsNullOrEmpty(Track.Artist)
        ? Track.Title
        : Track.Artist + " - " + Track.Title;

    public bool IsCurrent
    {
        get => _isCurrent;
        set
        {
            // Setting the same value again raises no event.
            if (_isCurrent == value)
                return;

            _isCurrent = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsCurrent)));
        }
    }
}
