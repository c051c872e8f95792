using System.ComponentModel;
using Avalonia;
using Avalonia.Media;
using Lucent.Library;

namespace Lucent.Mac.Library;

/// <summary>
/// A heading row in the library list: a folder, a playlist or a tag the songs are grouped by, with
/// the songs under it and, inside a folder, the headings of its subfolders. It opens and closes.
/// </summary>
public sealed class FolderHeading : INotifyPropertyChanged
{
    private bool _isExpanded = true;
    private bool _isHighlighted;

    public FolderHeading(string name, string? displayName = null, bool isSubheading = false)
    {
        Name = name;
        DisplayName = displayName ?? name;
        IsSubheading = isSubheading;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>What the heading is known by: the key its songs were grouped on.</summary>
    public string Name { get; }

    public string DisplayName { get; }

    public bool IsSubheading { get; }

    /// <summary>Every song under the heading, its subheadings' songs included.</summary>
    public List<LibraryItem> Items { get; } = [];

    public List<FolderHeading> Subheadings { get; } = [];

    /// <summary>The folder the heading stands for, or null when it reads as tags rather than a folder.</summary>
    public string? Directory => Items.FirstOrDefault() is not { } first ? null
        : IsSubheading ? (first.Folder == Name ? first.Directory : null)
        : first.Section == Name ? first.SectionDirectory : null;

    public string Label => Items.Count(item => !item.IsPlaceholder) switch { 0 => string.Empty, 1 => "1 song", var count => $"{count:N0} songs" };

    public FontWeight FontWeight => IsSubheading ? FontWeight.Normal : FontWeight.SemiBold;

    public Thickness ExpanderMargin => IsSubheading ? new Thickness(16, 0, 0, 0) : default;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => Set(ref _isExpanded, value, nameof(IsExpanded));
    }

    public bool IsHighlighted
    {
        get => _isHighlighted;
        set => Set(ref _isHighlighted, value, nameof(IsHighlighted));
    }

    /// <summary>
    /// The rows under the open heading: its own songs, then each subheading followed by its songs
    /// when that one is open too.
    /// </summary>
    public IEnumerable<object> OpenRows()
    {
        var inSubheadings = Subheadings.SelectMany(sub => sub.Items).ToHashSet();
        foreach (var item in Items.Where(item => !inSubheadings.Contains(item)))
            yield return item;
        foreach (var sub in Subheadings)
        {
            yield return sub;
            if (sub.IsExpanded)
                foreach (var item in sub.Items)
                    yield return item;
        }
    }

    private void Set(ref bool field, bool value, string name)
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
