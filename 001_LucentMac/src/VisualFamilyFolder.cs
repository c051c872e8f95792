using System.Collections.Generic;
using System.ComponentModel;
using Lucent.Visualizer;

namespace Lucent.Mac;

/// <summary>
/// One top-level folder in the visualizer preset menu — a "MilkDrop"
/// or "AVS" folder holding the presets of that family.
/// </summary>
public sealed class VisualFamilyFolder : INotifyPropertyChanged
{
    private bool _isExpanded;

    public VisualFamilyFolder(string name, IReadOnlyList<VisualChoice> members, bool isExpanded)
    {
        Name = name;
        Members = members;
        _isExpanded = isExpanded;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; }
    public IReadOnlyList<VisualChoice> Members { get; }
    public int ItemCount => Members.Count;
    /// <summary>
    /// The family flags depend on an exact, case-sensitive match with the folder name, so any other
    /// name makes both of them false.
    /// </summary>
    public bool IsMilkDrop => Name == "MilkDrop";
    public bool IsAvs => Name == "AVS";

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Raises no notification when the value is unchanged, so reassigning the same state
            // does not trigger the bound views.
            if (_isExpanded == value) return;
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    public override string ToString() => Name;
}
