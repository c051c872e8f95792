using Lucent.Editor.Effects;

namespace Lucent.Editor.Plugins;

/// <summary>A plugin, or a chain of them, as an effect.</summary>
public sealed class PluginEffect : IAudioEffect
{
    private readonly IReadOnlyList<PluginHost> _hosts;
    private readonly int _selectionFrames;

    public PluginEffect(PluginHost host, int selectionFrames) : this([host], selectionFrames)
    {
    }

    /// <summary>The plugins to run, in the order they are used.</summary>
    public PluginEffect(IReadOnlyList<PluginHost> hosts, int selectionFrames)
    {
        // At least one plugin is needed: Description and Details read the first one.
        if (hosts.Count == 0)
        {
            throw new ArgumentException("There are no plugins to run.", nameof(hosts));
        }
        _hosts = hosts;
        _selectionFrames = selectionFrames;
    }

    public string Description => _hosts.Count == 1 ? _hosts[0].Name : $"Plugin chain ({_hosts.Count} plugins)";

    public string? Details => _hosts.Count == 1
        ? null
        : string.Join(" → ", _hosts.Select(h => h.Name));

    /// <summary>The longest tail a plugin may add. Past this the render is cut off: a plugin whose output never
    /// goes quiet must not hold the app for ever.</summary>
    public static readonly TimeSpan MaxTail = TimeSpan.FromSeconds(30);

    /// <summary>Below this a sample is silence for the purpose of deciding where a tail ends.</summary>
    private const float Quiet = 1f / 10000f;

    /// <summary>How many frames are handed to the plugins at a time.</summary>
    private const int BlockFrames = 16384;

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        var sampleRate = input.SampleRate;
        var channels = input.ChannelCount;
        // A plugin is handed the selection alone, followed by silence, so that a tail after the selection can be
        // heard and mixed back onto the music that follows it.
        var selectionFrames = Math.Min(_selectionFrames, input.Frames);
        // Each plugin's latency adds to the chain's, and one tail that is not finite makes the chain's not finite.
        int latency = 0;
        long selectionTailLength = 0;      // -1 once any plugin's tail is not finite.
        foreach (var host in _hosts)
        {
            // The flag passed here is not one this code explains; only the latency and tail are
            // used.
            var (hostLatency, tail, _) = host.Start(true);
            latency += Math.Max(0, hostLatency);
            // Once any tail is -1 the sum stays -1, however long the others are.
            selectionTailLength = selectionTailLength < 0 || tail < 0 ? -1 : selectionTailLength + tail;
        }

        // Past the selection the chain is handed silence. A finite tail is heard for its own length, and a tail that
        // is not finite or not reported is heard for as long as it keeps the level above quiet.
        var maxTail = (int)(MaxTail.TotalSeconds * sampleRate);
        // A reported tail of zero still gets up to ten seconds, because a plugin may report none
        // while still sounding. At 48000 Hz, MaxTail is 1440000 frames.
        var tailFrames = selectionTailLength < 0 ? maxTail
            : selectionTailLength == 0 ? Math.Min(maxTail, 10 * sampleRate)
            : (int)Math.Min(maxTail, selectionTailLength);
        var endless = selectionTailLength <= 0;
        // Only used to scale progress; an unending tail is guessed at one second, and progress is
        // capped at 0.99 anyway.
        var total = selectionFrames + (endless ? sampleRate : tailFrames) + latency;

        var output = new float[channels][];
        for (var c = 0; c < channels; c++)
        {
            output[c] = new float[selectionFrames + tailFrames];
        }

        var io = new float[channels][];
        for (var c = 0; c < channels; c++)
        {
            io[c] = new float[BlockFrames];
        }

        long offered = 0;       // Frames of input handed in so far, including the silence past the end.
        var emitted = 0;        // Frames of output received so far, after the latency.
        var quietFrames = 0;    // Frames of output after the selection that have been heard to be silent.
        // An unending or zero tail also stops after one full second of silence after the
        // selection; a finite tail runs its full length.
        while (emitted - selectionFrames < tailFrames && (!endless || quietFrames < sampleRate))
        {
            for (var c = 0; c < channels; c++)
            {
                var source = input.Channels[c];
                var dest = io[c];
                for (var i = 0; i < BlockFrames; i++)
                {
                    var src = offered + i;
                    // Past the selection the input is zeros, even where the clip goes on, so only
                    // the tail is heard over what follows.
                    dest[i] = src < selectionFrames ? source[src] : 0f;
                }
            }
            foreach (var host in _hosts)
            {
                host.Process(io, 0, BlockFrames);
            }
            // The output is read starting where the reported latency says it begins.
            for (var i = 0; i < BlockFrames; i++)
            {
                var o = offered + i - latency;
                // The first latency frames out are the plugins' delay, not sound, and are thrown
                // away.
                if (o < 0 || o >= output[0].Length)
                {
                    continue;
                }
                var level = 0f;
                for (var c = 0; c < channels; c++)
                {
                    var sample = io[c][i];
                    output[c][o] = sample;
                    level = Math.Max(level, Math.Abs(sample));
                }
                if (o >= selectionFrames)
                {
                    // Any loud frame starts the count again, so silence must be one unbroken
                    // second.
                    quietFrames = level < Quiet ? quietFrames + 1 : 0;
                }
            }
            offered += BlockFrames;
            // The cast is safe because the clamp keeps the value within the output length.
            emitted = (int)Math.Clamp(offered - latency, 0, output[0].Length);
            context.Report(Math.Min(0.99, offered / (double)total));
        }

        // The tail ends where the heard output does.
        var end = Math.Clamp(emitted - selectionFrames, 0, tailFrames);
        // Trailing samples too quiet to tell apart from silence are trimmed off.
        while (end > 0 && Loudest(output, selectionFrames + end - 1) < Quiet)
        {
            end--;
        }
        // The clip is never shortened; it is lengthened only when the tail runs past its end.
        var outputLength = Math.Max(input.Frames, selectionFrames + end);
        var resultChannels = new float[channels][];
        for (var c = 0; c < channels; c++)
        {
            // With no growth the input's own arrays are written into, so the input buffer is
            // changed as well as returned.
            var dest = outputLength == input.Frames ? input.Channels[c] : new float[outputLength];
            if (dest != input.Channels[c])
            {
                Array.Copy(input.Channels[c], dest, input.Frames);
            }
            // The selection is replaced by the processed sound, while the tail is added onto what
            // is already there.
            Array.Copy(output[c], dest, selectionFrames);
            for (var i = selectionFrames; i < selectionFrames + end; i++)
            {
                dest[i] += output[c][i];
            }
            resultChannels[c] = dest;
        }
        // Said afterwards rather than asked of beforehand, because a plugin can report no tail while still keeping sound back.
        if (outputLength - input.Frames >= sampleRate / 10)
        {
            context.Note = $"{Description}: done. Its tail made the sound " +
                $"{(outputLength - input.Frames) / (double)sampleRate:0.0} seconds longer. Ctrl+Z undoes it.";
        }
        context.Report(1);
        return new AudioBuffer(resultChannels, sampleRate);
    }

    private static float Loudest(float[][] audio, int frame)
    {
        var level = 0f;
        foreach (var channel in audio)
        {
            level = Math.Max(level, Math.Abs(channel[frame]));
        }
        return level;
    }
}
