using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;

namespace Lucent.Mac.Windows;

/// A brief note shown over a control, which goes away on its own.
///
/// A popup, not overlaid content, so nothing in the live layout moves out from under the
/// user's mouse.
public static partial class Toast
{
    public static void Show(Control over, string text)
    {
        var popup = Open(over, Label(over, text));
        if (popup != null)
        {
            // Only a popup that actually opened is given a close timer.
            CloseAfter(popup, TimeSpan.FromSeconds(2.5));
        }
    }

    public static Busy ShowBusy(Control over, string text)
    {
        var label = Label(over, text);
        // Starts at zero width and grows up to BarWidth through Busy.Update.
        var fill = new Border
        {
            Width = 0,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(1.5),
            Background = Brush(over, "AccentGradientBrush") ?? Brush(over, "AccentBrush"),
        };
        var bar = new Border
        {
            Width = Busy.BarWidth,
            Height = 3,
            Margin = new Thickness(0, 8, 0, 0),
            CornerRadius = new CornerRadius(1.5),
            Background = Brush(over, "HairlineBrush"),
            Child = fill,
        };

        var content = new StackPanel
        {
            Children =
            {
                label,
                bar,
            },
        };

        // The popup may be null if opening failed; Busy still takes text updates, and Close does
        // nothing.
        return new Busy(Open(over, content), label, fill);
    }

    /// <summary>
    /// Looked up from the control, so the theme variant currently in effect on it is used.
    /// </summary>
    private static IBrush? Brush(Control over, string key) =>
        over.TryFindResource(key, over.ActualThemeVariant, out var found)
            ? found as IBrush
            : null;

    private static TextBlock Label(Control over, string text) =>
        new()
        {
            Text = text,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 320,
            TextAlignment = TextAlignment.Center,
            Foreground = Brush(over, "TextBrush") ?? Brushes.White,
        };

    private static Popup? Open(Control over, Control content)
    {
        try
        {
            // One note on screen at a time.
            if (s_shown != null)
            {
                // Only the previous note is hidden here; its logical parent is left as it is.
                s_shown.IsOpen = false;
            }
            // The earlier note's timer is dropped as well, so it can't close this one.
            s_closing?.Dispose();
            s_closing = null;

            // Against the window that's actually shown: a panel has no popup target of its own.
            over = SingleWindow.Shown(over);

            var raised = new Border
            {
                Padding = new Thickness(16, 10),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Background = Brush(over, "SurfaceRaisedBrush") ?? Brushes.Black,
                BorderBrush = Brush(over, "AccentBrush"),
                BoxShadow = BoxShadows.Parse("0 2 16 0 #66000000"),
                Child = content,
            };

            // Nothing in here may take input.
            var popup = new Popup
            {
                PlacementTarget = over,
                Placement = PlacementMode.Center,
                IsLightDismissEnabled = false,
                IsHitTestVisible = false,
                Focusable = false,
                Child = new Border
                {
                    Padding = new Thickness(12),
                    Child = raised,
                },
            };

            ((ISetLogicalParent)popup).SetParent(over);

            // Stored before opening so that later notes and Busy.Close can tell whether this is
            // still the current note.
            s_shown = popup;
            popup.IsOpen = true;
            return popup;
        }
        catch (Exception)
        {
            // On any failure nothing counts as shown, and the caller gets null.
            s_shown = null;
            return null;
        }
    }

    /// The note on screen, if any.
    private static Popup? s_shown;

    /// Disposed before the next note opens, or it would hide whatever replaced this one.
    private static Timer? s_closing;

    private static void CloseAfter(Popup popup, TimeSpan wait)
    {
        s_closing?.Dispose();
        // The timer fires on a pool thread, so the close is posted back to the UI thread.
        s_closing = new Timer(
            _ => Dispatcher.UIThread.Post(
                () => Close(popup),
                DispatcherPriority.Send),
            null,
            wait,
            Timeout.InfiniteTimeSpan);
    }

    private static void Close(Popup popup)
    {
        try
        {
            popup.IsOpen = false;
            ((ISetLogicalParent)popup).SetParent(null);
        }
        catch (Exception)
        {
        }

        // Cleared only if this is still the current note; a newer one is left alone.
        if (s_shown == popup)
        {
            s_shown = null;
        }
    }

    /// A toast that stays until told to go, for work that takes longer than ~2.5s.
    public sealed partial class Busy
    {
        /// The width the bar's fill is stretched across whole at 100%.
        internal const double BarWidth = 220;

        private readonly Popup? _popup;
        private readonly TextBlock _label;
        private readonly Border _fill;

        internal Busy(Popup? popup, TextBlock label, Border fill)
        {
            _popup = popup;
            _label = label;
            _fill = fill;
        }

        /// Change the note and where the progress bar has got to (0..1).
        public void Update(string text, double fraction)
        {
            _label.Text = text;

            // Values outside 0..1 are clamped, so 1.5 fills the whole 220 and -1 leaves it empty.
            _fill.Width = BarWidth * Math.Clamp(fraction, 0, 1);
        }

        public void Close()
        {
            // Does nothing once another note has replaced this one, so that note isn't closed.
            if (_popup != null && s_shown == _popup)
            {
                Toast.Close(_popup);
            }
        }
    }
}
