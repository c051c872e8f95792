using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.Audio;
using Lucent.Layout;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Radio;
using Lucent.Streaming;
using Lucent.Video;
using BaseWindow = Avalonia.Controls.Window;

namespace Lucent.Mac;

/// <summary>
/// Intro-screenshot staging: arranges the player as it should look in the
/// image, without dialogs or flyouts. Also plays, steps through and describes
/// radio stations.
/// </summary>
public partial class MainWindow
{
	/// <summary>
	/// Drags the library's caption over the visuals and a divider aside, then
	/// saves the layout and opens it again, reporting what each step left.
	/// </summary>
	internal string PreviewRearrangeSingleWindow()
	{
		List<string> lines = new();
		Pane library = _paneArea is null ? null
		   : _panes.Values.FirstOrDefault(pane => KeyOf(pane) == "Library");
		// Reported rather than thrown, so the preview still ends with its log.
		if (library is null)
		{
			return "not a single window with the library";
		}
		Control caption = library.Content
		   .GetVisualDescendants().OfType<Control>().First(Chrome.GetIsCaption);
		Point InWindow(double x, double y)
		{
			// Falls back to pane-area coordinates when the two visuals share no tree.
			Point? spot = _paneArea.TranslatePoint(new Point(x, y), this);
			return spot ?? new Point(x, y);
		}
		Point stageMiddle = caption
		   .TranslatePoint(new Point(8, caption.Bounds.Height / 2), this).GetValueOrDefault();
		TileRect visuals = _laidOut.Places["Visuals"];
		// Held on the library's caption and dropped over the visuals.
		Point visualMiddle = InWindow(
			visuals.Left + visuals.Width / 2, visuals.Top + visuals.Height / 2);
		HeadlessWindowExtensions.MouseDown(this, stageMiddle, MouseButton.Left);
		// A first short move past the press lets the drag start before the pointer jumps to the
		// drop point.
		HeadlessWindowExtensions.MouseMove(
			this, new Point(stageMiddle.X + 20, stageMiddle.Y + 20));
		HeadlessWindowExtensions.MouseMove(this, visualMiddle);
		// Over the visuals, the drop is the visuals'; so is the outline.
		lines.Add($"outline over the visuals: {_swapOutline is not null
			   && Canvas.GetLeft(_swapOutline) == visuals.Left}");
		HeadlessWindowExtensions.MouseUp(this, visualMiddle, MouseButton.Left);
		// Runs queued UI work so the swap is in the settings before it's reported.
		Dispatcher.UIThread.RunJobs();
		lines.Add("swapped: " + string.Join(", ", _settings.SingleWindowSwaps
		   .Select(swap => string.Join("<>", swap))));
		// A line that carries panels is preferred, else any that doesn't run across.
		Border seams = _grips
		   .FirstOrDefault(entry => (entry.Tag as GripFor)?.Line?.Carries?.Count > 0)
		   ?? _grips.FirstOrDefault(
		   entry => (entry.Tag as GripFor)?.Line?.Across == false);
		if (seams?.Tag is GripFor grip)
		{
			DividerLine line = grip.Line;
			Point held = InWindow(line.Position, (line.Start + line.End) / 2);
			HeadlessWindowExtensions.MouseDown(this, held, MouseButton.Left);
			// Moved in two steps of 70 so the drag begins before the final position, 140 to the
			// right.
			HeadlessWindowExtensions.MouseMove(this, new Point(held.X + 70, held.Y));
			HeadlessWindowExtensions.MouseMove(this, new Point(held.X + 140, held.Y));
			HeadlessWindowExtensions.MouseUp(this, new Point(held.X + 140, held.Y), MouseButton.Left);
			Dispatcher.UIThread.RunJobs();
			lines.Add(
				$"line between {string.Join("+", line.Before)} and {string.Join("+", line.After)} moved to {string.Join(", ", _settings.SingleWindowDividers.Select(divider => divider.Offset.ToString("0")))}");
			// Measured now, before the settings round trip lays it out again.
			lines.Add("now: " + string.Join(", ", _laidOut.Places.Select(entry
			   => $"{entry.Key} {entry.Value.Left:0},{entry.Value.Top:0} {entry.Value.Width:0}x{entry.Value.Height:0}")));
		}
		else
		{
			lines.Add("no line to drag");
		}
		// The dragged state, read before the save below lays it out again.
		string dragged = string.Join(", ", _laidOut.Places.Select(entry
		   => $"{entry.Key} {entry.Value.Left:0},{entry.Value.Top:0} {entry.Value.Width:0}x{entry.Value.Height:0}"));
		Lucent.Layout.SavedLayout stage = CurrentLayout("Rearranged");
		LeaveSingleWindow();
		Dispatcher.UIThread.RunJobs();
		OpenLayout(stage);
		Dispatcher.UIThread.RunJobs();
		// The window is set to a fixed 1600x900 and retiled, so the reopened layout can be
		// compared with the dragged one at the same size.
		Width = 1600;
		Height = 900;
		UpdateLayout();
		Retile(false);
		string reopened = _laidOut is null ? "none" : string.Join(", ", _laidOut.Places.Select(entry
		   => $"{entry.Key} {entry.Value.Left:0},{entry.Value.Top:0} {entry.Value.Width:0}x{entry.Value.Height:0}"));
		// Where the panels differ, the reopened places are listed so the difference can be seen.
		lines.Add($"saved layout opened again: single window {InSingleWindow}, same panels {dragged == reopened}"
		   + (dragged == reopened ? "" : $" ({reopened})"));
		UpdateLayout();
		return string.Join("\n", lines);
	}

