using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.Layout;

namespace Lucent.Mac.Windows;

/// <summary>
/// The album list's copy of what the playlist does: centring the row that is
/// playing, gliding to it, and stepping aside when somebody is scrolling.
/// </summary>
public sealed partial class PlayingRowScroll
{
    private readonly ListBox _list;
    /// <summary>
    /// Counts down the rest of the hold after the listener's last scroll, then centres.
    /// </summary>
    private readonly DispatcherTimer _wait = new();
    /// <summary>Restarted with each glide, to anchor the frame clock's zero.</summary>
    private readonly Stopwatch _clock = new();
    /// <summary>The row being centred. Null for an unplayed album, which leaves the scroller alone.</summary>
    private System.Func<object?>? _row;
    /// <summary>
    /// Whether the next centring glides. A request that has to wait for the hold is set to glide.
    /// </summary>
    private bool _glide;
    /// <summary>When the listener's hand last moved the list. <c>MinValue</c> until it has.</summary>
    private System.DateTime _touchedAt = System.DateTime.MinValue;
    /// <summary>The list's scroller, found on the first centring.</summary>
    private ScrollViewer? _scroller;
    /// <summary>The glide in flight.</summary>
    private ScrollGlide? _glideNow;
    /// <summary>Bumped to stop a glide; a frame callback carrying an older number lets go.</summary>
    private int _glideNumber;
    /// <summary>True while this scroller has asked <see cref="Thumbnails"/> to leave covers empty mid-glide.</summary>
    private bool _holdingCovers;
    /// <summary>The clock the glide's <c>TimeSpan</c>s run against; see the handler's note.</summary>
    private TimeSpan? _frameZero;

