using Lucent.Settings;

namespace Lucent.Layout;

/// <summary>
/// Named window arrangements the player keeps and brings back, each
/// under its own name and reached by that name or by one of the number
/// keys counted down the list. What a layout holds is each window's
/// place and whether it is docked. Pure logic, no UI.
/// </summary>
public static class SavedLayouts
{
    /// <summary>the keys under which the layouts answer, one to nine</summary>
    public const int Keys = 9;

    /// <summary>the longest a layout's name may be</summary>
    public const int MaxNameLength = 40;

    /// <summary>
    /// trims a typed name and mends its spacing, doubled spaces and tabs
    /// make no difference to which layout a name reaches; a name too
    /// long to be a name is cut short
    /// </summary>
    public static string CleanName(string name)
    {
        // Splitting on whitespace with empty entries dropped and joining with one space collapses
        // runs of spaces, tabs and line breaks, and trims both ends; a name of only spaces comes
        // out empty.
        var one = string.Join(' ', name.Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries));
        // Cutting at the limit can leave a space at the end, so the cut name is trimmed again and
        // may end up shorter than the limit.
        return one.Length <= MaxNameLength ? one :
            one[..MaxNameLength].TrimEnd();
    }

    /// <summary>the layout a name reaches, compared without minding which way it is typed</summary>
    public static SavedLayout? Find(IReadOnlyList<SavedLayout> layouts, string name) =>
        layouts.FirstOrDefault(layout =>
            string.Equals(layout.Name, CleanName(name), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// which key a layout answers to, one from one to
    /// <see cref="Keys"/> counted down the list, or null for one past
    /// the ninth or not in the list
    /// </summary>
    public static string? KeyOf(IReadOnlyList<SavedLayout> layouts, SavedLayout layout)
    {
        // The layout is looked up by equality in list order, so the first match counts; a layout
        // past the ninth gets no key.
        var at = layouts.ToList().IndexOf(layout);
        // The index is zero based, so the first layout answers to "1" and the ninth to "9".
        return at < 0 || at >= Keys ? null : (at + 1).ToString();
    }

    /// <summary>the layout under one of the keys, counted down the list, or null</summary>
    public static SavedLayout? ForKey(IReadOnlyList<SavedLayout> layouts, int number) =>
        number is >= 1 and <= Keys && number <= layouts.Count ? layouts[number - 1] : null;

    /// <summary>
    /// puts a layout in the list: a layout of the same name standing
    /// there is replaced where it stands, and otherwise the new one is
    /// added at the end and takes the next key
    /// </summary>
    public static void Save(List<SavedLayout> layouts, SavedLayout layout)
    {
        // The name is cleaned before the lookup so that spacing and case variants of one name
        // replace the same layout.
        layout.Name = CleanName(layout.Name);
        var same = Find(layouts, layout.Name);
        if (same != null)
        {
            // Replacing in place keeps the old layout's key, where removing and adding would move
            // it to the end.
            layouts[layouts.IndexOf(same)] = layout;
            return;
        }
        layouts.Add(layout);
    }

    /// <summary>
    /// gives a layout another name; a name another layout already
    /// answers to, an empty name, or a layout that is not there leaves
    /// the names as they were
    /// </summary>
    public static bool Rename(List<SavedLayout> layouts, string from, string to)
    {
        // The new name is cleaned first so the empty check and the clash check see the name as it
        // will be stored.
        var name = CleanName(to);
        if (name.Length == 0)
        {
            return false;
        }
        var before = Find(layouts, from);
        if (before == null)
        {
            return false;
        }
        var taken = Find(layouts, name);
        // Finding the layout itself is no clash, which lets a layout be renamed to a change of its
        // own case or spacing.
        if (taken != null && !ReferenceEquals(taken, before))
        {
            return false;
        }
        before.Name = name;
        return true;
    }

    /// <summary>takes a layout out of the list, the layouts after it slipping up one key</summary>
    public static bool Delete(List<SavedLayout> layouts, string name)
    {
        var layout = Find(layouts, name);
        // Removing shifts every later layout down one index, so each of them answers to the key
        // one lower.
        return layout != null && layouts.Remove(layout);
    }

    /// <summary>
    /// the place of a window, copied so a saved layout keeps its own
    /// values and does not change when the window moves
    /// </summary>
    public static WindowBounds Copy(WindowBounds bounds) => new()
    {
        Left = bounds.Left,
        Top = bounds.Top,
        Width = bounds.Width,
        Height = bounds.Height,
        Docked = bounds.Docked
    };

    /// <summary>
    /// whether the centre of the player window in a layout's places lies
    /// inside the area; places with no player in them count as inside
    /// </summary>
    public static bool PlayerOn(IReadOnlyDictionary<string, WindowBounds> places, TileRect area)
    {
        // Without a player window there is nothing to test, so the layout is never refused for
        // lying off the area.
        if (!places.TryGetValue("Player", out var player))
        {
            return true;
        }
        var centerX = player.Left + player.Width / 2.0;
        var centerY = player.Top + player.Height / 2.0;
        // Left and top edges count as inside and right and bottom do not, so a centre on a shared
        // border belongs to one area only.
        return centerX >= area.Left && centerX < area.Right &&
            centerY >= area.Top && centerY < area.Bottom;
    }

    /// <summary>
    /// one place carried along by however far the player window moved
    /// between two sets of places, keeping its own size; without a
    /// player in both it is copied as it was, and no place gives null
    /// </summary>
    public static WindowBounds? MovedLike(WindowBounds? place,
        IReadOnlyDictionary<string, WindowBounds> from,
        IReadOnlyDictionary<string, WindowBounds> to)
    {
        if (place == null)
        {
            return null;
        }
        var carried = Copy(place);
        // Only the position moves; width, height and docking stay as they were saved.
        if (from.TryGetValue("Player", out var was) &&
            to.TryGetValue("Player", out var now))
        {
            carried.Left += now.Left - was.Left;
            carried.Top += now.Top - was.Top;
        }
        return carried;
    }

    /// <summary>
    /// a layout's places moved so the arrangement as a whole stands in
    /// the middle of the area, never past its top left corner, the
    /// arrangement kept together as it was
    /// </summary>
    public static Dictionary<string, WindowBounds> MovedOnto(
        IReadOnlyDictionary<string, WindowBounds> places, TileRect area)
    {
        if (places.Count == 0)
        {
            return new Dictionary<string, WindowBounds>();
        }
        // The arrangement's bounding box runs from the least left and top to the greatest right
        // and bottom over all places.
        var left = places.Values.Min(place => place.Left);
        var top = places.Values.Min(place => place.Top);
        // Centring uses the box width; for an area at 0 width 1920 and a box 1000 wide, the box
        // starts at 460. A box wider than the area would start left of it, so Max holds it at the
        // area's left edge.
        var newLeft = Math.Max(area.Left, area.Left + (area.Width -
            (places.Values.Max(place => place.Left + place.Width) - left)) / 2);
        var newTop = Math.Max(area.Top, area.Top + (area.Height -
            (places.Values.Max(place => place.Top + place.Height) - top)) / 2);
        return places.ToDictionary(entry => entry.Key, entry =>
        {
            var place = Copy(entry.Value);
            // Every place moves by the same amount, so the windows keep their distances from one
            // another.
            place.Left += newLeft - left;
            place.Top += newTop - top;
            return place;
        });
    }

    /// <summary>
    /// the windows a layout may open. The player is never among
    /// them: nothing opens it.
    /// </summary>
    public static readonly IReadOnlyList<string> Openable =
    [
        "Visuals", "Queue", "Library", "Equalizer", "Analyzer", "Artwork"
    ];
}