	/// <summary>The audio being analyzed, for capturing the equalizer's bars.</summary>
	internal AudioCapture PreviewCapture => _player.Capture;

	/// <summary>
	/// Shows the player mid-playback: the clock, the seek bar, and the level
	/// meter one step on, without starting audio or the timer.
	/// </summary>
	internal void PreviewStep(TimeSpan position, float deltaTime)
	{
		TimeText.Text = TimeFormat.Format(position);
		// Set around the change so the seek bar's handler can tell this move from a user's drag
		// and doesn't seek.
		_updatingSeekBar = true;
		// Clamped so a position past the end doesn't set a value above the bar's maximum.
		SeekBar.Value = Math.Min(position.TotalSeconds, SeekBar.Maximum);
		_updatingSeekBar = false;
		_meter.Tick(deltaTime);
	}

	/// <summary>
	/// Shows the player mid-broadcast the way a running station does, without
	/// the stream: the song in the marquee, the caller's details, the time
	/// heard on the clock, and the level meter's sample.
	/// </summary>
	internal void PreviewStation(RadioStation station, string song, string details,
		TimeSpan heard)
	{
		_station = station;
		_radioList = [station];
		SetMarquee(song);
		TrackDetails.Text = details;
		TimeText.Text = TimeFormat.Format(heard);
		PlayStateIcon.Data = (Geometry) this.FindResource("PlaySmallIcon");
		PlayPauseIcon.Data = (Geometry) this.FindResource("PauseIcon");
		PlayPauseIcon.Margin = new Thickness(0);
		SeekBar.IsEnabled = false;
		_positionTimer.Stop();
		// Marks the player as staged, with the position timer stopped so the staged clock stays on
		// the heard time.
		_previewing = true;
		_meter.ShowSample();
		UpdateTrackFavoriteButton();
	}

	/// <summary>
	/// Shows the player as a station's custom transport has it, with thumb
	/// buttons in place of shuffle and loop.
	/// </summary>
	internal void PreviewThumbs(SongRating rating, string details)
	{
		TrackDetails.Text = details;
		ShuffleButton.IsVisible = RepeatButton.IsVisible = false;
		ThumbUpButton.IsVisible = ThumbDownButton.IsVisible = true;
		ThumbUpButton.IsChecked = rating == SongRating.Up;
		ThumbDownButton.IsChecked = rating == SongRating.Down;
	}

