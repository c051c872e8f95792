using Lucent.Mac.Audio;

namespace Lucent.Mac;

// When Lucent plays other apps' audio as well, the volume slider moves the
// computer's own volume, since that is what the other apps are heard
// through. Otherwise it moves Lucent's own engine, as it always did.
public partial class MainWindow
{
	// Counts the player's timer ticks, so the computer's volume is read only
	// every fifth one: reading it is a conversation with the audio system
	// rather than a field.
	private int _computerVolumeTicks;

	// The last reading, once there has been one. The default device's name
	// goes too, so a change of device counts as a change.
	private (double Level, bool Muted, string Device)? _computerVolume;
	private bool _computerVolumeRead;

	private System.DateTime _computerVolumeReadAt;

	// Whether a read is outstanding, so a stretch where the audio system
	// doesn't answer straight away doesn't leave a pile of them all waiting
	// for the same answer.
	private bool _readingComputerVolume;

	// Counts the sets, so a read begun before the latest set can't land
	// afterwards with what the machine said before then, and undo it.
	private int _computerVolumeSets;

	// While Lucent plays other apps' audio and doesn't hold the output to
	// itself.
	private bool UsesComputerVolume =>
		_settings.ListenToOtherApps && !_settings.ExclusiveOutput;

	// Under remote control, only when the audio is heard here.
	private bool BarIsComputerVolume =>
		_remote is not null ? AppHeardHere : UsesComputerVolume;

	private bool AppHeardHere =>
		_remote?.State is { IsElsewhere: false } && _systemAudio is not null;

	// Lucent's own engine plays at full volume while the slider moves the
	// computer's volume, and at the slider's level otherwise.
	private void ApplyOwnVolume()
	{
		// With the slider moving the computer's volume, Lucent's engine stays at full so the two
		// don't multiply. Otherwise the saved volume is kept between 0 and 1.
		_player.Volume = UsesComputerVolume
			? 1f
			: (float)System.Math.Clamp(_settings.Volume, 0, 1);
	}

	// Keeps the slider where another app has taken the computer's volume,
	// while it isn't the one moving it.
	private void FollowComputerVolume()
	{
		if (!BarIsComputerVolume)
			return;

		// Read on every fifth tick, counted only while the slider shows the computer's volume.
		if (++_computerVolumeTicks % 5 == 0)
			ReadComputerVolume();
	}

	private async void ReadComputerVolume()
	{
		// A read already running is left to finish; the tick that found it running asks for
		// nothing.
		if (_readingComputerVolume)
			return;

		_readingComputerVolume = true;

		try
		{
			// The set count is noted before asking, to tell afterwards whether the slider moved in
			// the meantime.
			var sets = _computerVolumeSets;

			// Off the UI thread, since the audio system may take a moment to
			// answer.
			(double level, bool muted, string device)? read;
			try
			{
				read = await System.Threading.Tasks.Task.Run(static () => ReadComputerVolumeNow());
			}
			catch (System.Exception)
			{
				// A read the audio system fails is left for a later tick to try again.
				return;
			}

			// A slider dragged while it was being asked for would be drawn
			// back down where the read left it, until the next one.
			if (sets != _computerVolumeSets)
				return;

			// The first read always counts as a change, so the slider shows it even if it matches
			// the default.
			var changed = !_computerVolumeRead
				|| read != _computerVolume;

			_computerVolume = read;
			_computerVolumeRead = true;
			_computerVolumeReadAt = System.DateTime.UtcNow;

			// The slider may have stopped showing the computer's volume while the read was out,
			// and then it isn't redrawn.
			if (changed && BarIsComputerVolume)
				ShowVolume();
		}
		finally
		{
			// Cleared even when the read throws, so later ticks can read again.
			_readingComputerVolume = false;
		}
	}

	// The computer's volume, whether it's muted, and the default output's
	// name, read together, or null when the volume can't be read.
	private static (double level, bool muted, string device)? ReadComputerVolumeNow() =>
		ComputerVolume.Read() is var (level, muted)
			? (level, muted, SystemAudio.DefaultOutputName())
			: null;

	// Sets the computer's volume from the slider, and keeps the last reading
	// in step with it until the next read.
	private void SetComputerVolume(double level)
	{
		ComputerVolume.Set(level);
		// Counted here, so a read that was out at the time is thrown away when it lands.
		_computerVolumeSets++;

		// Before the first read there is nothing to update; afterwards the slider's level stands
		// in until the next read.
		if (_computerVolume is var (_, muted, device))
		{
			_computerVolume = (
				System.Math.Clamp(level, 0, 1),
				muted && level <= 0,
				device);
		}
	}
}
