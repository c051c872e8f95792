using Lucent.Export;
using NAudio.Wave;

namespace Lucent.Editor.Stems;

/// <summary>Saves the stems of a song to a folder of their own - one file for each that was found, named for the song and the stem.</summary>
public static class StemFiles
{
    /// <summary>The folder these files are kept in when a song's are exported, beside it and named for it. A numbered name is returned if it turns out to be there already.</summary>
    public static string NewFolderFor(string sourcePath)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(sourcePath))!;
        string name = Path.GetFileNameWithoutExtension(sourcePath);
        string target = Path.Combine(folder, name + " stems");
        // This gives "song stems", then "song stems 2", "song stems 3", … without brackets,
        // skipping files as well as folders of those names.
        for (int i = 2; Directory.Exists(target) || File.Exists(target); i++)
        {
            target = Path.Combine(folder, $"{name} stems {i}");
        }

        return target;
    }

    /// <summary>Encodes each of these and saves them to <paramref name="folder"/>, one at a time, with <paramref name="progress"/> reported between 0 and 1 over them all.</summary>
    public static IReadOnlyList<string> Save(StemSet stems, string sourcePath, string folder, ExportOptions options, Action<double>? progress, CancellationToken cancellation)
    {
        Directory.CreateDirectory(folder);
        string name = Path.GetFileNameWithoutExtension(sourcePath);
        // Stems are saved in the order StemNames.All gives them, and missing ones are left out, so
        // progress is divided among only those that exist.
        var sources = StemNames.All.Where(source => stems[source] != null).ToList();
        var files = new List<string>();
        for (int i = 0; i < sources.Count; i++)
        {
            string source = sources[i];
            AudioBuffer buffer = stems[source]!;
            string path = Path.Combine(folder, $"{name} - {StemNames.Title(source)}{options.Extension}");
            // The loop index is copied so the progress callback uses this stem's own number.
            int done = i;
            // Each stem counts for an equal share of the progress: the second of four at half done
            // reports 0.375.
            ExportPipeline.Write(new AudioBufferSampleProvider(buffer), buffer.Frames, path, sourcePath, true, options, true, fraction => progress?.Invoke((done + fraction) / sources.Count), cancellation);
            // Tagging comes after the file is written, since it edits the saved file.
            NameInTitle(path, StemNames.Title(source));
            files.Add(path);
        }

        return files;
    }

    /// <summary>Puts the stem's name in brackets after the file's title tag, or, with no title, uses the file's name as its title, so that players show which stem it is. Any failure is ignored.</summary>
    static void NameInTitle(string path, string stem)
    {
        try
        {
            using var file = TagLib.File.Create(path);
            // With a title, "Song" becomes "Song (Vocals)"; with none, the file name is used, and
            // it already holds the stem's title.
            string title = string.IsNullOrWhiteSpace(file.Tag.Title) ? Path.GetFileNameWithoutExtension(path) : file.Tag.Title + " (" + stem + ")";
            file.Tag.Title = title;
            file.Save();
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>Plays a song's stems together, any number of them muted or soloed, so that they can be compared.</summary>
public sealed class StemMixer
{
    readonly AudioBuffer[] _stems;
    readonly bool[] _muted;
    readonly bool[] _soloed;

    public StemMixer(StemSet stems)
    {
        // Sources and _stems line up index for index, and both mute and solo flags are kept by
        // that same index.
        Sources = StemNames.All.Where(source => stems[source] != null).ToArray();
        _stems = Sources.Select(source => stems[source]!).ToArray();
        _muted = new bool[Sources.Count];
        _soloed = new bool[Sources.Count];
    }

    /// <summary>The stems available, in this order of preference.</summary>
    public IReadOnlyList<string> Sources { get; }

    /// <summary>The first stem's audio.</summary>
    public AudioBuffer First => _stems[0];

    /// <summary>The stem by its index in <see cref="Sources"/>.</summary>
    public AudioBuffer this[int index] => _stems[index];

    /// <summary>Whether the stem is muted.</summary>
    public bool IsMuted(int index) => _muted[index];

    /// <summary>Whether the stem is alone.</summary>
    public bool IsSoloed(int index) => _soloed[index];

    /// <summary>Mutes or unmutes the stem.</summary>
    public void SetMuted(int index, bool muted) => Volatile.Write(ref _muted[index], muted);

    /// <summary>Solos or unsolos the stem.</summary>
    public void SetSoloed(int index, bool soloed) => Volatile.Write(ref _soloed[index], soloed);

    /// <summary>Whether the stem is being heard at all, considering all the solos and mutes.</summary>
    public bool IsAudible(int index)
    {
        // Any solo overrides every mute: while something is soloed, only soloed stems are heard,
        // muted or not.
        var soloing = false;
        for (int i = 0; i < _soloed.Length; i++)
        {
            soloing |= Volatile.Read(ref _soloed[i]);
        }

        return soloing ? Volatile.Read(ref _soloed[index]) : !Volatile.Read(ref _muted[index]);
    }

    /// <summary>Which stems are being heard, as sources.</summary>
    public IReadOnlyList<string> Audible => Sources.Where((_, index) => IsAudible(index)).ToList();

    /// <summary>Plays the audible stems mixed together from frame <paramref name="from"/>, for as long as <paramref name="range"/> gives samples. A stem that is muted or unmuted is faded across one read, so there's no click.</summary>
    public ISampleProvider Through(ISampleProvider range, int from)
    {
        return new MixProvider(this, range, from);
    }

    /// <summary>The loudest sample in each of <paramref name="bins"/> equal spans of the audio, across all channels, at most 1.</summary>
    public static float[] Peaks(AudioBuffer audio, int bins)
    {
        var peaks = new float[bins];
        if (audio.Frames == 0)
        {
            return peaks;
        }

        for (int bin = 0; bin < bins; bin++)
        {
            // Bins split the frames evenly, and each takes at least one frame, so with more bins
            // than frames neighbouring bins may read the same frame.
            int from = (int)((long)audio.Frames * bin / bins);
            int to = Math.Max(from + 1, (int)((long)audio.Frames * (bin + 1) / bins));
            float highest = 0;
            foreach (var channel in audio.Channels)
            {
                // The channel's own length is checked, so a shorter channel only adds what it has.
                for (int i = from; i < to && i < channel.Length; i++)
                {
                    highest = Math.Max(highest, Math.Abs(channel[i]));
                }
            }

            peaks[bin] = Math.Min(1f, highest);
        }

        return peaks;
    }

    sealed class MixProvider : ISampleProvider
    {
        readonly StemMixer _mixer;
        readonly ISampleProvider _range;
        readonly float[] _gains;
        int _position;

        public MixProvider(StemMixer mixer, ISampleProvider range, int from)
        {
            _mixer = mixer;
            _range = range;
            _position = from;
            // Gains start at whatever is audible now, so the first read doesn't fade in.
            _gains = Enumerable.Range(0, mixer._stems.Length).Select(stem => mixer.IsAudible(stem) ? 1f : 0f).ToArray();
        }

        public WaveFormat WaveFormat => _range.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            // The range provider only sets how many samples there are and in what format; what it
            // wrote is cleared and replaced by the mix of stems.
            int read = _range.Read(buffer, offset, count);
            int channels = WaveFormat.Channels;
            int frames = read / channels;
            Array.Clear(buffer, offset, read);
            for (int stem = 0; stem < _mixer._stems.Length; stem++)
            {
                float from = _gains[stem];
                float to = _mixer.IsAudible(stem) ? 1 : 0;
                // Each new state is kept as the gain the next read starts from, so a change fades
                // across one read only.
                _gains[stem] = to;
                if (from == 0 && to == 0)
                {
                    continue;
                }

                var data = _mixer._stems[stem];
                for (int frame = 0; frame < frames; frame++)
                {
                    // The gain reaches its target on the last frame of the read: a fade in over 4
                    // frames goes 0.25, 0.5, 0.75, 1.
                    float gain = from + (to - from) * (frame + 1) / frames;
                    int index = _position + frame;
                    // Past a stem's end it adds nothing, while the others keep playing.
                    if (index >= data.Frames)
                    {
                        break;
                    }

                    for (int channel = 0; channel < channels; channel++)
                    {
                        buffer[offset + frame * channels + channel] += gain * data.Channels[channel][index];
                    }
                }
            }

            _position += frames;
            return read;
        }
    }
}