	internal void PreviewSkin(string skin)
	{
		_settings.Skin = skin;
		_settings.Theme = Themes.SkinManager.Find(skin).DefaultTheme;
		ApplyLook();
	}

	/// <summary>
	/// Shows the classic skin playing at the given position, shaded or full,
	/// with its toolbar only when full.
	/// </summary>
	internal void PreviewClassicSkin(TimeSpan position, bool shaded)
	{
		_settings.ClassicSkin = "Lucent Classic";
		ApplyClassicSkin();
		// Taken off again as the preview closes, so it isn't saved and the windows drawn after it
		// keep Lucent's own look.
		Closing += (_, _) => { _settings.ClassicSkin = null; ApplyClassicSkin(); };
		var player = _classicView.Player;
		player.PlayState = ClassicSkins.ClassicPlayState.Playing;
		player.Position = position;
		player.Duration = _current?.Track.Duration ?? TimeSpan.Zero;
		player.CanSeek = player.Duration > TimeSpan.Zero;
		player.IsShaded = shaded;
		_classicToolbar.IsVisible = !shaded;
		_classicView.Tick();
	}

	/// <summary>
	/// The Options page with the given tab showing, detached from its popup
	/// so a capture can draw it in a window of its own.
	/// </summary>
	internal Control TakeOptionsPanel(string tab)
	{
		ShowOptionValues();
		UpdateHdrHint();
		foreach (RadioButton button in OptionsPanel.GetLogicalDescendants()
		   .OfType<RadioButton>().Where(button => button.GroupName == "OptionsTab"))
		{
			// Only the tab's own radio button ends up checked, matching the single visible page
			// below.
			button.IsChecked = (string) button.Tag == tab;
		}
		GraphicsTab.IsVisible = tab == "Graphics";
		VisualsTab.IsVisible = tab == "Visuals";
		SoundTab.IsVisible = tab == "Sound";
		ThemeTab.IsVisible = tab == "Theme";
		UpdatesTab.IsVisible = tab == "Updates";
		LastfmTab.IsVisible = tab == "Lastfm";
		LibraryTab.IsVisible = tab == "Library";
		BuildSkinSwatches(Themes.ThemeManager.Find(_settings.Theme));
		BuildClassicSkinSwatches();
		// The panel is taken out of the popup because a control can have only one parent; the
		// caller owns it afterwards.
		Control panel = OptionsPopup.Child;
		OptionsPopup.Child = null;
		return panel;
	}

	internal Control TakeSourcesPanel()
	{
		UpdateSourcesPanel();
		Control panel = SourcesPopup.Child;
		SourcesPopup.Child = null;
		return panel;
	}

	/// <summary>The station directory, made on first use.</summary>
	public RadioDirectory RadioDirectory =>
		_radioDirectory ??= new RadioDirectory(StreamingHttp, RadioUserAgent);

	/// <summary>The station that's on.</summary>
	public RadioStation CurrentStation => _station;

	/// <summary>Whether a station is on and either tuning in or playing.</summary>
	public bool IsStationPlaying => _station != null && (_tuning != null || _player.IsPlaying);

	private static string RadioUserAgent => "Lucent/" + AppInfo.Version;

	/// <summary>Raised whenever the station, its state or its favorite mark changes.</summary>
	public event EventHandler StationChanged;

	public void ShowRadio()
	{
		RadioWindow.Open(this, _settings);
	}

	/// <summary>
	/// Opens the station directly, or through the video player when the guide
	/// already knows it carries video, or when the direct attempt names an
	/// address that only the video player can play.
	/// </summary>
	private async Task<ILiveStream> TuneInAsync(RadioStation station,
	   CancellationToken cancel)
	{
		if (RadioGuide.HasVideo(_settings, station))
		{
			return await OpenThroughVideoPlayerAsync(station.StreamUrl, cancel);
		}
		try
		{
			return await OpenRadioStreamAsync(station, cancel);
		}
		catch (RadioProblem problem) when (problem.Address is { } payload)
		{
			// When the video player can't load, or the tune-in was cancelled, the original problem
			// is rethrown unchanged.
			if (VideoEngine.MayWork && !cancel.IsCancellationRequested)
			{
				return await OpenThroughVideoPlayerAsync(payload, cancel);
			}
			throw;
		}
	}

