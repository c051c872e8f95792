using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Lucent.Editor;
using Lucent.Editor.Plugins;
using Path = System.IO.Path;

namespace Lucent.Mac;

public partial class EditorWindow
{
	void OnPluginBrowserKeyDown(object? sender, KeyEventArgs e)
	{
		// A search box with text keeps Escape for itself, and the browser stays open.
		if (e.Key == Key.Escape && e.Source is not TextBox { Text.Length: > 0 })
		{
			// Escape shuts the browser, unless it comes from a search box that
			// still has text in it.
			PluginPopup.IsOpen = false;
			e.Handled = true;
			return;
		}

		// Arrow keys only move between rows when focus is on one of the plugin rows.
		if (e.Key is not (Key.Up or Key.Down)
			|| e.Source is not Button from)
			return;
		var rows = ShownPluginRows.ToList();
		var index = rows.IndexOf(from);
		if (index < 0)
			return;
		// Going past the last row is still marked handled, so focus stays on the bottom row rather
		// than leaving the list.
		var target = index + (e.Key == Key.Down ? 1 : -1);
		// Past the top row is the search box again, so going down then up takes
		// you back to where you were typing.
		if (target < 0)
			PluginSearchBox.Focus();
		else if (target < rows.Count)
		{
			rows[target].Focus(NavigationMethod.Directional);
			rows[target].BringIntoView();
		}
		e.Handled = true;
	}

	/// <summary>Opens the browser beside the Plugins button, scanning for VST3
	/// effects the first time round.</summary>
	async void OnPlugins(object? sender, RoutedEventArgs e)
	{
		if (!PluginHost.IsAvailable)
		{
			await MessageWindow.ShowAsync(this, "Lucent's plugin helper " + "(LucentPluginHost) is missing from the app, so plugins can't be used. " + "Reinstalling Lucent puts it back.", "Plugins");
			return;
		}
		if (_catalog == null)
		{
			var catalog = await Task.Run(PluginCatalog.Load);
			_catalog = catalog;
		}
		var loaded = _catalog;
		var unscanned = await Task.Run(loaded.FindUnscanned);
		// A scan that is cancelled or fails leaves the browser closed.
		if (unscanned.Count > 0 && !await ScanPluginsAsync(everything: false))
			return;
		// Checked again because _catalog may change while the awaits above are running.
		if (_catalog == null)
			return;
		ShowPluginBrowser((Control)sender!);
	}

	/// <summary>Opens the plugin browser beside the given control, once there's
	/// a catalogue of plugins to show in it.</summary>
	async Task ShowPluginBrowserAsync(Control under)
	{
		if (await EnsureCatalogAsync() != null)
			ShowPluginBrowser(under);
	}

	/// <summary>Loads the catalogue of plugins the first time, and scans any
	/// folders not looked in yet. Gives back nothing when plugins can't be used
	/// or the scan didn't finish.</summary>
	async Task<PluginCatalog?> EnsureCatalogAsync()
	{
		if (!PluginHost.IsAvailable)
		{
			await MessageWindow.ShowAsync(this, "Lucent's plugin helper " + "(LucentPluginHost) is missing from the app, so plugins can't be used. " + "Reinstalling Lucent puts it back.", "Plugins");
			return null;
		}
		if (_catalog == null)
		{
			var loaded = await Task.Run(PluginCatalog.Load);
			_catalog = loaded;
		}
		var catalog = _catalog;
		var unscanned = await Task.Run(catalog.FindUnscanned);
		if (unscanned.Count > 0 && !await ScanPluginsAsync(everything: false))
			return null;
		return catalog;
	}

	/// <summary>Looks for plugins — the ordinary folders at first, everything on
	/// a rescan — under a cancellable "Looking for VST3 plugins…" that both says
	/// it's working and lets you out of a sweep that's taking too long.</summary>
	async Task<bool> ScanPluginsAsync(bool everything)
	{
		var catalog = _catalog;
		if (catalog == null)
			return false;
		var finished = await RunBusyAsync("Looking for VST3 plugins…", (progress, token) => catalog.ScanAsync(everything, progress, token));
		if (finished)
		{
			var found = catalog.Plugins.Count;
			var message = found > 0 ? $"Found {found} VST3 effect{(found == 1 ? string.Empty : "s")}." : "No VST3 effects were found.";
			ShowStatus(message);
		}
		return finished;
	}

