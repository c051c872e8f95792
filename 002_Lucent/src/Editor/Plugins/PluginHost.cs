using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Lucent.Editor.Plugins;

/// <summary>
/// A plugin that's open, inside its own little program. Lucent talks to it over a pipe.
///
/// Sound is sent in blocks and the processed sound comes straight back on the same stream — so
/// there's no second connection to start, to break,
/// or to fail with a permissions error. And when the plugin dies, only this object notices:
/// the pipe breaks, Lucent puts the audio through unchanged, and the editor carries on.
///
/// One request at a time, and a timeout on every one of them. The timeout is what rescues the
/// case a pipe can't: a plugin that stops running without dying. The reply genuinely doesn't
/// come, so the wait gives up, the plugin is closed, and Lucent uses the audio unprocessed.
/// </summary>
public sealed class PluginHost : IDisposable
{
    private const int MaxFramesPerRequest = 16_384;
    private const int MaxPayloadBytes = 268_435_456;

    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ScanTimeout = TimeSpan.FromSeconds(30);

    private readonly Process _process;
    private readonly Stream _toHost;
    private readonly Stream _fromHost;
    private int _generation;
    private bool _gone;
    private readonly object _lock = new();
    private readonly byte[] _buffer = new byte[8];

    private PluginHost(Process process, PluginInfo plugin, int sampleRate, int channels)
    {
        _process = process;
        _toHost = process.StandardInput.BaseStream;
        _fromHost = process.StandardOutput.BaseStream;
        Plugin = plugin;
        Name = plugin.Name;
        SampleRate = sampleRate;
        Channels = channels;
    }