    public PlayingRowScroll(ListBox list)
    {
        _list = list;
        // The listener's hand taking the list arrives here on its way down, so
        // a turn of the wheel, a press on the scroll bar or a navigation key
        // stops the glide and holds off rather than fighting it.
        list.AddHandler(InputElement.PointerWheelChangedEvent, (_, _) => Touched(), RoutingStrategies.Tunnel, handledEventsToo: true);
        // Only a press within a ScrollBar counts, so clicking a row does not hold off the glide.
        list.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if ((e.Source as Visual)?.FindAncestorOfType<ScrollBar>(includeSelf: true) is not null)
            {
                Touched();
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        list.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Only keys that move the list count; typing other keys leaves the glide running.
            if (e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End)
            {
                Touched();
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        _wait.Tick += (_, _) =>
        {
            // Stopped first so it fires once per wait.
            _wait.Stop();
            Center();
        };
    }

    /// <summary>
    /// Ask for the row to be brought into view once it has laid out. The row is
    /// read again when it lands, because a reorder or a switch of album may have
    /// put another row under the same request. Glides only when asked: opening
    /// the album you're already listening to should not animate.
    /// </summary>
    public void Show(System.Func<object?> row, bool glide)
    {
        _row = row;
        _glide = glide;
        Center();
    }

    /// <summary>The album emptied while its list was open; there is no row left to find.</summary>
    public void Forget()
    {
        _row = null;
        _wait.Stop();
        StopGlide();
    }

    private void Touched()
    {
        _touchedAt = System.DateTime.UtcNow;
        StopGlide();
        // A request still pending is put back into waiting for the new hold, unless the timer is
        // already counting down.
        if (_row is not null && !_wait.IsEnabled)
        {
            Center();
        }
    }

    private void Center()
    {
        // Null means nothing asked, or the row has already been placed.
        if (_row is null)
        {
            return;
        }
        // Someone scrolling the list is where they mean to be. Until the hold
        // after their last wheel turn, key or grab of the scroll bar has run
        // out, the request waits, and then glides.
        TimeSpan remaining = _touchedAt + ScrollGlide.HoldAfterUserScroll - System.DateTime.UtcNow;
        if (remaining > TimeSpan.Zero)
        {
            // A request that had to wait glides when it lands, rather than jumping under the
            // listener.
            _glide = true;
            _wait.Interval = remaining;
            _wait.Start();
            return;
        }
        // The row is read now rather than when it was asked for, since a
        // reorder may have moved it in the meantime.
        if (_list.IsEffectivelyVisible && _row() is { } item
            && (_scroller ?? (_scroller = _list.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault())) is { } scroller)
        {
            // A glide may be in flight toward the last row this centred on, and
            // jumping instead would then step to that stale spot on the first
            // frame of whatever glide starts here.
            StopGlide();
            double from = scroller.Offset.Y;
            bool glide = _glide;
            // Cleared before the move, so the scroll events this centring causes find nothing to
            // re-centre.
            _row = null;
            // Brings a row outside the realised range into a container, so it has a position to
            // measure.
            _list.ScrollIntoView(item);
            _list.UpdateLayout();
            if (!GlideTo(scroller, item, from, glide))
            {
                // The row's container isn't laid out yet; try again once
                // layout has run.
                Dispatcher.UIThread.Post(() => GlideTo(scroller, item, from, glide), DispatcherPriority.Loaded);
            }
        }
    }

    /// <summary>
    /// Centre the row in the viewport, smoothly if asked to. False when the row's
    /// container isn't laid out or visible yet, which is how the caller knows to
    /// try again after layout.
    /// </summary>
    private bool GlideTo(ScrollViewer scroller, object item, double from, bool glide)
    {
        // False when the row has no container, is hidden, or cannot be placed relative to the
        // scroller.
        if (_list.ContainerFromItem(item) is not { } container
            || !container.IsEffectivelyVisible
            || container.TranslatePoint(default, scroller) is not { } point)
        {
            return false;
        }

        // The row's top in the scroller's content is the current offset plus its place within the
        // viewport.
        double target = ScrollGlide.CenteredOffset(scroller.Offset.Y + point.Y, container.Bounds.Height,
            scroller.Viewport.Height, scroller.Extent.Height);

        // A list outside any top level has no frame clock to glide by, so it
        // jumps instead.
        if (glide && TopLevel.GetTopLevel(_list) is { } topLevel)
        {
            StopGlide();
            var plan = ScrollGlide.Between(from, target, scroller.Viewport.Height);
            _glideNow = plan;
            // ScrollIntoView has already jumped, so the offset is put back to where it started
            // before the glide runs from there.
            scroller.Offset = new Vector(scroller.Offset.X, from);
            // A long glide passes many rows; covers are held rather than
            // decoded along the way. See Thumbnails.Hold.
            if (plan.IsLong)
            {
                Thumbnails.Hold();
                _holdingCovers = true;
            }
            _clock.Restart();
            _frameZero = null;
            // Captured after the StopGlide above, so only a later stop or glide makes this glide's
            // frames let go.
            int number = _glideNumber;
            // Each frame places the offset by the time since the glide began.
            topLevel.RequestAnimationFrame(frame => OnFrame(topLevel, number, frame));
        }
        else
        {
            scroller.Offset = new Vector(scroller.Offset.X, target);
        }
        return true;
    }

    private void OnFrame(TopLevel topLevel, int number, TimeSpan frame)
    {
        // A newer number means this glide was stopped or replaced; returning here ends its frame
        // chain.
        if (number != _glideNumber || _scroller is not { } scroller)
        {
            return;
        }
        // The frame clock's zero is anchored on the first frame, backed off by
        // the time measured since the glide started.
        TimeSpan zero = _frameZero ??= frame - _clock.Elapsed;
        // Evaluated rather than stepped, so a frame the display skips costs the
        // glide nothing and an interrupted one cannot leave its offset behind.
        scroller.Offset = new Vector(scroller.Offset.X, _glideNow!.Value.At(frame - zero));
        if (!_glideNow.Value.IsDone(frame - zero))
        {
            topLevel.RequestAnimationFrame(next => OnFrame(topLevel, number, next));
        }
        else
        {
            StopGlide();
        }
    }

    /// <summary>
    /// Bumping the number is what stops a glide: its next callback finds it
    /// changed and lets go. Any hold on covers ends here too.
    /// </summary>
    private void StopGlide()
    {
        // Called on every stop, including when nothing is gliding, so numbers only ever rise.
        _glideNumber++;
        // Release is called only when this scroller has called Hold, so each Hold is matched by
        // exactly one Release.
        if (_holdingCovers)
        {
            _holdingCovers = false;
            Thumbnails.Release();
        }
    }
}
