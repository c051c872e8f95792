using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;

using Lucent.Mac.Stores;
using Lucent.Mac.Windows;
using Lucent.Settings;
using Lucent.Stores;

namespace Lucent.Mac;

/// <summary>
/// Bandcamp and Beatport: file your downloads into the library, sign in to
/// Bandcamp and sync your collection, and see what's happening. Only one of
/// these windows is open at a time.
/// </summary>
public partial class StoreWindow : Window
{
	private static StoreWindow? _instance;

	private readonly StoreService _service;
	private readonly AppSettings _settings;
	private IReadOnlyList<BandcampPurchase>? _firstSync;

	public StoreWindow()
	{
		InitializeComponent();
		Chrome.UseLucentFrame(this);
		// The parameterless constructor exists so the previewer can draw the
		// window without the player behind it.
		_service = null!;
		_settings = null!;
	}

	internal StoreWindow(StoreService service, AppSettings settings) : this()
	{
		_service = service;
		_settings = settings;
		// The radio button whose Tag matches the saved format is checked; if none matches, none is
		// checked.
		foreach (var choice in FormatChoices.Children.OfType<RadioButton>())
			choice.IsChecked = (string?)choice.Tag == settings.BandcampFormat;

		_service.Changed += OnServiceChanged;
		// Unhooking from the service, which the player owns, keeps it from holding a closed
		// window; clearing the instance lets the next Open make a new one.
		Closed += (_, _) => { _service.Changed -= OnServiceChanged; _instance = null; };
		ShowState();
	}

	/// <summary>Opens the window, or brings it to the front if it's already
	/// open. The service belongs to the player; the window only shows it.</summary>
	public static void Open(Window owner, StoreService service, AppSettings settings)
	{
		if (_instance is not null)
		{
			_instance.Activate();
			return;
		}
		_instance = new StoreWindow(service, settings);
		_instance.Show(owner);
	}

	/// <summary>Shows what a sync would find, as if one had just been found --
	/// for taking a screenshot of the dialog without signing in to anything.</summary>
	internal void PreviewFirstSync(IReadOnlyList<BandcampPurchase> found) => AskAboutFirstSync(found);

	private void OnServiceChanged(object? sender, EventArgs e) => ShowState();

	private void ShowState()
	{
		BandcampImportSwitch.IsChecked = _settings.BandcampImport;
		BeatportImportSwitch.IsChecked = _settings.BeatportImport;
		WatchFolderText.Text = _service.WatchFolder;
		ToolTip.SetTip(WatchFolderText, _service.WatchFolder);
		MusicFolderText.Text = _service.MusicFolder;
		ToolTip.SetTip(MusicFolderText, _service.MusicFolder);

		bool signedIn = _service.IsSignedIn;
		// Signed in with no known username still shows a name instead of an empty one.
		AccountText.Text = signedIn ? $"Signed in as {_service.Username ?? "a Bandcamp fan"}" : "Not signed in";
		SignInButton.Content = signedIn ? "SIGN OUT" : "SIGN IN";
		SyncOptions.IsVisible = signedIn;
		SyncSwitch.IsChecked = _settings.BandcampSync;

		var progress = _service.Progress;
		bool syncing = _service.IsSyncing;
		SyncProgress.IsVisible = syncing;
		StopButton.IsVisible = syncing;
		SyncButton.IsEnabled = !syncing;
		// The prompt stays hidden while a sync runs and only shows when at least one purchase was
		// found.
		FirstSyncChoice.IsVisible = _firstSync is { Count: > 0 } && !syncing;

		if (progress is not null)
		{
			// Progress runs 0 to 1 to match the bar's Maximum; the item under way adds its
			// fraction, so 2 done of 4 with the third half done gives (2 + 0.5) / 4 = 0.625. A
			// zero total shows an empty bar instead of dividing by zero.
			SyncProgress.Value = progress.Total == 0
				? 0
				: (progress.Done + progress.CurrentProgress) / progress.Total;
			StatusText.Text = progress.Current.Length == 0
				? "Downloading…"
				: $"Downloading {progress.Done + 1} of {progress.Total}: {progress.Current}";
		}
		else
			StatusText.Text = _service.Status;
		StatusText.IsVisible = StatusText.Text.Length > 0;
	}

	private void OnImportSwitched(object? sender, RoutedEventArgs e)
	{
		_settings.BandcampImport = BandcampImportSwitch.IsChecked ?? false;
		_settings.BeatportImport = BeatportImportSwitch.IsChecked ?? false;
		ApplySettings();
	}