	/// <summary>
	/// Opens the station's own address. A network station that the directory
	/// doesn't list and that has no backup gets one more try, with a directory
	/// station of the same name at a different address.
	/// </summary>
	private async Task<RadioStream> OpenRadioStreamAsync(RadioStation station,
	   CancellationToken cancel)
	{
		try
		{
			return await RadioStream.OpenAsync(station.StreamUrl, RadioUserAgent,
				cancel, station.Codec);
		}
		catch (RadioProblem problem) when
		   (problem.Address == null && !station.IsFromDirectory
		   && station.Network != null && station.Backup == null
		   && !cancel.IsCancellationRequested)
		{
			// The twin must share the name, ignoring case, but have a different address; the same
			// address would only fail again. Only the first twenty popular results are checked.
			RadioStation twin = (await RadioDirectory.SearchAsync(
			   new RadioQuery(station.Name, null, null, 0, RadioSort.Popular, 20, false),
			   cancel)).FirstOrDefault(candidate =>
				  string.Equals(candidate.Name, station.Name,
					  StringComparison.OrdinalIgnoreCase)
				  && candidate.StreamUrl != station.StreamUrl);
			if (twin == null)
			{
				throw;
			}
			return await RadioStream.OpenAsync(twin.StreamUrl, RadioUserAgent,
				cancel, twin.Codec);
		}
	}

	private static async Task<ILiveStream> OpenThroughVideoPlayerAsync(string address,
	   CancellationToken cancel)
	{
		try
		{
			VideoStream video = await Task.Run(
				() => VideoStream.OpenStation(address, RadioUserAgent), cancel);
			return video;
		}
		catch (NotSupportedException problem)
		{
			// A video player that can't be loaded is turned into a RadioProblem, so callers deal
			// with one kind of failure.
			throw new RadioProblem(
			   "This station needs Lucent's video player (libVLC), which couldn't be loaded.",
			   problem);
		}
	}

	private void StopStation()
	{
		// Cancelling first keeps a tune-in still under way from starting playback after the stop.
		_tuning?.Cancel();
		_tuning = null;
		_radioStream = null;
		_player.Close();
		ShowStationChange();
	}

	/// <summary>One step through the list the station was started within.</summary>
	private void StepStation(int step)
	{
		RadioStation station = _station;
		// With fewer than two stations there is nothing to step to, and an empty list would divide
		// by zero below.
		if (station == null || _radioList.Count < 2)
		{
			return;
		}
		int index = _radioList.ToList().FindIndex(candidate => candidate.Id == station.Id);
		int count = _radioList.Count;
		// An index of -1 means the station isn't in the list any more, so the step restarts at the
		// first entry. Adding count before the second modulo keeps a negative step in range: at
		// index 0 with step -1 and count 5, (-1 % 5 + 5) % 5 gives 4, the last entry.
		RadioStation next = _radioList[((index < 0 ? 0 : index + step) % count + count) % count];
		PlayStation(next, _radioList);
	}

	/// <summary>
	/// The live connection ended without being asked to. Stopping leaves the
	/// station selected and its reason posted, instead of a silent stream
	/// that nothing says is over.
	/// </summary>
	private void OnStationEnded()
	{
		// A reason already posted, such as a stream failure, is kept rather than replaced by this
		// general one.
		if (_radioProblem == null)
		{
			_radioProblem = "The station stopped sending. It may have gone off the air; press Play to try again.";
		}
		StopStation();
	}