    /// <summary>Where the host program that runs a plugin lives: next to Lucent.</summary>
    public static string ExecutablePath =>
        Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "LucentPluginHost.exe" : "LucentPluginHost");

    /// <summary>Whether plugins can be used at all on this install.</summary>
    public static bool IsAvailable => File.Exists(ExecutablePath);

    /// <summary>The plugin this is. Use it to open it again.</summary>
    public PluginInfo Plugin { get; }

    /// <summary>The plugin's own name, if it gave us one — otherwise its file name.</summary>
    public string Name { get; private set; }

    public int SampleRate { get; }
    public int Channels { get; }

    /// <summary>Whether this plugin can show a window of its own.</summary>
    public bool HasWindow { get; private set; }

    /// <summary>The host's process id, for the support log.</summary>
    public int ProcessId => _process.Id;

    /// <summary>Whether the plugin has gone. Check this before handing it any more sound.</summary>
    public bool IsGone => _gone || HasExited();

    private enum PluginCommand : uint
    {
        Load = 1,
        Start = 2,
        Process = 3,
        ShowEditor = 4,
        HideEditor = 5,
        GetState = 6,
        SetState = 7,
        Quit = 8,
    }

    /// <summary>
    /// Opens a plugin in a fresh helper and returns once it's ready to process. This is the
    /// slow part — some plugins take a few seconds — so it has a generous timeout of its own.
    /// </summary>
    public static PluginHost Open(PluginInfo plugin, int sampleRate, int channels)
    {
        if (!IsAvailable)
            throw new PluginException(
                "The plugin helper (LucentPluginHost.exe) is missing from Lucent's folder. " +
                "Reinstalling Lucent puts it back.");

        var host = new PluginHost(StartHelper("--session"), plugin, sampleRate, channels);
        try
        {
            var payload = new PayloadWriter();
            payload.WriteString(plugin.Path);
            payload.WriteString(plugin.ClassId);
            payload.Write(sampleRate);
            payload.Write(channels);
            var reply = new PayloadReader(host.Request(PluginCommand.Load, payload.ToArray(), LoadTimeout));
            var reported = reply.ReadString();
            // Latency and tail from Load are read only to advance past them. Start reports them
            // again.
            reply.ReadInt32();
            reply.ReadInt64();
            host.HasWindow = reply.ReadByte() != 0;
            if (!string.IsNullOrWhiteSpace(reported)) host.Name = reported;
            return host;
        }
        catch
        {
            // Disposing here kills the helper so a failed load never leaves a process behind.
            host.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Starts (or restarts) the plugin, and returns how far behind the sound it is and the
    /// length of its tail, both in samples, along with the new generation.
    /// </summary>
    public (int LatencySamples, long TailSamples, int Generation) Start(bool offline)
    {
        var payload = new PayloadWriter();
        payload.Write(offline ? 1 : 0);
        lock (_lock)
        {
            var reply = new PayloadReader(Request(PluginCommand.Start, payload.ToArray(), CommandTimeout));
            var latency = reply.ReadInt32();
            var tail = reply.ReadInt64();
            // The generation is bumped only after a successful reply. A failed Start leaves
            // earlier generations valid, though the host will then be gone anyway.
            _generation++;
            return (latency, tail, _generation);
        }
    }

    /// <summary>
    /// Sends it sound and puts the processed sound back in its place, over the same stream.
    ///
    /// The sound goes in planar and comes back the same way, in blocks of at most
    /// <see cref="MaxFramesPerRequest"/> frames.
    /// </summary>
    /// <param name="generation">The generation this audio belongs to (from Start). A request
    /// that finds this has changed is refused, and nothing reaches the plugin after it has been
    /// restarted.</param>
    public bool Process(float[][] audio, int offset, int frames, int? generation = null)
    {
        if (audio.Length != Channels)
            throw new ArgumentException("The audio has the wrong number of channels.", nameof(audio));

        lock (_lock)
        {
            // Checked under the same lock Start holds while bumping the generation, so a block can
            // never slip in between a restart and the caller learning of it.
            if (generation is { } wanted && wanted != _generation) return false;

            // Each request carries at most MaxFramesPerRequest frames. For example, 40,000 frames
            // go as 16,384 + 16,384 + 7,232. If a later block fails, the earlier blocks have
            // already been overwritten in place.
            for (var position = 0; position < frames; position += MaxFramesPerRequest)
            {
                var count = Math.Min(MaxFramesPerRequest, frames - position);
                var planeBytes = count * sizeof(float);
                // Layout is a 4-byte frame count, then each channel's plane back to back. For 2
                // channels and 16,384 frames that is 4 + 2 × 65,536 = 131,076 bytes. The reply
                // carries the planes without the count.
                var body = new byte[4 + planeBytes * Channels];
                BitConverter.TryWriteBytes(body, count);

                for (var channel = 0; channel < Channels; channel++)
                {
                    MemoryMarshal.AsBytes(audio[channel].AsSpan(offset + position, count))
                        .CopyTo(body.AsSpan(4 + channel * planeBytes));
                }

                var received = Request(PluginCommand.Process, body, CommandTimeout);

                // A reply of any other size can't be split back into planes, so the helper is
                // treated as broken.
                if (received.Length != planeBytes * Channels)
                    throw Gone("sent back the wrong amount of audio");

                for (var channel = 0; channel < Channels; channel++)
                {
                    MemoryMarshal.Cast<byte, float>(received.AsSpan(channel * planeBytes, planeBytes))
                        .CopyTo(audio[channel].AsSpan(offset + position, count));
                }
            }

            return true;
        }
    }

    /// <summary>Opens the plugin's own window, parented to Lucent's.</summary>
    public void ShowWindow(nint owner, string title)
    {
        var payload = new PayloadWriter();
        payload.Write(owner);
        payload.WriteString(title);
        Request(PluginCommand.ShowEditor, payload.ToArray(), CommandTimeout);
    }

    /// <summary>Closes the plugin's window, keeping everything it was set to.</summary>
    public void HideWindow() => Request(PluginCommand.HideEditor, [], CommandTimeout);

    /// <summary>The plugin's whole current state — the save-file to keep.</summary>
    public byte[] GetSettings() => Request(PluginCommand.GetState, [], CommandTimeout);

    /// <summary>Puts a saved state back into the plugin.</summary>
    public void SetSettings(byte[] settings) => Request(PluginCommand.SetState, settings, CommandTimeout);

    public void Dispose()
    {
        if (!_gone && !HasExited())
        {
            try
            {
                // Bounded: if a request is stuck, don't wait on it forever.
                if (Monitor.TryEnter(_lock, TimeSpan.FromSeconds(5)))
                {
                    try { if (!_gone) WriteRequest(PluginCommand.Quit, []); }
                    finally { Monitor.Exit(_lock); }
                }
                _process.WaitForExit(milliseconds: 3_000);
            }
            catch (Exception) { }
        }

        // Set unconditionally, so later requests fail with a clear message instead of touching a
        // disposed process.
        _gone = true;
        Kill();
        _process.Dispose();
    }

    // ---- Scanning ----------------------------------------------------------

    /// <summary>Looks through a plugin file for the effects in it, in a separate process.</summary>
    public static async Task<ScanResult> ScanAsync(string path, CancellationToken cancellation)
    {
        using var process = StartHelper("--scan", path);
        // The scan takes no input. Closing stdin lets the helper see end-of-stream instead of
        // waiting.
        process.StandardInput.Close();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(ScanTimeout);
            // The scan lives in its own process, so a crashing plugin kills only the helper, not
            // Lucent — and this bounds how long the helper may take.
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            return ParseScan(output);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return new ScanResult([], "It took too long to load, so it was skipped.");
        }
        finally
        {
            try { if (!process.HasExited) process.Kill(); }
            catch (Exception) { }
        }
    }

    internal static ScanResult ParseScan(string text)
    {
        var effects = new List<ScannedEffect>();
        string? error = null;
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split('\t');
            // A line is tab-separated fields. PLUGIN needs at least six, and shorter PLUGIN lines
            // are dropped silently. If several ERROR lines appear, the last one wins.
            if (parts[0] == "PLUGIN" && parts.Length >= 6)
                effects.Add(new ScannedEffect(parts[1], parts[2], parts[3], parts[4], parts[5]));
            else if (parts[0] == "ERROR")
                error = parts.Length > 1 ? parts[1] : "It couldn't be loaded.";
        }

        // Output with no effects and no ERROR line usually means the helper died mid-scan. The
        // Contains check keeps this message from replacing the outcome when PLUGIN lines appeared
        // but were all malformed.
        if (effects.Count == 0 && error is null && !text.Contains("PLUGIN", StringComparison.Ordinal))
            error = "It has no effects in it, or it crashed while loading.";

        return new ScanResult(effects, error);
    }

    // ---- Plumbing ----------------------------------------------------------

    private static Process StartHelper(params string[] arguments)
    {
        var info = new ProcessStartInfo(ExecutablePath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);

        try { return System.Diagnostics.Process.Start(info) ?? throw new PluginException("The plugin helper didn't start."); }
        catch (Win32Exception ex) { throw new PluginException($"The plugin helper didn't start ({ex.Message})."); }
    }

    private byte[] Request(PluginCommand command, byte[] payload, TimeSpan timeout)
    {
        lock (_lock)
        {
            // Every public command goes through this check. Once the host is gone it stays gone,
            // and a new host must be opened.
            if (_gone) throw new PluginException($"{Name} has stopped. Open it again from the Plugins menu.");

            try
            {
                WriteRequest(command, payload);
                // One deadline for the whole reply, header and body together.
                var deadline = DateTime.UtcNow + timeout;
                ReadExactly(_buffer, _buffer.Length, deadline);
                var error = BitConverter.ToUInt32(_buffer, 0);
                var bytes = BitConverter.ToInt32(_buffer, 4);

                // A length outside 0..MaxPayloadBytes means the stream is out of step or corrupt,
                // so nothing after it can be trusted and the helper is closed rather than read
                // further.
                if (bytes is < 0 or > MaxPayloadBytes)
                    throw Gone("sent something Lucent didn't understand");

                var reply = new byte[bytes];
                ReadExactly(reply, bytes, deadline);

                if (error != 0)
                    throw new PluginException(Encoding.UTF8.GetString(reply));

                return reply;
            }
            catch (IOException) { throw Gone(); }
            catch (ObjectDisposedException) { throw Gone(); }
        }
    }

    private void WriteRequest(PluginCommand command, byte[] payload)
    {
        // The request header mirrors the reply header: a uint command, then an int payload length,
        // using the machine's byte order.
        Span<byte> header = stackalloc byte[8];
        BitConverter.TryWriteBytes(header, (uint)command);
        BitConverter.TryWriteBytes(header[4..], payload.Length);
        _toHost.Write(header);
        _toHost.Write(payload);
        _toHost.Flush();
    }

    /// <summary>
    /// Reads exactly <paramref name="count"/> bytes into <paramref name="target"/>, giving up at
    /// <paramref name="deadline"/> — the same moment for both reads of one reply, so the two
    /// waits share one clock instead of each restarting it.
    ///
    /// This is the only thing standing between a silent plugin and an editor that freezes
    /// forever: a pipe talking to a process that's still alive never gets anything back to fail on.
    /// </summary>
    private void ReadExactly(byte[] target, int count, DateTime deadline)
    {
        var read = 0;
        while (read < count)
        {
            var left = deadline - DateTime.UtcNow;
            var pending = _fromHost.ReadAsync(target, read, count - read);
            // The read is started before the deadline check, so an expired deadline still leaves
            // one read pending on a stream that Kill is about to close. A plugin that is alive but
            // silent is only caught here.
            if (left <= TimeSpan.Zero || !pending.Wait(left))
            {
                // Marked gone before killing, so any caller waiting on the lock sees the flag and
                // fails at once instead of writing to a dead pipe.
                _gone = true;
                Kill();
                throw new PluginException($"{Name} stopped responding, so Lucent closed it. Your sound wasn't changed.");
            }

            // A zero-byte read means the helper closed its end of the pipe, which is treated as a
            // crash.
            if (pending.Result == 0) throw Gone();
            read += pending.Result;
        }
    }

    private PluginException Gone(string? what = null)
    {
        _gone = true;
        Kill();
        return new PluginException(what is null
            ? $"{Name} crashed, so Lucent closed it. Your sound wasn't changed."
            : $"{Name} {what}, so Lucent closed it. Your sound wasn't changed.");
    }

    private bool HasExited()
    {
        try { return _process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    private void Kill()
    {
        try { if (!_process.HasExited) _process.Kill(); }
        catch (Exception) { }
    }

    private sealed class PayloadWriter
    {
        private readonly BinaryWriter _writer;
        private readonly MemoryStream _stream = new();

        public PayloadWriter()
        {
            _writer = new BinaryWriter(_stream);
        }

        public void Write(int value) => _writer.Write(value);

        public void Write(long value) => _writer.Write(value);

        public void WriteString(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }
    }

    private sealed class PayloadReader
    {
        private readonly BinaryReader _reader;

        public PayloadReader(byte[] bytes)
        {
            _reader = new BinaryReader(new MemoryStream(bytes));
        }

        public int ReadInt32() => _reader.ReadInt32();

        public long ReadInt64() => _reader.ReadInt64();

        public byte ReadByte() => _reader.ReadByte();

        /// <summary>
        /// Strings are an int byte count followed by that many UTF-8 bytes, matching
        /// PayloadWriter.WriteString.
        /// </summary>
        public string ReadString() => Encoding.UTF8.GetString(_reader.ReadBytes(_reader.ReadInt32()));
    }
}