	/// <summary>Lets the writer point Lucent at a folder of plugins of their own.</summary>
	async Task AddPluginFolderAsync(Control under)
	{
		var catalog = _catalog;
		if (catalog == null)
			return;
		var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
		{
			Title = "Choose a folder with VST3 plugins in it",
		});
		// A folder without a local path, or a cancelled picker, changes nothing.
		var chosen = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
		if (chosen == null)
			return;
		catalog.AddFolder(chosen);
		// Saved before scanning, so the folder is kept even if the scan is cancelled.
		catalog.Save();
		if (await ScanPluginsAsync(everything: false))
			ShowPluginBrowser(under);
	}

	/// <summary>Says which plugin files couldn't be opened, so you're told
	/// what's wrong rather than it just not working.</summary>
	async Task ShowPluginFailuresAsync(IReadOnlyList<(string Path, string Reason)> failures)
	{
		var lines = failures.Take(12).Select(f => "• " + Path.GetFileName(f.Path) + ": " + f.Reason);
		// At most twelve failures are listed; with 15, three are summed up as "…and 3 more."
		var more = failures.Count > 12 ? $"\n…and {failures.Count - 12} more." : string.Empty;
		await MessageWindow.ShowAsync(this, "These plugin files couldn't be loaded. Instruments, " + "and plugins built only for another kind of Mac (Intel or Apple silicon), " + "can't be used in the editor; others may need updating.\n\n" + string.Join("\n", lines) + more, "Plugins");
	}

	/// <summary>Opens a plugin and puts it at the end of the chain. The chain is
	/// a live signal, so this pauses and resumes playback around the change —
	/// otherwise the new plugin would play while nothing else had heard of it —
	/// and the plugins already in it comes first, since that's the order the
	/// sound goes through them.</summary>
	async Task AddPluginAsync(PluginInfo plugin)
	{
		var session = _session;
		if (session == null)
			return;
		// Paused before the host is opened, so the new plugin joins the chain only while nothing
		// is playing; each early return below has to resume with the same frame.
		var wasAt = PauseForChain();
		var audio = session.Audio;
		PluginHost? host = null;
		var opened = await RunBusyAsync("Opening " + plugin.Name + "…", (progress, token) =>
		{
			// Opened inside the busy task so its progress shows; a failure or a cancel leaves host
			// null and the chain as it was.
			host = OpenHost(plugin, null, audio, out _);
			return Task.CompletedTask;
		});
		if (!opened || host == null)
		{
			ResumeAfterChain(wasAt);
			return;
		}
		var slot = new ChainSlot(plugin, host);
		_chain.Add(slot);
		ShowInserts(true);
		// Resumed only after the slot is added and the chain redrawn, so playback restarts through
		// the new order.
		ResumeAfterChain(wasAt);
		ShowStatus(_chain.Count == 1 ? host.Name + " is open." : $"{host.Name} is open, number {_chain.Count} in the chain.");
		if (host.HasWindow)
			await ShowPluginWindowAsync(slot);
	}

	/// <summary>Opens a plugin for the sound's rate and channels and hands it
	/// the settings given, if any. settingsRefused says the plugin wouldn't take
	/// them; a plugin that went away over them throws instead.</summary>
	static PluginHost OpenHost(PluginInfo plugin, byte[]? settings, AudioBuffer audio, out bool settingsRefused)
	{
		settingsRefused = false;
		var host = PluginHost.Open(plugin, audio.SampleRate, audio.ChannelCount);
		if (settings != null)
		{
			try
			{
				host.SetSettings(settings);
			}
			catch (PluginException) when (!host.IsGone)
			{
				settingsRefused = true;
			}
		}
		return host;
	}

	void OnInsertsToggle(object? sender, RoutedEventArgs e) => ShowInserts(!PluginBar.IsVisible);

	/// <summary>Shows or folds away the insert chain, and says so in the
	/// settings so the rack stays as little or as much on screen as the writer
	/// likes across runs.</summary>
	void ShowInserts(bool show)
	{
		if (_settings.ShowInserts != show)
		{
			_settings.ShowInserts = show;
			_settings.Save();
		}
		InsertsToggle.IsChecked = show;
		PluginBar.IsVisible = show;
		ShowChain();
	}

	/// <summary>Draws the insert chain as a column of slots — a numbered cell for
	/// each plugin with its power, name and order beside it, then empty slots
	/// to add the next to, at least six slots in all.</summary>
	void ShowChain()
	{
		ChainPanel.Children.Clear();
		var slots = _chain.Slots;
		for (var i = 0; i < slots.Count; i++)
			ChainPanel.Children.Add(InsertSlot(slots[i], i, slots.Count));
		// Empty slots are added until there are at least six in all, and always at least one past
		// the last plugin; only that first empty slot says "Add plugin".
		for (var i = slots.Count; i < Math.Max(6, slots.Count + 1); i++)
			ChainPanel.Children.Add(EmptySlot(i, first: i == slots.Count));

		InsertsToggle.Content = slots.Count == 0 ? "Inserts" : $"Inserts ({slots.Count})";
		ChainBypassToggle.IsEnabled = slots.Count > 0;
		PluginApplyButton.IsEnabled = slots.Count > 0;
		// Counts slots that are on, for the "n of m are on" hint; the chain-wide bypass is shown
		// separately and doesn't change this count.
		var active = slots.Count(s => !s.IsBypassed);
		PluginHint.Text = slots.Count == 0
			? "Click an empty slot to add a VST3 plugin. Play then goes " + "through the slots from the top down."
			: _chainBypassed
				? "Bypassed: Play leaves the plugins out, to compare. Switch " + "Bypass off to hear them again."
				: slots.Count == 1
					? slots[0].Host.HasWindow
						? "Play goes through it, and changes in its window are heard as you make them (click its name " +
							"to bring the window back). Apply makes it part of the sound."
						: "This plugin has no window of its own, so it runs " + "with its standard settings. Play to hear it, " + "Apply to make it part of the sound."
					: "Play goes through them from the top down; " +
						(active == slots.Count ? "all are on" : $"{active} of {slots.Count} are on") + ". Apply makes the ones that are on part of the sound, as one step.";
	}

	/// <summary>One plugin's slot in the chain: a toggle to take it out of the
	/// sound, its name, which opens its own window, and arrows to move it
	/// earlier or later in the order.</summary>
	Control InsertSlot(ChainSlot slot, int index, int count)
	{
		var power = new ToggleButton { Theme = FindTheme("SlotPower"), IsChecked = !slot.IsBypassed };
		ToolTip.SetTip(power, "Switch it off to hear the chain without it (even while the preview plays). Apply leaves out plugins that are off.");
		power.Click += (_, _) =>
		{
			// Only this slot's power changes; the chain-wide bypass is kept separately and both
			// are checked during preview.
			slot.IsBypassed = power.IsChecked != true;
			ShowChain();
			ShowStatus(slot.IsBypassed ? slot.Host.Name + " is off." : slot.Host.Name + " is on.");
		};
		var name = new Button
		{
			Theme = FindTheme("SlotName"),
			Content = new TextBlock { Text = slot.Host.Name, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = ThemeBrush("TextBrush"), FontSize = 12 },
			Opacity = slot.IsBypassed ? 0.45 : 1
		};
		ToolTip.SetTip(name, slot.Host.HasWindow ? slot.Title + ": show its window" : slot.Title + " has no window of its own");
		name.Click += async (_, _) => await ShowPluginWindowAsync(slot);

		var number = SlotNumber(index);
		var arrows = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		// The arrows capture this row's index, so they are only right until the chain changes;
		// ShowChain rebuilds every row after each move.
		arrows.Children.Add(ChipButton("ChevronUpIcon", "Move it up, so the sound reaches it sooner", enabled: index > 0, () =>
		{
			MoveInChain(index, index - 1);
		}));
		arrows.Children.Add(ChipButton("ChevronDownIcon", "Move it down, so the sound reaches it later", enabled: index < count - 1, () => { MoveInChain(index, index + 1); }));
		arrows.Children.Add(ChipButton("CloseIcon", "Take it out of the chain (its settings are remembered)", enabled: true, async () => { await RemoveFromChainAsync(slot); }));

		DockPanel.SetDock(number, Dock.Left);
		DockPanel.SetDock(power, Dock.Left);
		DockPanel.SetDock(arrows, Dock.Right);
		var row = new DockPanel { LastChildFill = true };
		row.Children.Add(number);
		row.Children.Add(power);
		row.Children.Add(arrows);
		row.Children.Add(name);
		var border = new Border
		{
			Height = 34,
			CornerRadius = new CornerRadius(6),
			Padding = new Thickness(4, 0, 2, 0),
			Background = ThemeBrush("SurfaceRaisedBrush"),
			Margin = new Thickness(0, 0, 0, 4),
			BorderBrush = ThemeBrush(slot.IsBypassed ? "HairlineBrush" : "AccentBrush"),
			BorderThickness = new Thickness(1),
			Child = row
		};
		return border;
	}

	/// <summary>An empty slot in the chain: a click on it opens the plugin
	/// browser to fill it.</summary>
	Button EmptySlot(int index, bool first)
	{
		var row = new DockPanel();
		var number = SlotNumber(index);
		DockPanel.SetDock(number, Dock.Left);
		row.Children.Add(number);
		row.Children.Add(new TextBlock
		{
			Text = first ? "+  Add plugin" : string.Empty,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(4, 0, 0, 0)
		});
		var button = new Button { Theme = FindTheme("EmptySlot"), Content = row };
		ToolTip.SetTip(button, "Add a VST3 plugin at the end of the chain");
		button.Click += async (_, _) => await ShowPluginBrowserAsync(button);
		return button;
	}

	/// <summary>The number down the left of a slot, counting down the chain in
	/// the order the sound goes through it.</summary>
	TextBlock SlotNumber(int index) => new()
	{
		Text = (index + 1).ToString(),
		Width = 16,
		FontSize = 11,
		TextAlignment = TextAlignment.Center,
		VerticalAlignment = VerticalAlignment.Center,
		Foreground = ThemeBrush("FaintTextBrush")
	};

	/// <summary>A small icon button, as for the arrows that move a plugin
	/// earlier or later in the chain.</summary>
	Button ChipButton(string icon, string tip, bool enabled, Action click)
	{
		var button = new Button
		{
			Theme = FindTheme("ChipButton"),
			IsEnabled = enabled,
			Content = new Avalonia.Controls.Shapes.Path { Theme = FindTheme("LineIcon"), Data = ThemeIcon(icon) }
		};
		ToolTip.SetTip(button, tip);
		button.Click += (_, _) => click();
		return button;
	}

	/// <summary>Moves a plugin one place earlier or later in the chain. Playback
	/// is paused and resumed around it, so the new order is heard from where it
	/// was.</summary>
	void MoveInChain(int from, int to)
	{
		var wasAt = PauseForChain();
		_chain.Move(from, to);
		ShowChain();
		ResumeAfterChain(wasAt);
	}

	async Task RemoveFromChainAsync(ChainSlot slot)
	{
		// Looked up again by reference, since the slot may already have been taken out by another
		// path, such as a plugin that went away.
		var index = _chain.Slots.ToList().IndexOf(slot);
		if (index < 0)
			return;
		var wasAt = PauseForChain();
		_chain.RemoveAt(index);
		ShowChain();
		ResumeAfterChain(wasAt);
		// Closed after playback resumes, so saving and disposing don't hold up the sound.
		await CloseSlotsAsync(new[] { slot });
	}

	/// <summary>Brings a plugin's own window to the front.</summary>
	async Task ShowPluginWindowAsync(ChainSlot slot)
	{
		// A host that has gone isn't asked for its window, which would only fail again.
		if (!slot.Host.HasWindow || slot.Host.IsGone)
			return;
		// The editor's window number is handed over so the plugin window can be owned by the
		// editor.
		var owner = (nint)WindowNumber();
		try
		{
			// Shown off the UI thread: the first time can take a moment, and the
			// editor stays usable meanwhile.
			await Task.Run(() => slot.Host.ShowWindow(owner, slot.Host.Name + " - Lucent"));
		}
		catch (PluginException problem)
		{
			ShowPluginProblem(problem);
		}
	}

	/// <summary>Plays the whole chain, so the plugins in it are heard the way
	/// they will be applied. Without any loaded it's the ordinary playback.</summary>
	async void Play(int from, int to)
	{
		// With an empty chain, or while a tool's own preview is running, playback skips the
		// plugins altogether.
		if (_chain.Count == 0 || _toolPreview != null)
		{
			PlayFrom(from, to);
			return;
		}
		if (_session == null || IsBusy)
			return;
		// Bumped before anything is awaited, so every later call outdates this one.
		var request = ++_playRequests;
		StopPlayback();
		var slots = _chain.Slots.ToList();
		// Starting each plugin can take a moment, so it's done off the UI thread.
		IReadOnlyList<PreviewStage> stages;
		try
		{
			// Each slot's host is started off the UI thread; the bypass check is a closure read
			// per block, so switching the chain's bypass or a slot's power during a preview is
			// heard at once without a restart.
			stages = await Task.Run(() => slots.Select(slot => new PreviewStage(slot.Host, slot.Host.Start(offline: false).Generation, () => _chainBypassed || slot.IsBypassed)).ToList());
			// Play can be called again while plugins are still starting; the request counter makes
			// any earlier call that finishes late give up, so only the newest one starts playback.
			if (request != _playRequests)
				return;
			PlayFrom(from, to, source => _preview = new PluginPreviewProvider(source, stages, 1f));
		}
		catch (PluginException problem)
		{
			ShowPluginProblem(problem);
		}
	}

	void OnChainBypass(object? sender, RoutedEventArgs e) => SetChainBypassed(ChainBypassToggle.IsChecked == true);

	/// <summary>Switches the chain's bypass, which a preview that's playing
	/// follows as it goes.</summary>
	void SetChainBypassed(bool bypassed)
	{
		_chainBypassed = bypassed;
		ChainBypassToggle.IsChecked = bypassed;
		ShowChain();
		if (_chain.Count > 0)
			ShowStatus(bypassed ? "Bypassed: playing without the plugins." : "Playing through the plugins again.");
	}

	/// <summary>Stops for a change to the chain, remembering the frame when the
	/// music was going, so playback can carry straight on from it: changing a
	/// plugin is a tweak, not a reason to lose your place. It returns nothing to
	/// resume when nothing was playing.</summary>
	int? PauseForChain()
	{
		// When nothing of the chain is playing, or a tool preview owns the player, there's no
		// place to come back to, so null is returned and any chain preview is stopped.
		if (!_player.IsPlaying || _toolPreview != null)
		{
			StopPreview();
			return null;
		}
		// The frame is read before StopPlayback, since stopping may move or reset the position.
		var frame = _player.PositionFrame;
		StopPlayback();
		return frame;
	}

	/// <summary>Carries on playing through the chain from the frame it was
	/// stopped at, to where it was going or at least to that frame.</summary>
	void ResumeAfterChain(int? at)
	{
		if (at is { } to && _session != null)
			Play(to, Math.Max(_playTo, to));
	}

	/// <summary>Writes the plugins that are on into the sound as one step, over
	/// the selection (or all of it) plus room for the tail the chain rings on
	/// with, then remembers their settings.</summary>
	async void OnApplyPlugin(object? sender, RoutedEventArgs e)
	{
		var session = _session;
		if (session == null)
			return;
		var hosts = _chain.ActiveHosts;
		if (hosts.Count == 0)
		{
			ShowStatus("Every plugin in the chain is switched off, so there's nothing to apply.");
			return;
		}
		var selection = Selection;
		var audio = session.Audio;
		var start = selection.IsEmpty ? 0 : selection.Start;
		var length = selection.IsEmpty ? audio.Frames : selection.Length;
		// Room for the chain's tail, so a reverb's ring-out isn't cut off.
		var tail = (long)(PluginEffect.MaxTail.TotalSeconds * audio.SampleRate);
		// The tail is clamped to the end of the sound, so the range never runs past the last
		// frame; with no selection it covers the whole sound and the tail adds nothing.
		var extended = new FrameRange(start, (int)Math.Min(length + tail, audio.Frames - start));
		// The effect is given the unextended length, and the extended range is the one written
		// over.
		await ApplyAsync(new PluginEffect(hosts, length), extended, selection);
		// Settings are saved after applying, so what's remembered matches what went into the
		// sound.
		await SavePluginSettingsAsync(_chain.Slots.ToList());
	}

	/// <summary>Remembers each plugin's settings for the next time it's opened;
	/// one that's gone, or can't say, keeps what was saved before.</summary>
	async Task SavePluginSettingsAsync(IReadOnlyList<ChainSlot> slots)
	{
		// Hosts that have gone are skipped, so their previously saved settings stay as they were.
		foreach (var slot in slots.Where(s => !s.Host.IsGone))
		{
			try
			{
				var settings = await Task.Run(slot.Host.GetSettings);
				PluginCatalog.SaveSettings(slot.Plugin, settings);
			}
			catch (PluginException problem)
			{
				// One plugin failing doesn't stop the others' settings being saved.
				ShowPluginProblem(problem);
			}
		}
	}

	/// <summary>Closes every plugin in the chain — its window closes with it —
	/// and empties it.</summary>
	async Task ClosePluginAsync()
	{
		if (_chain.Count == 0)
			return;
		// The preview is stopped before the chain is emptied, so it can't pull audio through hosts
		// about to be disposed.
		StopPreview();
		var slots = _chain.Clear();
		ShowChain();
		await CloseSlotsAsync(slots);
	}

	async Task CloseSlotsAsync(IReadOnlyList<ChainSlot> slots)
	{
		// Each one's settings are kept for the next run, so they're asked for
		// before it's closed.
		await SavePluginSettingsAsync(slots);
		await Task.Run(() =>
		{
			foreach (var slot in slots)
				slot.Host.Dispose();
		});
	}

	/// <summary>Closes the chain without waiting, for when the app is going
	/// away; each plugin's settings are still saved first, on a background
	/// thread.</summary>
	void ClosePluginInBackground()
	{
		// The chain is emptied at once on the UI thread; the background task works only on the
		// returned copy.
		var slots = _chain.Clear();
		Task.Run(() =>
		{
			foreach (var slot in slots)
			{
				try
				{
					if (!slot.Host.IsGone)
						PluginCatalog.SaveSettings(slot.Plugin, slot.Host.GetSettings());
				}
				catch (PluginException)
				{
				}
				slot.Host.Dispose();
			}
		});
	}

	/// <summary>Takes plugins that have gone out of the chain and lets them
	/// go.</summary>
	void ClosePluginIfGone()
	{
		// Only hosts that have gone are removed and disposed; their settings aren't saved, since
		// they can't be asked for them.
		var gone = _chain.RemoveGone();
		if (gone.Count == 0)
			return;
		ShowChain();
		foreach (var slot in gone)
			slot.Host.Dispose();
	}

	/// <summary>Puts a plugin's problem in the status line. If a plugin in the
	/// chain has gone, it's taken out of the chain there and then, and the
	/// problem is shown in a message too.</summary>
	void ShowPluginProblem(PluginException problem)
	{
		ShowStatus(problem.Message);
		// A message window is shown only when a plugin actually went away; other problems stay in
		// the status line.
		if (_chain.Slots.Any(s => s.Host.IsGone))
		{
			ClosePluginIfGone();
			// Not awaited, so the caller carries on while the message is up.
			MessageWindow.ShowAsync(this, problem.Message, "Plugins");
		}
	}

	void StopPreview()
	{
		if (_preview != null)
			StopPlayback();
	}

	/// <summary>Clears up after a preview through the chain has stopped, and
	/// shows the plugin problem that stopped it, if there was one.</summary>
	void ShowPreviewStopped()
	{
		// The error is read before _preview is cleared, since the provider isn't reachable
		// afterwards.
		var error = _preview?.Error;
		_preview = null;
		_previewThrough = null;
		if (error is PluginException problem)
			ShowPluginProblem(problem);
	}
}
