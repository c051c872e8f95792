/*
 * Runs a scripted layout check of the live player when the LUCENT_LAYOUT_CHECK variable names a
 * report file, gathering one text line per finding and ending with PASSED or FAILED. RunIfAsked
 * starts RunAsync without awaiting it, and RunAsync then runs the checks strictly in order,
 * because each one leaves sizes, skins, layout mode or full screen state that the next one starts
 * from. Each step waits fixed delays for the windows to settle, then reads positions through
 * Placement and native window state and compares them within about 4 points. Lines starting with
 * MISMATCH mark failures. A side file next to the report records where the visuals and equalizer
 * were left, and a run with LUCENT_LAYOUT_CHECK_REOPENED set to 1 compares against it first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.Mac.Interop;
using Lucent.Mac.Visualizer;
using Lucent.Mac.Visuals;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

// Runs when an environment variable names a file to report to. It checks the visuals window's geometry
// at several sizes, the single-window layout, the skins, the app menu and minimizing. It writes every
// result to that file and then closes the player.
internal static class LayoutCheck
{
    /// <summary>
    /// True when the variable is set to any non-empty text; RunIfAsked reads the same variable
    /// again to get the report path.
    /// </summary>
    public static bool IsAsked =>
        !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("LUCENT_LAYOUT_CHECK"));

    public static void RunIfAsked(Window main, Window visuals)
    {
        var file = System.Environment.GetEnvironmentVariable("LUCENT_LAYOUT_CHECK");
        if (string.IsNullOrEmpty(file))
            return;

        // The task is discarded rather than awaited, so the caller returns at once; RunAsync
        // catches its own exceptions and writes them to the report, so a failing check still
        // produces a file.
        _ = RunAsync(main, visuals, file);
    }

    private static async Task RunAsync(Window main, Window visuals, string file)
    {
        // Every check appends here, and the whole list is written in one go at the end, so nothing
        // reaches the report until all checks have finished or one has thrown.
        var lines = new List<string>();
        // Only SettleAsync results set this directly; the other checks report through their line
        // text, which is scanned for MISMATCH just before the end.
        var failed = false;
        try
        {
            // A second run checks that the windows reopen where the first one left them.
            if (System.Environment.GetEnvironmentVariable("LUCENT_LAYOUT_CHECK_REOPENED") == "1")
            {
                // Gives the reopened windows two seconds to reach their restored places before
                // they are measured.
                await Task.Delay(TimeSpan.FromSeconds(2));
                // The side file holds what the previous run wrote at its end; when it is absent
                // the null makes every place compare as not written down, which counts as a
                // mismatch.
                lines.AddRange(CheckReopened(main, visuals, File.Exists(file + ".visuals") ? File.ReadAllText(file + ".visuals") : null));
            }

            // The visuals window is owned by the player, which the minimize check relies on when
            // it walks the player's owned windows.
            if (!visuals.IsVisible)
                visuals.Show(main);

            // The first reading is taken at whatever size the window opened with, before any of
            // the fixed sizes below are applied.
            var (ok, line) = await SettleAsync(visuals, "as opened");
            failed |= !ok;
            lines.Add(line);

            // Each size is set and then settled before the next, so a failure names the exact size
            // at which the view left its window.
            foreach (var (width, height) in Sizes)
            {
                visuals.Width = width;
                visuals.Height = height;
                (ok, line) = await SettleAsync(visuals, $"window {width} x {height}");
                failed |= !ok;
                lines.Add(line);
            }

            // This leaves the windows as separate windows again, in the places the single-window
            // round trip put them.
            lines.AddRange(await CheckSingleWindowAsync(main, visuals));
            // The visuals are moved 40 points down after the round trip, so the place written to
            // the side file at the end includes this move.
            Placement.SetTop(visuals, Placement.Top(visuals) + 40);
            await Task.Delay(TimeSpan.FromMilliseconds(500));

            // Reads the native menu directly, so it does not depend on the layout left by the
            // earlier checks.
            lines.AddRange(CheckAppMenu());
            lines.AddRange(await CheckMinimizeAsync(main));
            // Where everything is left, so the next run can check it is reopened there.
            await File.WriteAllTextAsync(file + ".visuals", Describe(visuals) + "\n"
                + (EqualizerWindow.Current is { IsVisible: true } equalizer ? Describe(equalizer) : string.Empty));
            // Ordinal matching means only lines that begin with the exact upper-case word count;
            // lines such as "ok" or plain reports never fail the run.
            failed |= lines.Any(entry => entry.StartsWith("MISMATCH", System.StringComparison.Ordinal));
        }
        catch (System.Exception error)
        {
            failed = true;
            // The exception's full text goes into the report, and the run still ends with FAILED
            // and closes the player.
            lines.Add($"MISMATCH the check failed: {error}");
        }

        lines.Add(failed ? "FAILED" : "PASSED");
        await File.WriteAllLinesAsync(file, lines);
        // Closing is posted to the UI thread so it runs after this continuation has finished
        // writing the report.
        Dispatcher.UIThread.Post(main.Close);
    }

    // What a run is checked to come back to: the visuals and the equalizer open where they were left.
    private static List<string> CheckReopened(Window main, Window visuals, string? leftAt)
    {
        // The visuals are expected open on a reopen run, so a closed visuals window is reported as
        // a mismatch rather than skipped.
        var lines = new List<string>
        {
            (visuals.IsVisible ? "ok" : "MISMATCH") + " reopened: the visuals " + (visuals.IsVisible ? "are open" : "were left closed"),
        };
        // The equalizer is also expected open; when it is not, it is reported and then left out of
        // the place comparison below.
        var equalizer = EqualizerWindow.Current is { IsVisible: true } open ? open : null;
        if (equalizer is null)
            lines.Add("MISMATCH reopened: the equalizer was left closed");
        // The side file has the visuals on its first line and the equalizer on its second, and
        // empty entries are removed, so when no equalizer was written only one place remains and
        // index 1 finds nothing.
        var places = (leftAt ?? string.Empty).Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
        // The cast to nullable Window gives both tuples one element type, so the closed equalizer
        // can be carried as null and skipped.
        foreach (var (name, window, index) in new[] { ("visuals", (Window?)visuals, 0), ("equalizer", equalizer, 1) })
        {
            if (window is null)
                continue;
            var then = index < places.Length ? places[index] : null;
            var now = Describe(window);
            // Compares the formatted strings number by number, so both sides must come from
            // Describe to line up.
            var match = Near(now, then);
            lines.Add($"{(match ? "ok" : "MISMATCH")} reopened: the {name} is at {now}, left at {then ?? "(not written down)"}, "
                + $"the player at {Describe(main)}");
        }
        return lines;
    }

    private static bool Near(string now, string? then)
    {
        // Splits on commas, spaces and the letter x, so "100,200 800 x 600" gives the four numbers
        // 100, 200, 800 and 600.
        static double[] Numbers(string text) =>
            text.Split([',', ' ', 'x'], System.StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToArray();
        // A place that was never recorded never matches.
        if (then is null)
            return false;
        var a = Numbers(now);
        var b = Numbers(then);
        // Each of left, top, width and height may differ by up to 4; for example 100,200 800 x 600
        // against 103,198 800 x 604 matches, while 106 for the left would not.
        return a.Length == b.Length && a.Zip(b).All(pair => System.Math.Abs(pair.First - pair.Second) <= 4);
    }

    /// <summary>
    /// Uses the same left,top width x height shape that Near parses back into numbers.
    /// </summary>
    private static string Describe(Window window) =>
        $"{Placement.Left(window):0},{Placement.Top(window):0} {Placement.ActualWidth(window):0} x {Placement.ActualHeight(window):0}";

    // The application menu should name the app in About and Quit, and no item in it should come from
    // Avalonia's default menu.
    private static List<string> CheckAppMenu()
    {
        var lines = new List<string>();
        // Walks the native menu through Objective-C messages: the shared application, its main
        // menu, then the submenu of the first item, which is the application menu.
        var shared = ObjC.Send(ObjC.Class("NSApplication"), "sharedApplication");
        var menu = ObjC.Send(shared, "mainMenu");
        // When there is no main menu at all the application menu is treated as missing, the list
        // stays empty and the check reports a mismatch.
        var application = menu == System.IntPtr.Zero ? System.IntPtr.Zero : ObjC.Send(ObjC.Send(menu, "itemAtIndex:", System.IntPtr.Zero), "submenu");
        if (application != System.IntPtr.Zero)
        {
            var count = ObjC.Send(application, "numberOfItems");
            for (long index = 0; index < count; index++)
            {
                var item = ObjC.Send(application, "itemAtIndex:", (nint)index);
                // Separators are left out, so only titled items are listed and compared.
                if (!ObjC.SendBool(item, "isSeparatorItem"))
                    lines.Add(System.Runtime.InteropServices.Marshal.PtrToStringUTF8(
                        ObjC.Send(ObjC.Send(item, "title"), "UTF8String")) ?? string.Empty);
            }
        }
        var titles = string.Join(", ", lines);
        // Both titles must match exactly, and any item containing Avalonia in any letter case
        // fails the check.
        var ok = lines.Contains("Quit Lucent") && lines.Contains("About Lucent")
            && !lines.Any(title => title.Contains("Avalonia", System.StringComparison.OrdinalIgnoreCase));
        return [ok ? "app menu: " + titles : "MISMATCH app menu should have About Lucent and Quit Lucent, has: " + titles];
    }

    // Switches to the single window, where the visuals are a panel in the player's window. It checks that
    // layout at two sizes and through the skins, then switches back. Each window should then come back
    // where its panel was, wholly on the screen and flush with the others.
    private static async Task<List<string>> CheckSingleWindowAsync(Window main, Window visuals)
    {
        var lines = new List<string>();

        // The visuals' own window is first moved wholly onto its screen.
        var workArea = Placement.WorkArea(visuals);
        // The window is clamped so that its right and bottom edges stay inside the work area; for
        // example, left 1300 with width 600 on a work area ending at 1440 becomes 840.
        var size = Placement.SizeOf(visuals);
        var left = System.Math.Max(workArea.Left, System.Math.Min(Placement.Left(visuals), workArea.Right - size.Width));
        var top = System.Math.Max(workArea.Top, System.Math.Min(Placement.Top(visuals), workArea.Bottom - size.Height));
        // It is moved and given a second only when the clamp changed the place by more than half a
        // point.
        if (System.Math.Abs(left - Placement.Left(visuals)) > 0.5 || System.Math.Abs(top - Placement.Top(visuals)) > 0.5)
        {
            Placement.MoveTo(visuals, left, top);
            await Task.Delay(TimeSpan.FromSeconds(1));
        }

        // The player's width before the switch; after switching back it should return to this
        // within 4 points.
        var before = Placement.ActualWidth(main);
        SingleWindow.Toggle?.Invoke();
        await Task.Delay(TimeSpan.FromSeconds(2));

        // Switching on should move the visualizer host into the player's window, so finding it
        // among the player's descendants proves where it is now.
        var holds = main.GetVisualDescendants().OfType<VisualizerHost>().Any();
        lines.Add(((SingleWindow.IsOn() && SingleWindow.Holds(visuals)) & holds ? "ok" : "MISMATCH")
            + " single window on: the visuals " + (holds ? "are a panel in the player's window" : "aren't in the player's window"));
        // In the single window the visuals' own window should stay open but be out of sight, so ok
        // needs it visible to Avalonia and not on screen natively.
        lines.Add($"{((visuals.IsVisible && !IsOnScreen(visuals)) ? "ok" : "MISMATCH")} single window on: the visuals' own "
            + $"window is {(IsOnScreen(visuals) ? "still on the screen" : "out of sight")}, and {(visuals.IsVisible ? "still open" : "closed")}");

        foreach (var (width, height) in new[] { (1400d, 820d), (1100d, 700d) })
        {
            main.Width = width;
            main.Height = height;
            // Only the line is kept, so a settling failure here counts through its MISMATCH text
            // and not through the ok flag.
            lines.Add((await SettleAsync(main, $"single window {width} x {height}")).Line);
        }

        // The full screen and skin checks need MainWindow members, so they are skipped when the
        // player is some other window type.
        if (main is MainWindow player)
        {
            lines.AddRange(await CheckFillAsync(player, "before changing skins"));
            lines.AddRange(await CheckSkinsAsync(player, visuals, "in a single window"));
            lines.AddRange(await CheckFillAsync(player, "after changing skins"));
        }

        // Where the panels are before leaving the single window, and how far the player's window has to
        // move across and down for the windows they become to fit on the screen.
        var panel = PanelOnScreen(main, visuals);
        var equalizerOpen = EqualizerWindow.Current is { IsVisible: true } open ? open : null;
        var equalizerPanel = equalizerOpen is null ? null : PanelOnScreen(main, equalizerOpen);
        // How far the equalizer panel ends above the player's bottom, at least 0; this widens how
        // far up the visuals may end when they come back as a window.
        var above = equalizerPanel is { } spot ? System.Math.Max(0, Placement.BoundsOf(main).Bottom - spot.Bottom) : 0;
        var screen = Placement.WorkArea(main);
        var frame = Placement.BoundsOf(main);
        // How far the player has to move sideways so that the frame's left up to the furthest
        // panel right edge fits on the screen; a missing panel falls back to the frame's own left
        // and adds no width.
        var across = OntoScreen(frame.X, new[] { panel, equalizerPanel }.Max(r => r?.Right ?? frame.X), screen.X, screen.Right);
        // The same reckoning downward, using the lowest panel bottom, and up may be negative when
        // the player has to rise.
        var up = OntoScreen(frame.Y, new[] { panel, equalizerPanel }.Max(r => r?.Bottom ?? frame.Y), screen.Y, screen.Bottom);
        SingleWindow.Toggle?.Invoke();
        await Task.Delay(TimeSpan.FromSeconds(2));
        var stayed = !SingleWindow.IsOn()
            && visuals.GetVisualDescendants().OfType<VisualizerHost>().Any() && IsOnScreen(visuals);
        lines.Add((stayed ? "ok" : "MISMATCH") + " single window off: the visuals " + (stayed ? "are a window again" : "didn't come back as a window"));
        lines.Add((await SettleAsync(visuals, "single window off")).Line);

        // The actual vertical move of the player, compared below with the move worked out from the
        // panels.
        var rise = Placement.Top(main) - frame.Y;
        // Across must match within 4; the vertical move may lie anywhere between 0 and up, with 4
        // points of slack either way.
        var moved = System.Math.Abs(Placement.Left(main) - frame.X - across) <= 4
            && rise >= System.Math.Min(0, up) - 4 && rise <= System.Math.Max(0, up) + 4;
        lines.Add($"{(moved ? "ok" : "MISMATCH")} single window off: the player is at {Describe(main)}, the single window was at "
            + $"{Describe(frame)} on a screen of {Describe(screen)}, so it moves {across:0} across and up to {up:0} down");

        var (x, y, wide, tall) = (Placement.Left(visuals), Placement.Top(visuals),
            Placement.ActualWidth(visuals), Placement.ActualHeight(visuals));
        // The expected width of the visuals window: its panel width, cut down to the room from its
        // shifted left to the screen's right, but not below MinWidth; for example, a 600 wide
        // panel at 1000 with the screen ending at 1440 and MinWidth 300 gives 440.
        var outAt = panel is { } found
            ? System.Math.Min(found.Width, System.Math.Max(visuals.MinWidth, screen.Right - (found.X + across)))
            : 0;
        // The window must start at its panel's shifted left, have the expected width, keep its top
        // between the player's top and the panel's shifted top, and end its bottom no lower than
        // the panel's shifted bottom and no higher than that bottom (or the screen's bottom, if
        // that is higher) less the equalizer's gap.
        var onItsFeet = panel is { } p && System.Math.Abs(x - (p.X + across)) <= 4 && System.Math.Abs(wide - outAt) <= 4
            && y + tall <= p.Bottom + rise + 4 && y + tall >= System.Math.Min(p.Bottom + rise, screen.Bottom) - above - 4
            && y >= Placement.Top(main) - 4 && y <= p.Y + rise + 4;
        var wasAt = panel is { } f ? $"{f.X:0},{f.Y:0} {f.Width:0} x {f.Height:0}" : "(not found)";
        lines.Add($"{(onItsFeet ? "ok" : "MISMATCH")} single window off: the visuals are at {Describe(visuals)}, their panel was at {wasAt}");

        var beside = Placement.ActualWidth(main);
        lines.Add($"{(System.Math.Abs(beside - before) <= 4 ? "ok" : "MISMATCH")} single window off: the player is {beside:0} wide, was {before:0}");

        if (equalizerOpen is not null)
        {
            // Actual sizes are used here, so the equalizer is judged by what is shown rather than
            // by the size it asks for.
            var position = new Rect(Placement.Left(equalizerOpen), Placement.Top(equalizerOpen),
                Placement.ActualWidth(equalizerOpen), Placement.ActualHeight(equalizerOpen));
            // The equalizer must land at its panel's left and top, shifted by the player's across
            // and rise, and keep its width; its height is not compared.
            var atItsFeet = equalizerPanel is { } e && System.Math.Abs(position.X - (e.X + across)) <= 4
                && System.Math.Abs(position.Y - (e.Y + rise)) <= 4 && System.Math.Abs(position.Width - e.Width) <= 4;
            var was = equalizerPanel is { } g ? $"{g.X:0},{g.Y:0} {g.Width:0} x {g.Height:0}" : "(not found)";
            lines.Add($"{(atItsFeet ? "ok" : "MISMATCH")} single window off: the equalizer is at {Describe(equalizerOpen)}, its panel was at {was}");
        }

        // Collects every window left shown after switching off, skipping a closed equalizer, for
        // the screen and overlap checks.
        var parked = System.Linq.Enumerable.ToList(
            new[] { ("player", (Window?)main), ("visuals", visuals), ("equalizer", equalizerOpen) }
            .Where(entry => entry.Item2 is not null)
            .Select(entry => (entry.Item1, new Rect(Placement.Left(entry.Item2!), Placement.Top(entry.Item2!),
                Placement.ActualWidth(entry.Item2!), Placement.ActualHeight(entry.Item2!)))));
        // A window may stick out past any screen edge by up to 4 points before it is reported.
        foreach (var (window, place) in parked.Where(entry => entry.Item2.X < screen.X - 4
            || entry.Item2.Y < screen.Y - 4 || entry.Item2.Right > screen.Right + 4
            || entry.Item2.Bottom > screen.Bottom + 4))
            lines.Add($"MISMATCH single window off: the {window} at {Describe(place)} isn't wholly on the screen, {Describe(screen)}");
        // Every pair is tested once; overlaps of 4 points or less either way are allowed as shared
        // edges.
        for (var first = 0; first < parked.Count; first++)
            for (var second = first + 1; second < parked.Count; second++)
            {
                var overlap = parked[first].Item2.Intersect(parked[second].Item2);
                if (overlap.Width > 4 && overlap.Height > 4)
                    lines.Add($"MISMATCH single window off: the {parked[first].Item1} and the {parked[second].Item1} "
                        + $"overlap by {overlap.Width:0} x {overlap.Height:0}");
            }

        lines.AddRange(CheckFlush(main, "single window off"));

        // The skins are checked a second time with separate windows, where CheckSkinsAsync also
        // checks that the windows stay flush.
        if (main is MainWindow separate)
            lines.AddRange(await CheckSkinsAsync(separate, visuals, "as separate windows"));

        // This runs last because it opens every window and changes full screen state, and closes
        // the extra windows again when it is done.
        if (main is MainWindow playbackWindow)
            lines.AddRange(await CheckLeavingFilledAsync(playbackWindow));

        return lines;
    }

    // Every window opened into the single window, which is then made full screen and left. Each window
    // should come back where its panel was, on the screen, clear of the others and flush with them.
    private static async Task<List<string>> CheckLeavingFilledAsync(MainWindow main)
    {
        const string label = "single window off while full screen";
        var lines = new List<string>();
        // Keeps the action that closes the windows opened here, called at the end so later checks
        // see the earlier set of windows.
        var closeAgain = main.OpenEveryWindow();
        await Task.Delay(TimeSpan.FromSeconds(2));
        SingleWindow.Toggle?.Invoke();
        await Task.Delay(TimeSpan.FromSeconds(2));
        main.ToggleLucentFullScreen();
        await Task.Delay(TimeSpan.FromSeconds(2));

        // Measured while in full screen, so the expected places are those of the panels in a
        // window that fills the screen.
        var frame = Placement.BoundsOf(main);
        var screen = Placement.WorkArea(main);
        // Only owned windows that currently show a panel are kept, keyed by the window so each can
        // be found again after switching off.
        var panels = main.OwnedWindows
            .Select(window => (Window: window, Panel: PanelOnScreen(main, window)))
            .Where(entry => entry.Panel.HasValue)
            .ToDictionary(entry => entry.Window, entry => entry.Panel!.Value);
        lines.Add($"{label}: the single window at {Describe(frame)} on a screen of {Describe(screen)}, panels: "
            + string.Join(", ", panels.Select(entry => entry.Key.Title + " " + Describe(entry.Value))));

        SingleWindow.Toggle?.Invoke();
        // The delays add up, so readings are taken at about 0, 0.3, 1.8 and 5.8 seconds after
        // switching off, although each line names its own delay.
        foreach (var wait in new[] { 0, 300, 1500, 4000 })
        {
            await Task.Delay(wait);
            lines.Add($"{label}: after {wait} ms: player {Describe(main)}, "
                + string.Join(", ", panels.Keys.Select(window => window.Title + " " + Describe(window))));
        }

        // How far the lowest panels ended above the single window's bottom.
        var gap = panels.Values
            .Where(place => !panels.Values.Any(other => other != place && Touch(place.Bottom, other.Y) && Across(place, other)))
            .Select(place => frame.Bottom - place.Bottom)
            .DefaultIfEmpty(0)
            .Max();

        // The checks below run after the last reading, so they judge the settled places.
        foreach (var (window, panel) in panels)
        {
            var bounds = Placement.BoundsOf(window);
            // A panel within 60 points of the frame's top may come back as high as the frame's
            // top; any other panel may rise by at most the gap.
            var highest = panel.Y - frame.Y < 60 ? frame.Y : panel.Y - gap;
            // Left and width must match within 4; the top may rise but not sink, and the bottom
            // may end up to the gap above the panel's bottom.
            var back = System.Math.Abs(bounds.X - panel.X) <= 4 && System.Math.Abs(bounds.Width - panel.Width) <= 4
                && bounds.Y >= highest - 4 && bounds.Y <= panel.Y + 4
                && bounds.Bottom <= panel.Bottom + 4 && bounds.Bottom >= panel.Bottom - gap - 4;
            lines.Add($"{(back ? "ok" : "MISMATCH")} {label}: the {window.Title} is at {Describe(bounds)}, its panel was at {Describe(panel)}");
        }

        // The player is always listed; windows that are hidden or minimized are left out of the
        // screen and overlap checks.
        var shown = new[] { (Name: "player", At: Placement.BoundsOf(main)) }
            .Concat(panels.Keys.Where(IsOnScreen).Select(window => (Name: window.Title ?? "window", At: Placement.BoundsOf(window))))
            .ToList();
        foreach (var (name, place) in shown.Where(entry => entry.At.X < screen.X - 4
            || entry.At.Y < screen.Y - 4 || entry.At.Right > screen.Right + 4
            || entry.At.Bottom > screen.Bottom + 4))
            lines.Add($"MISMATCH {label}: the {name} at {Describe(place)} isn't wholly on the screen, {Describe(screen)}");
        for (var first = 0; first < shown.Count; first++)
            for (var second = first + 1; second < shown.Count; second++)
            {
                var overlap = shown[first].At.Intersect(shown[second].At);
                if (overlap.Width > 4 && overlap.Height > 4)
                    lines.Add($"MISMATCH {label}: the {shown[first].Name} and the {shown[second].Name} "
                        + $"overlap by {overlap.Width:0} x {overlap.Height:0}");
            }

        lines.AddRange(CheckFlush(main, label));
        closeAgain();
        await Task.Delay(TimeSpan.FromSeconds(1));
        return lines;
    }

    // The player's window and every other window on the screen should end flush with each other and
    // fill the block they make together. Windows beside the player's column may end above its bottom
    // only when they are already as short as they go.
    private static List<string> CheckFlush(Window main, string label)
    {
        var lines = new List<string>();
        // The player is put first, so shown[0] is the player whenever its bounds have a size;
        // windows without a size are dropped.
        var shown = System.Linq.Enumerable.ToList(
            new[] { main }.Concat(main.OwnedWindows.Where(IsOnScreen))
                .Select(window => (window, Name: window == main ? "player" : window.Title ?? "window", At: Placement.BoundsOf(window)))
                .Where(entry => entry.At.Width > 0 && entry.At.Height > 0));
        var player = shown[0].At;
        // With nothing directly under the player, the windows beside it have no stack to line up
        // with, so the check stops after one note.
        if (!shown.Skip(1).Any(entry => Touch(player.Bottom, entry.At.Y) && Across(player, entry.At)))
        {
            lines.Add(label + ": nothing's under the player, so the windows beside it can't end flush with it");
            return lines;
        }

        // The smallest rectangle that holds every shown window; each window's outer edges are
        // compared with it.
        var block = System.Linq.Enumerable.Aggregate(shown.Select(entry => entry.At), (a, b) => a.Union(b));
        var column = new List<Rect> { player };
        // Builds the player's column downward: each step takes a window whose top meets the last
        // one's bottom and which lies within the player's left and right, give or take 4.
        while (true)
        {
            var grown = shown.Select(entry => entry.At).FirstOrDefault(at =>
                !column.Contains(at) && Touch(at.Y, column[^1].Bottom) && at.X > player.X - 4 && at.Right < player.Right + 4);
            // FirstOrDefault yields an empty Rect when nothing fits, and shown holds only windows
            // with a size, so a zero width means the column is complete.
            if (grown.Width <= 0)
                break;
            column.Add(grown);
        }
        // Windows outside the column whose bottoms reach the block's bottom.
        var shortened = shown.Where(entry => !column.Contains(entry.At) && Touch(entry.At.Bottom, block.Bottom)).ToList();
        // The column ending more than 4 above the block's bottom is excused when some window
        // beside it reaches the bottom and every window stacked above it is already at its least
        // height.
        var notMade = column[^1].Bottom < block.Bottom - 4
            && shortened.Any(entry =>
            {
                // Every window stacked above this one, up to the top, is already at its least height.
                var current = entry;
                // Walks upward from one bottom window; the loop ends when FirstOrDefault returns
                // the default tuple, whose window is null.
                while (current.window is not null)
                {
                    // Any window in the stack more than 2 points above its MinHeight could still
                    // shrink, so the excuse does not apply.
                    if (current.At.Height > current.window.MinHeight + 2)
                        return false;
                    var below = current.At;
                    // The next window up must meet this one's top and line up with its left and
                    // width within 4.
                    current = shown.FirstOrDefault(other => other.At != below && !column.Contains(other.At)
                        && Touch(other.At.Bottom, below.Y) && System.Math.Abs(other.At.X - below.X) <= 4
                        && System.Math.Abs(other.At.Width - below.Width) <= 4);
                }
                return true;
            });
        if (notMade)
            lines.Add($"ok {label}: the windows beside the player's column are as short as they go, so they end level "
                + $"{block.Bottom - column[^1].Bottom:0} below it");

        foreach (var entry in shown)
        {
            var others = shown.Where(other => other.At != entry.At).Select(other => other.At).ToList();
            var flush = new List<string>();
            // Each side is flush when it touches another window along a shared stretch or lies on
            // the block's edge; an excused column bottom is not reported.
            if (!others.Any(other => Touch(entry.At.Bottom, other.Y) && Across(entry.At, other)) && System.Math.Abs(entry.At.Bottom - block.Bottom) > 4
                && !(notMade && column.Contains(entry.At)))
                flush.Add($"its bottom is at {entry.At.Bottom:0}, the others' at {block.Bottom:0}");
            if (!others.Any(other => Touch(entry.At.Y, other.Bottom) && Across(entry.At, other)) && System.Math.Abs(entry.At.Y - block.Y) > 4)
                flush.Add($"its top is at {entry.At.Y:0}, the others' at {block.Y:0}");
            if (!others.Any(other => Touch(entry.At.X, other.Right) && Down(entry.At, other)) && System.Math.Abs(entry.At.X - block.X) > 4)
                flush.Add($"its left is at {entry.At.X:0}, the others' at {block.X:0}");
            if (!others.Any(other => Touch(entry.At.Right, other.X) && Down(entry.At, other)) && System.Math.Abs(entry.At.Right - block.Right) > 4)
                flush.Add($"its right is at {entry.At.Right:0}, the others' at {block.Right:0}");
            if (flush.Count > 0)
                lines.Add($"MISMATCH {label}: the {entry.Name} isn't flush with the other windows: " + string.Join(", ", flush));
        }

        // The windows' summed area over the block's area; for example, 790000 out of a 1000 x 800
        // block is 98.75 percent, which passes the 98.5 percent mark.
        var fit = System.Linq.Enumerable.Sum(shown, entry => entry.At.Width * entry.At.Height) / (block.Width * block.Height);
        lines.Add($"{(fit >= 0.985 ? "ok" : "MISMATCH")} {label}: the windows end flush, filling {fit:P1} of the block they make at {Describe(block)}");
        return lines;
    }

    /// <summary>
    /// Edges within 4 points of each other count as touching.
    /// </summary>
    private static bool Touch(double edge, double other) => System.Math.Abs(edge - other) <= 4;

    /// <summary>
    /// True when the two rectangles share more than 4 points of horizontal span, so corner contact
    /// does not count.
    /// </summary>
    private static bool Across(Rect a, Rect b) => System.Math.Min(a.Right, b.Right) - System.Math.Max(a.X, b.X) > 4;

    /// <summary>
    /// The same test along the vertical span, used for left and right edges.
    /// </summary>
    private static bool Down(Rect a, Rect b) => System.Math.Min(a.Bottom, b.Bottom) - System.Math.Max(a.Y, b.Y) > 4;

    // Where every shown window is, for the skin checks. The player is given as its own bounds. The
    // visuals and the equalizer are given as windows, or in the single window as their visible panels
    // in the player's window.
    private static Dictionary<string, Rect> PlacesNow(MainWindow main, Window visuals)
    {
        // The player is always present, so the skin check can look it up by name.
        var places = new Dictionary<string, Rect> { ["player"] = Placement.BoundsOf(main) };
        var equalizer = EqualizerWindow.Current is { IsVisible: true } open ? open : null;
        foreach (var (name, window) in new[] { ("visuals", visuals), ("equalizer", (Window?)equalizer) })
        {
            if (window is null)
                continue;
            if (SingleWindow.IsOn())
            {
                // A panel counts only while its pane is visible, so a hidden pane reads as not
                // shown.
                if (PanelOnScreen(main, window) is Rect onScreen && SingleWindow.PaneOf(window) is { IsVisible: true })
                    places[name] = onScreen;
            }
            else if (IsOnScreen(window))
                places[name] = Placement.BoundsOf(window);
        }
        return places;
    }

    private static async Task<List<string>> CheckSkinsAsync(MainWindow main, Window visuals, string label)
    {
        var lines = new List<string>();
        var single = SingleWindow.IsOn();
        // Places before any skin change; every skin is compared with these same places rather than
        // with the previous skin.
        var before = PlacesNow(main, visuals);
        lines.Add($"skins {label}: before, {DescribeAll(before)}");

        // Every skin is chosen in turn, and the windows should stay where they were.
        foreach (var skin in SkinsToCheck)
        {
            // Each skin is given a second and a half to apply before the places are read.
            main.ChooseSkin(skin);
            await Task.Delay(TimeSpan.FromSeconds(1.5));

            var after = PlacesNow(main, visuals);
            var line = $"{($"skins {label}")}: {skin}";
            lines.Add($"{line}: {DescribeAll(after)}");

            // Other skins than the default one are allowed to move a window further up or down.
            var down = skin == "Lucent" ? 4d : 30d;
            foreach (var (name, rect) in before)
            {
                if (!after.TryGetValue(name, out var b))
                    lines.Add($"MISMATCH {line}: the {name} isn't shown any more");
                else if (!Near(b, rect, across: 4, down: name == "player" && single ? 4 : down))
                    lines.Add($"MISMATCH {line}: the {name} is at {Describe(b)}, was at {Describe(rect)}");
            }

            // Flush is checked in the two-window layout only.
            if (!single)
                lines.AddRange(CheckFlush(main, line));

            // Only for separate windows: the player's width must stay within 4 of what it was.
            if (!single && after.TryGetValue("player", out var inside))
            {
                lines.Add((System.Math.Abs(inside.Width - before["player"].Width) <= 4 ? "ok" : "MISMATCH")
                    + $" {line}: the player is {inside.Width:0} wide, was {before["player"].Width:0}");
            }

            // In a single window every panel should lie inside it; no two panels or windows should overlap.
            var panels = System.Linq.Enumerable.ToList(after.Keys.Where(key => !single || key != "player"));
            for (var first = 0; first < panels.Count; first++)
            {
                // A panel lies inside when its intersection with the frame is the panel itself
                // within 4; an empty intersection has no width and so fails Near.
                if (single && after.TryGetValue("player", out var whole) && !Near(whole.Intersect(after[panels[first]]), after[panels[first]], 4, 4))
                    lines.Add($"MISMATCH {line}: the {panels[first]} at {Describe(after[panels[first]])} is outside the single window");
                for (var second = first + 1; second < panels.Count; second++)
                {
                    var overlap = after[panels[first]].Intersect(after[panels[second]]);
                    if (overlap.Width > 4 && overlap.Height > 4)
                        lines.Add($"MISMATCH {line}: the {panels[first]} and the {panels[second]} overlap by {overlap.Width:0} x {overlap.Height:0}");
                }
            }

            if (EqualizerWindow.Current is { IsVisible: true } equalizer)
            {
                // The equalizer's height must match what its sliders need within 2 after each
                // skin.
                var needed = equalizer.HeightNeeded;
                lines.Add($"{(System.Math.Abs(needed - equalizer.Height) <= 2 ? "ok" : "MISMATCH")} {line}: the equalizer is {equalizer.Height:0} tall, its sliders need {needed:0}");
            }
        }

        return lines;
    }

    // Full screen should fill the screen, and leaving it should put the window back where it was.
    private static async Task<List<string>> CheckFillAsync(MainWindow main, string label)
    {
        // Taken before entering full screen so the exit can be compared with it.
        var before = Placement.BoundsOf(main);
        var screen = Placement.WorkArea(main);
        main.ToggleLucentFullScreen();
        await Task.Delay(TimeSpan.FromSeconds(2));
        var during = Placement.BoundsOf(main);
        var lines = new List<string>
        {
            (Near(during, screen, 4, 32) ? "ok" : "MISMATCH")
                + $" full screen {label}: the single window is at {Describe(during)}, the screen at {Describe(screen)}",
        };

        main.ToggleLucentFullScreen();
        await Task.Delay(TimeSpan.FromSeconds(2));
        var afterward = Placement.BoundsOf(main);
        lines.Add((Near(afterward, before, 4, 4) ? "ok" : "MISMATCH")
            + $" full screen {label} off: the single window is at {Describe(afterward)}, was at {Describe(before)}");

        return lines;
    }

    private static string DescribeAll(Dictionary<string, Rect> places) =>
        string.Join(", ", places.Select(entry => entry.Key + " " + Describe(entry.Value)));

    // How far a span from start to end has to move to lie between low and high; a span longer than that
    // room is lined up with low.
    private static double OntoScreen(double start, double end, double low, double high) =>
        end - start > high - low
            ? low - start
            : System.Math.Clamp(0, low - start, high - end);

    private static string Describe(Rect rect) => $"{rect.X:0},{rect.Y:0} {rect.Width:0} x {rect.Height:0}";

    /// <summary>
    /// Rectangles without a width never match, which makes an empty intersection count as outside.
    /// </summary>
    private static bool Near(Rect a, Rect b, double across, double down) =>
        a.Width > 0 && b.Width > 0 && System.Math.Abs(a.X - b.X) <= across && System.Math.Abs(a.Width - b.Width) <= across
        && System.Math.Abs(a.Y - b.Y) <= down && System.Math.Abs(a.Height - b.Height) <= down;

    // Where a window's panel is on the screen, in the player's window. Null when it isn't shown as one.
    private static Rect? PanelOnScreen(Window main, Window window)
    {
        var pane = SingleWindow.PaneOf(window);
        // A missing pane, or one not laid out yet with no width, means the window is not shown as
        // a panel.
        if (pane is null || pane.Bounds.Width <= 0)
            return null;
        // The pane's corner in the player's client coordinates, added to the player's screen place
        // to give screen coordinates.
        var origin = pane.TranslatePoint(new Point(0, 0), main);
        return origin is not { } point ? null
            : new Rect(Placement.Left(main) + point.X, Placement.Top(main) + point.Y, pane.Bounds.Width, pane.Bounds.Height);
    }

    // Minimizes the player and restores it, checking the other visible windows go and come back with it.
    private static async Task<List<string>> CheckMinimizeAsync(Window main)
    {
        var lines = new List<string>();
        // Captured before minimizing, so the same windows are checked both for going away and for
        // coming back.
        var others = main.OwnedWindows.Where(window => window.IsVisible).ToList();
        main.WindowState = WindowState.Minimized;
        await Task.Delay(TimeSpan.FromSeconds(3));
        foreach (var window in others)
        {
            var gone = !IsOnScreen(window);
            lines.Add($"{(gone ? "ok" : "MISMATCH")} player minimized: {window.Title} {(gone ? "went too" : "stayed up")}");
        }

        main.WindowState = WindowState.Normal;
        await Task.Delay(TimeSpan.FromSeconds(3));
        lines.Add((IsOnScreen(main) ? "ok" : "MISMATCH") + " player restored: " + main.Title);
        foreach (var window in others)
        {
            var back = IsOnScreen(window);
            lines.Add($"{(back ? "ok" : "MISMATCH")} player restored: {window.Title} {(back ? "came back" : "didn't come back")}");
        }

        return lines;
    }

    // Asks the native window when there is one: visible and not miniaturized. Otherwise goes by Avalonia's
    // own visibility and window state.
    private static bool IsOnScreen(Window window) =>
        window.TryGetPlatformHandle() is IMacOSTopLevelPlatformHandle handle && handle.NSWindow is var native && native != System.IntPtr.Zero
            ? ObjC.SendBool(native, "isVisible") && !ObjC.SendBool(native, "isMiniaturized")
            : window.IsVisible && window.WindowState != WindowState.Minimized;

    /// <summary>
    /// Each pair is width then height for the visuals window, mixing wide, tall and small shapes.
    /// </summary>
    private static readonly (double Width, double Height)[] Sizes = { (820, 560), (700, 900), (1000, 420), (500, 1000), (860, 480) };

    private static readonly string[] SkinsToCheck =
        new[] { "Linework", "Verdes", "Glass", "Neon", "Studio", "Lucent" };

    private static async Task<(bool Ok, string Line)> SettleAsync(Window visuals, string label)
    {
        (bool Ok, string Line) result = (false, string.Empty);

        // The geometry is read again every quarter second. It counts as settled once a reading is good
        // after the first few, and the last reading is kept when none is.
        for (var attempt = 0; attempt < 24; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(0.25));
            result = Check(visuals, label);
            // Early good readings are not trusted, because the layout can still be moving just
            // after a size change.
            if (result.Ok && attempt >= 3)
                break;
        }

        return result;
    }

    /// <summary>
    /// Whether the visuals' view has a size and lies inside its window, and where it lies: the
    /// place the native drawing surface is put at.
    /// </summary>
    private static (bool Ok, string Details) Geometry(VisualizerHost view)
    {
        var window = TopLevel.GetTopLevel(view);
        var at = window is null ? null : view.TranslatePoint(new Point(0, 0), window);
        var size = view.Bounds.Size;
        // Half a point of slack on the right and bottom allows for rounding of fractional sizes.
        bool inside = at is { } point && window is not null && point.X >= 0 && point.Y >= 0
            && point.X + size.Width <= window.Bounds.Width + 0.5 && point.Y + size.Height <= window.Bounds.Height + 0.5;
        return (size.Width > 0 && size.Height > 0 && inside,
            $"{size.Width:0}x{size.Height:0} at {(at is { } p ? $"{p.X:0},{p.Y:0}" : "nowhere")} in a {window?.Bounds.Width:0}x{window?.Bounds.Height:0} window");
    }

    private static (bool Ok, string Line) Check(Window visuals, string label)
    {
        // Only the first visualizer host in the window's visual tree is measured.
        var metal = visuals.GetVisualDescendants().OfType<VisualizerHost>().FirstOrDefault();
        if (metal is null)
            return (false, $"MISMATCH {label}: no Metal view in the visuals window");

        (var ok, var details) = Geometry(metal);
        return (ok, $"{(ok ? "ok" : "MISMATCH")} {label}: {details}");
    }
}
