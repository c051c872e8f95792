using System.ComponentModel;

namespace Lucent.Visualizer;

/// <summary>
/// One visual as the visualizer's picker shows it: its name and place in the host's list, its
/// family and tags, and whether it is a favorite.
/// </summary>
public sealed class VisualChoice : INotifyPropertyChanged
{
    private bool _isFavorite;

    public VisualChoice(string name, int index, string family, IReadOnlyList<string> tags, string? author)
    {
        Name = name;
        Index = index;
        Family = family;
        Tags = tags;
        Author = author;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The visual's name, unique among the host's visuals.</summary>
    public string Name { get; }

    /// <summary>Where the visual stands in the host's list.</summary>
    public int Index { get; }

    public string Family { get; }
    public IReadOnlyList<string> Tags { get; }
    public string? Author { get; }

    public DateTime? Added { get; init; }
    public bool IsLucentOriginal { get; init; }

    /// <summary>Family names match the picker's folders exactly, as VisualFamilyFolder's do.</summary>
    public bool IsMilkDrop => Family == "MilkDrop";
    public bool IsAvs => Family == "AVS";

    /// <summary>The name with its author, as a preset's own label reads.</summary>
    public string Label => PresetSource.LabelFor(Name, Author);

    /// <summary>What the label adds after the name: " by" and the author, or nothing.</summary>
    public string Byline => Label[Name.Length..];

    /// <summary>The family and tags, as the picker's row tells them.</summary>
    public string StyleText => string.Join(" · ", Tags.Prepend(Family));

    /// <summary>The text a search is matched against: the name, author, family and tags.</summary>
    public string SearchKey => string.Join(' ', new[] { Name, Author, Family }.Concat(Tags).OfType<string>());

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (_isFavorite == value) return;
            _isFavorite = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFavorite)));
        }
    }

    /// <summary>
    /// How many visuals the picker shows: "12 visuals", or "3 of 12 visuals" when a search or
    /// tag leaves some out.
    /// </summary>
    public static string CountText(int shown, int available)
    {
        string noun = available == 1 ? "visual" : "visuals";
        return shown == available ? $"{available} {noun}" : $"{shown} of {available} {noun}";
    }

    public override string ToString() => Label;
}
