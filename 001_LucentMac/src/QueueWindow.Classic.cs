/*
 * Swaps the queue window between its own layout and a classic-skin playlist frame, moving the same
 * two list views between their own panel and a grid laid over the skin's surface. Entering saves
 * the window's content, size, row templates and the lists' parent, so that leaving can put each
 * back. The frame, the surface and the event hooks are built once, on first use, and kept for
 * later switches.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Lucent.ClassicSkins;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

public partial class QueueWindow : ToolWindow
{
    /// <summary>
    /// Puts the queue in the classic skin's playlist window, the lists moved inside its frame with
    /// the skin's rows, or with no skin brings back Lucent's own look as it was.
    /// </summary>
    internal void SetClassicSkin(ClassicSkin? skin, double zoom)
    {
        if (skin is null)
        {
            // Leaving does nothing when the classic look is off, because the saved fields are only
            // filled on entering.
            if (!_classicOn) return;
            _classicOn = false;
            _classicLists!.Children.Clear();
            // Back in the places they came from, behind the note and the empty-queue hint.
            _listsHome!.Children.Insert(1, PlaylistView);
            _listsHome.Children.Insert(2, RemoteListView);
            PlaylistView.ItemTemplate = _lucentRow;
            RemoteListView.ItemTemplate = _lucentRemoteRow;
            PlaylistView.Classes.Remove("classic");
            RemoteListView.Classes.Remove("classic");
            Content = _lucentContent;
            Width = _lucentSize.Width;
            Height = _lucentSize.Height;
            return;
        }

        // This is built only once, so later calls just swap the skin and zoom, and no handler is
        // ever subscribed twice.
        if (_frame is null)
        {
            _frame = new ClassicPlaylistFrame(skin);
            _frame.Command += OnClassicCommand;
            _frame.ScrollRequested += ScrollTo;
            _frame.ResizeRequested += (width, height) =>
            {
                // The frame asks for a size in skin pixels, and multiplying by the surface's scale
                // turns it into window units.
                Width = width * _classicView!.Scale;
                Height = height * _classicView.Scale;
            };
            _classicView = new ClassicSurfaceView(_frame);
            _classicView.PointerWheelChanged += (_, e) => ScrollBy(e.Delta.Y > 0 ? -3 : 3);
            _classicLists = new Grid();
            _classicRoot = new Grid { Children = { _classicView, _classicLists } };
            SizeChanged += (_, _) => FollowWindowSize();
            PlaylistView.SelectionChanged += (_, _) => UpdateRunningTime();
            Activated += (_, _) => ShowClassicState(true);
            Deactivated += (_, _) => ShowClassicState(true);
        }
        _frame.Skin = skin;
        _classicView!.Zoom = zoom;

        // Saving only on the first entry means a skin change while classic is on cannot overwrite
        // Lucent's saved layout with the classic one.
        if (!_classicOn)
        {
            _classicOn = true;
            _lucentContent = Content;
            _lucentSize = new Size(Width, Height);
            _lucentRow = PlaylistView.ItemTemplate;
            _lucentRemoteRow = RemoteListView.ItemTemplate;
            _listsHome = (Panel)PlaylistView.Parent!;
            _listsHome.Children.Remove(PlaylistView);
            _listsHome.Children.Remove(RemoteListView);
            _classicLists!.Children.Add(PlaylistView);
            _classicLists.Children.Add(RemoteListView);
            PlaylistView.ItemTemplate = (IDataTemplate)Resources["ClassicQueueRow"]!;
            RemoteListView.ItemTemplate = (IDataTemplate)Resources["ClassicRemoteRow"]!;
            PlaylistView.Classes.Add("classic");
            RemoteListView.Classes.Add("classic");
            Content = _classicRoot;
        }
        FitClassic();
        UpdateRunningTime();
    }
}
