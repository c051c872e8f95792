using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Lucent.Layout;
using Lucent.Playlist;

namespace Lucent.Mac;

public partial class MainWindow
{
	/// <summary>
	/// A panel with its window, the border that frames it, its content and its styles.
	/// </summary>
	private sealed partial class Pane
	{
		/// <summary>
		/// Window is taken as non-null here, yet the property is nullable, so later code may clear
		/// or never set it; check it before use.
		/// </summary>
		public Pane(Window window, Border box, Control content, List<IStyle> styles, SizeToContent sizing)
		{
			// Hidden starts empty on every pane, so code that adds to it never meets null.
			Hidden = new List<Control>();
			Window = window;
			Box = box;
			Content = content;
			Styles = styles;
			Sizing = sizing;
		}

		public Window? Window { get; }
		public Border Box { get; }
		public Control Content { get; }
		/// <summary>The window's own title bar controls hidden while it is a pane, shown again when it goes back.</summary>
		public List<Control> Hidden { get; }
		public List<IStyle> Styles { get; }
		public SizeToContent Sizing { get; }
		/// <summary>
		/// Wanted is the only settable member; the rest stay fixed once the pane is built.
		/// </summary>
		public Size Wanted { get; set; }
	}

	/// <summary>
	/// One press on a panel: the panel, its key and where the press started, whether it has
	/// begun to move, and the target it is over.
	/// </summary>
	private sealed class PanelDrag(Pane pane, string key, Point start)
	{
		public Pane Pane { get; } = pane;
		public string Key { get; } = key;
		public Point Start { get; } = start;
		/// <summary>
		/// Moving stays false until the press has begun to move, so a press released before then is
		/// not a drag.
		/// </summary>
		public bool Moving { get; set; }
		/// <summary>
		/// Target is null while the press is over no target.
		/// </summary>
		public string? Target { get; set; }
	}

	/// <summary>A grip's divider line and its edge.</summary>
	private sealed record GripFor(DividerLine Line, double Edge);

	/// <summary>
	/// One press on a divider grip: the grip, its line, where the press started, the offset
	/// it started from and the limits it may move between.
	/// </summary>
	private sealed record DividerDrag(Border Grip, DividerLine Line, Point Start, double From, double Least, double Most);

	/// <summary>
	/// The next-up row, and whether it starts a new round or repeats the current one.
	/// </summary>
	private sealed record UpNext(PlaylistEntry Entry, bool StartsNewRound, bool RepeatsCurrent);
}
