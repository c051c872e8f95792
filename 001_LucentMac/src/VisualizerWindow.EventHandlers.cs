using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lucent.Mac.Windows;
using Lucent.Settings;
using Lucent.Visualizer;

namespace Lucent.Mac
{
	/// <summary>
	/// The visualizer's own window, presented as a <see cref="ToolWindow"/>. While the window is
	/// full screen it offers a control to leave full screen.
	/// </summary>
	public partial class VisualizerWindow : ToolWindow
	{
		/// <summary>The auto cycle intervals the options menu offers, in seconds.</summary>
		internal static readonly int[] AutoCycleChoices = { 10, 15, 25, 45, 90, 180 };

		/// <summary>
		/// Gives 0.45 opacity when the count is zero and full opacity for any other count.
		/// </summary>
		public static readonly IValueConverter FaintWhenNone = new FuncValueConverter<int, double>(
			count => count == 0 ? 0.45 : 1.0);

		public static readonly IValueConverter StarTip = new FuncValueConverter<bool, string>(
			favorite => favorite ? "Remove from favorites" : "Favorite");

		/// <summary>How long the exit button stays after the pointer leaves it.</summary>
		private static readonly TimeSpan ExitButtonLinger = TimeSpan.FromSeconds(2.5);

		/// <summary>How long the window waits before first showing the exit button.</summary>
		private static readonly TimeSpan ExitButtonFirstShow = TimeSpan.FromSeconds(4);

		private void AvsMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// Toggles against the saved setting rather than the menu item's check state.
			ShowAvs(!_settings.AvsVisuals);

			// Player may be null, in which case the options state is not refreshed.
			Player?.ShowOptionsState();
		}

		private void ModernAvsMenuItem_Click(object sender, RoutedEventArgs e)
		{
			UseModernAvs(!_settings.ModernAvs);

			Player?.ShowOptionsState();
		}

		/// <summary>True while the window is full screen.</summary>
		private bool PlayerFullscreen() => _isFullscreen;

		private void Window_FullscreenChanged(object sender, AvaloniaPropertyChangedEventArgs e)
		{
			// The handler gets every property change on the window; only a change of WindowState
			// counts as entering or leaving full screen.
			if (e.Property == Window.WindowStateProperty)
				OnWindowStateChanged();
		}

		private void OnPlayerPresetNamesChanged(object sender,
		                                        IReadOnlyList<string> names)
		{
			// The names are stored before the rebuild so that BuildChoices works from the new
			// list.
			_presetNames = names;

			BuildChoices();
		}

		private void OnPlayerStatus(object sender, string message)
		{
			VisualizerStatus.Text = message;
			ToolTip.SetTip(VisualizerStatus, message);

			OnRecompileProblem(message);
		}

		private void OnVisualsDoubleClick(object sender, EventArgs e)
		{
			OnVisualsDoubleClicked();
		}

		private void Player_VisualsRightClicked(object sender, EventArgs e)
		{
		    ShowVisualsMenu();
		}

		private void OnPlayerPresetIndexChanged(object sender, int _)
		{
			ShowPreset();
		}

		private void OnPlayerFrameStats(object sender, FrameStats stats)
		{
			// The rate is rounded to a whole number, e.g. 59.7 fps at 1920 by 1080 with HDR shows
			// "60 fps · 1920 × 1080 · HDR".
			FrameRateText.Text = $"{stats.FramesPerSecond:0} fps · {stats.Width} × {stats.Height}"
			                     + (stats.Hdr ? " · HDR" : string.Empty);
		}

		/// <summary>While the picker is open, puts the focus in its search with the text selected.</summary>
		private void FocusPickerSearch()
		{
			// Does nothing while the picker is closed.
			if (PresetPopup.IsOpen)
			{
				SearchBox.Focus();
				SearchBox.SelectAll();
			}
		}

		private void PresetPickerButton_Click(object sender, RoutedEventArgs e)
		{
			KeepPickerOpenUnlessAsking();
		}

		/// <summary>True while the window is full screen.</summary>
		private bool FullscreenNow() => _isFullscreen;

		private void PresetPopup_Opened(object sender, EventArgs e) => UpdateExitButton();

		private void ExitButtonOut()
		{
			// Closes the exit popup only when _exitShowing is false; otherwise the button stays
			// up.
			if (!_exitShowing)
				_exitPopup.IsOpen = false;
		}

		private void ExitFullscreenButton_Click(object sender, RoutedEventArgs e)
		{
			// ToggleFullscreen flips the state, so without this check a click outside full screen
			// would enter it instead of leaving.
			if (_isFullscreen)
				ToggleFullscreen();
		}

		private void MilkDropMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ShowMilkDrop(!_settings.MilkDropVisuals);

			Player?.ShowOptionsState();
		}

		private void ModernMilkDropMenuItem_Click(object sender, RoutedEventArgs e)
		{
			UseModernMilkDrop(!_settings.ModernMilkDrop);

			Player?.ShowOptionsState();
		}
	}
}
