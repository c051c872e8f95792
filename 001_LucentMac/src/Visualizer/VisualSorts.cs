namespace Lucent.Visualizer;

/// <summary>The orders the visualizer's picker can list its visuals in.</summary>
public static class VisualSorts
{
    public static string Label(VisualSort sort) => sort switch
    {
        VisualSort.Family => "Family",
        VisualSort.RecentlyUsed => "Recently used",
        VisualSort.FavoritesFirst => "Favorites first",
        VisualSort.Newest => "Newest first",
        _ => "A to Z",
    };

    // Generated from the enum, so a sort added there appears on its own.
    public static IReadOnlyList<VisualSort> All { get; } = Enum.GetValues<VisualSort>();

    /// <summary>Puts a visual at the front of the recently used names, once.</summary>
    public static void Remember(List<string> recent, string name)
    {
        recent.RemoveAll(other => string.Equals(other, name, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, name);
    }

    /// <summary>
    /// The visuals in the sort's order. Grouped by family, the families come in name order with
    /// each one's visuals sorted inside it; ties go by name.
    /// </summary>
    public static List<VisualChoice> Order(IEnumerable<VisualChoice> choices, VisualSort sort, bool groupByFamily, IReadOnlyList<string> recent)
    {
        IOrderedEnumerable<VisualChoice> ordered = groupByFamily || sort == VisualSort.Family
            ? choices.OrderBy(choice => choice.Family, StringComparer.OrdinalIgnoreCase)
            : choices.OrderBy(_ => 0);
        ordered = sort switch
        {
            VisualSort.RecentlyUsed => ordered.ThenBy(choice => RecentPlace(recent, choice.Name)),
            VisualSort.FavoritesFirst => ordered.ThenBy(choice => choice.IsFavorite ? 0 : 1),
            VisualSort.Newest => ordered.ThenByDescending(choice => choice.Added ?? DateTime.MinValue),
            _ => ordered,
        };
        return ordered.ThenBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Never used sorts after every used one.
    static int RecentPlace(IReadOnlyList<string> recent, string name)
    {
        for (int i = 0; i < recent.Count; i++)
        {
            if (string.Equals(recent[i], name, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return int.MaxValue;
    }
}