	private void LeaveRadio()
	{
		if (_station == null)
		{
			return;
		}
		// Unlike StopStation, this clears the station and every piece of its artwork and schedule,
		// and leaves the player as it is.
		_tuning?.Cancel();
		_tuning = null;
		_station = null;
		_radioStream = null;
		_radioProblem = null;
		_radioLogo = null;
		_shownStationArtwork = null;
		_songCoverLookup?.Cancel();
		_songCoverFor = null;
		_songCover = null;
		_liveShow = null;
		_liveShowPicture = null;
		_liveShowCheckedAt = default;
		_stationTrack = null;
		StationChanged?.Invoke(this, EventArgs.Empty);
		UpdateTrackFavoriteButton();
	}

	/// <summary>Opens the address the station itself names for supporting it.</summary>
	public void OpenStationSupport(RadioStation station)
	{
		string address = FeaturedStations.SupportPage(station);
		if (address == null)
		{
			return;
		}
		try
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address)
			{
				UseShellExecute = true,
			});
		}
		catch (Exception error)
		{
			ShowError("Couldn't open the station's support page.", error);
		}
	}

	/// <summary>
	/// Saves the station's favorite mark; library views refresh through the
	/// same event playing does, since a favorite changes which stations they carry.
	/// </summary>
	public void SetStationFavorite(RadioStation station, bool favorite)
	{
		RadioGuide.SetFavorite(_settings, station, favorite);
		_settings.Save();
		UpdateTrackFavoriteButton();
		StationChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Renaming the station on now re-reads it, so the window stops calling it
	/// by the old name.
	/// </summary>
	public void RenameStation(RadioStation station, string name)
	{
		RadioStation renamed = RadioGuide.Rename(_settings, station, name);
		_settings.Save();
		if (_station?.Id == station.Id)
		{
			_station = renamed;
			ShowStation();
		}
		StationChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The station's own menu entries, at <paramref name="index"/> in the
	/// menu or at its end: a separator, the station's website and support
	/// page, and its schedule for today when there is one.
	/// </summary>
	public void AddStationItems(ItemsControl menu, int? index = null)
	{
		RadioStation station = _station;
		if (station == null)
		{
			return;
		}
		void Item(MenuItem item)
		{
			item.Tag = StationItemMark;
		}
		var items = new List<Control>
		{
			new Separator { Tag = StationItemMark },
		};
		var website = new MenuItem { Header = "Open the station's website" };
		Item(website);
		// Enabled only when the homepage passes the same check OpenStationWebsite makes, so the
		// entry never does nothing.
		website.IsEnabled = station.Homepage is { } page
		   && RadioGuide.IsStreamAddress(page);
		website.Click += (_, _) => OpenStationWebsite(station);
		items.Add(website);
		var support = new MenuItem { Header = "Support the station…" };
		Item(support);
		support.IsEnabled = FeaturedStations.SupportPage(station) != null;
		support.Click += (_, _) => OpenStationSupport(station);
		items.Add(support);
		// The schedule's entry: up to fourteen upcoming shows, and a link to
		// the full schedule where the station has one.
		IReadOnlyList<ScheduledShow> day = _liveShows?.Upcoming(station)
		   ?? Array.Empty<ScheduledShow>();
		string schedule = LiveShows.ScheduleAddress(station);
		if (day.Count > 0 || schedule != null)
		{
			var today = new MenuItem { Header = "Today's schedule" };
			Item(today);
			DateTimeOffset now = DateTimeOffset.Now;
			// At most fourteen shows are listed; a show that has already started reads "Now"
			// instead of its time.
			foreach (ScheduledShow show in day.Take(14))
			{
				string when = show.Start <= now
				   ? "Now" : show.Start.ToLocalTime().ToString("t",
			   System.Globalization.CultureInfo.CurrentCulture);
				today.Items.Add(new MenuItem
				{
					Header = new TextBlock { Text = when + "   " + show.Title },
					IsEnabled = false,
				});
			}
			if (schedule != null)
			{
				// The separator only appears between shows and the link, never above the link
				// alone.
				if (day.Count > 0)
				{
					today.Items.Add(new Separator());
				}
				var full = new MenuItem { Header = "Full schedule on the website" };
				full.Click += (_, _)
				   => OpenPage(schedule, "the station's schedule");
				today.Items.Add(full);
			}
			items.Add(today);
		}
		// An index past the end is clamped to it, so the entries are appended rather than inserted
		// out of range.
		int add = Math.Min(index ?? menu.Items.Count, menu.Items.Count);
		foreach (Control item in items)
		{
			// Incrementing after each insert keeps the entries in their listed order.
			menu.Items.Insert(add++, item);
		}
	}

	private void OpenPage(string address, string what)
	{
		try
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address)
			{
				UseShellExecute = true,
			});
		}
		catch (Exception error)
		{
			ShowError("Couldn't open " + what + ".", error);
		}
	}

	/// <summary>Opens the station's own website.</summary>
	public void OpenStationWebsite(RadioStation station)
	{
		if (station.Homepage is not { } address || !RadioGuide.IsStreamAddress(address))
		{
			return;
		}
		try
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address)
			{
				UseShellExecute = true,
			});
		}
		catch (Exception error)
		{
			ShowError("Couldn't open the station's website.", error);
		}
	}

	private void ShowStationChange()
	{
		ShowStation();
		UpdatePlayPauseButton();
		UpdatePosition();
		UpdateTrackFavoriteButton();
		StationChanged?.Invoke(this, EventArgs.Empty);
	}

	private void ShowStation()
	{
		RadioStation station = _station;
		if (station == null)
		{
			return;
		}
		string songName = _radioStream?.NowPlaying
		   ?? (_liveShow is { IsSong: true } show ? show.Title : null);
		string playing = songName ?? _liveShow?.Title;
		// While tuning in, the marquee says so rather than naming a song.
		string song = _tuning != null ? ($"Tuning in to {station.Name}…")
		   : (playing ?? station.Name);
		// A song already on screen isn't set again.
		if (NowPlayingText.Text != song)
		{
			SetMarquee(song);
		}
		base.Title = (playing ?? station.Name) + TitleSuffix;
		TrackDetails.Text = StationDetails(station);
		ToolTip.SetTip(TrackDetails, _radioProblem ?? $"{station.Name}, live: {station.StreamUrl}");
		// A cover is looked up only when the song changes, including to none.
		if (songName != _songCoverFor)
		{
			LookUpSongCover(station, songName);
		}
		// The artwork window is restaged only when the station, what's playing
		// or one of the pictures changes.
		string staged = $"{station.Id}\n{playing}\n{_radioLogo?.Length}\n{_songCover?.Length}\n{_liveShowPicture?.Length}";
		if (staged != _shownStationArtwork)
		{
			_shownStationArtwork = staged;
			(string artist, string title) = SplitSong(playing);
			ArtworkWindow.ShowRemote(new RemoteTrack(station.Id, title ?? station.Name,
			   artist ?? string.Empty, station.Name, TimeSpan.Zero, null, null, null,
			   null), _songCover ?? _liveShowPicture ?? _radioLogo);
		}
	}

	private string StationDetails(RadioStation station)
	{
		// A posted problem replaces all other details until it's cleared.
		string problem = _radioProblem;
		if (problem != null)
		{
			return problem;
		}
		ILiveStream stream = _radioStream;
		if (stream is { IsBuffering: true })
		{
			return station.Name + (" · buffering…");
		}
		// The measured bitrate wins when positive; otherwise the station's listed rate is used,
		// and with neither the rate is left out.
		int kbps = _radioStream?.Bitrate is > 0 and var measured ? measured : station.Bitrate;
		string state = _player.IsPlaying ? "live" : (_tuning != null ? "connecting" : "stopped");
		string codec = _radioStream?.Codec is { } heard ? " " + heard : string.Empty;
		return kbps > 0
		   ? $"{station.Name} · {kbps} kbps{codec} · {state}"
		   : station.Name + (" · " + state);
	}
}