	private async void OnChooseWatchFolder(object? sender, RoutedEventArgs e)
	{
		string? folder = await ChooseFolderAsync("Choose the folder your browser downloads to", _service.WatchFolder);
		if (folder is not null)
		{
			_settings.DownloadsWatchFolder = folder;
			ApplySettings();
		}
	}

	private async void OnChooseMusicFolder(object? sender, RoutedEventArgs e)
	{
		string? folder = await ChooseFolderAsync("Choose where music from Bandcamp and Beatport goes", _service.MusicFolder);
		if (folder is not null)
		{
			_settings.StoreMusicFolder = folder;
			ApplySettings();
		}
	}

	private async Task<string?> ChooseFolderAsync(string title, string current)
	{
		var options = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
		if (Directory.Exists(current))
			options.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(current);
		var picked = await StorageProvider.OpenFolderPickerAsync(options);
		// A picked folder with no local path also gives null, which the callers treat as a cancel.
		return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
	}

	private void ApplySettings()
	{
		// Settings are saved before the service rereads them, and the window is redrawn last from
		// the service's new state.
		_settings.Save();
		_service.ApplySettings();
		ShowState();
	}

	private async void OnSignInOrOut(object? sender, RoutedEventArgs e)
	{
		if (_service.IsSignedIn)
		{
			// Signing out drops any unanswered prompt, so it can't be answered for a different
			// account later.
			_firstSync = null;
			_service.SignOut();
			ShowState();
			return;
		}

		bool ok = await _service.SignInAsync(this);
		if (!ok) return;
		ShowState();
		// First sign-in: has to know what to do about purchases already made.
		if (!_settings.BandcampSync)
			await FindFirstSyncAsync();
	}

	private void OnFormatChosen(object? sender, RoutedEventArgs e)
	{
		if (sender is RadioButton { Tag: string format })
		{
			_settings.BandcampFormat = format;
			_settings.Save();
		}
	}

	private async void OnSyncSwitched(object? sender, RoutedEventArgs e)
	{
		if (SyncSwitch.IsChecked != true)
		{
			_settings.BandcampSync = false;
			_settings.Save();
			return;
		}

		// Turning this on is deciding what to download, so ask first.
		SyncSwitch.IsChecked = false;
		await FindFirstSyncAsync();
	}

	private async void OnSyncNow(object? sender, RoutedEventArgs e)
	{
		if (_settings.BandcampSync)
			await _service.SyncNewAsync();
		else
			await FindFirstSyncAsync();
	}

	/// <summary>Looks for purchases in the collection that aren't in the
	/// library. If there are none, syncing starts; otherwise the user is asked
	/// what to do about them.</summary>
	private async Task FindFirstSyncAsync()
	{
		// Sync now is disabled while the collection is searched so a second search can't start
		// alongside this one.
		SyncButton.IsEnabled = false;
		var found = await _service.FindNewAsync();
		SyncButton.IsEnabled = true;
		// Null from the search means nothing can be offered, so the prompt is left as it was and
		// sync stays off.
		if (found is null)
			return;
		if (found.Count == 0)
			StartSyncing();
		else
			AskAboutFirstSync(found);
	}

	private void AskAboutFirstSync(IReadOnlyList<BandcampPurchase> found)
	{
		_firstSync = found;
		DownloadAllButton.Content = found.Count == 1 ? "Download it" : $"Download all {found.Count}";
		FirstSyncText.Text = found.Count == 1
			? "1 purchase in your collection isn't in your library. Download it now, or only sync purchases you make from now on?"
			: $"{found.Count} purchases in your collection aren't in your library. A whole collection can take a lot of space and time. " +
			  $"Download them all now, or only sync purchases you make from now on?";
		ShowState();
	}

	private async void OnDownloadAll(object? sender, RoutedEventArgs e)
	{
		var found = _firstSync;
		if (found is null)
			return;
		// Clearing the choice before the download starts hides the prompt, so a second click finds
		// null and returns instead of downloading the same list twice.
		_firstSync = null;
		StartSyncing();
		await _service.DownloadAsync(found);
	}

	private void OnOnlyNew(object? sender, RoutedEventArgs e)
	{
		var found = _firstSync;
		if (found is not null)
			_service.Skip(found);
		_firstSync = null;
		StartSyncing();
	}

	private void StartSyncing()
	{
		_settings.BandcampSync = true;
		_settings.Save();
		_service.ApplySettings();
		ShowState();
	}

	private void OnStop(object? sender, RoutedEventArgs e) => _service.Cancel();

	private void OnCloseButton(object? sender, RoutedEventArgs e) => Close();
}
