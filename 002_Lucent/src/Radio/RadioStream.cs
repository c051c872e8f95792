using System.Net;
using System.Net.Http.Headers;
using NAudio.Wave;

namespace Lucent.Radio;

/// <summary>One station the listener asked for: the internet stream itself, what the station calls it, and
/// what's on the air right now. A live stream belongs to nothing on the device, so there's no path and no
/// length; the position counts bytes that have actually been handed to the sound card, not what has been
/// fetched, so everything that reads position means what it always did, while the buffer runs ahead.</summary>
public sealed class RadioStream : WaveStream, ILiveStream
{
    // Four tries, then we admit defeat.
    private const int MaxReconnects = 4;

    // Enough audio to ride out a hiccup on the network, whatever it is.
    private static readonly TimeSpan Prebuffer = TimeSpan.FromSeconds(1.5);

    /// <summary>How much audio the decoder is allowed to work ahead of the speaker, instead of letting the
    /// stream run ahead to the buffer's forty-second cap.</summary>
    private static readonly TimeSpan Hold = TimeSpan.FromSeconds(32);

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;
    private readonly string _address;
    private readonly string _userAgent;
    private readonly string _codecHint;
    private Connection _connection;
    private readonly BufferedWaveProvider _buffer;
    private readonly int _prebufferBytes;
    private readonly int _holdBytes;
    private readonly CancellationTokenSource _stop = new();
    private Task _reading;

    private long _position;
    private volatile bool _rebuffering = true;
    private volatile bool _ended;
    private string _nowPlaying;
    private string _heardTitle;
    private volatile ComingTitle _comingTitle;

    private RadioStream(HttpClient http, Connection connection, string address, string userAgent, string codec)
    {
        _codecHint = codec;
        _http = http;
        _connection = connection;
        _address = address;
        _userAgent = userAgent;

        var format = connection.Decoder.Format;
        // Forty seconds of room; what doesn't fit is discarded rather than blocking.
        _buffer = new BufferedWaveProvider(format)
        {
            BufferDuration = TimeSpan.FromSeconds(40),
            DiscardOnBufferOverflow = true,
            ReadFully = true,
        };
        // Rounded down to whole sample frames so the prebuffer never asks for half a frame: at
        // 44100 Hz 16-bit stereo (176400 bytes a second, BlockAlign 4) it is 264600 bytes.
        _prebufferBytes = (int)(format.AverageBytesPerSecond * Prebuffer.TotalSeconds)
            / format.BlockAlign * format.BlockAlign;
        // Capped at the buffer's own length, since a hold larger than the buffer would let
        // AddSamples discard audio instead of making the read loop wait.
        _holdBytes = (int)Math.Min(_buffer.BufferLength, format.AverageBytesPerSecond * Hold.TotalSeconds);

        Codec = connection.Decoder.Codec;
        StationName = connection.StationName;
        Genre = connection.Genre;
        Bitrate = connection.Bitrate;
    }

    /// <summary>The codec the live stream is read as.</summary>
    public string Codec { get; }

    /// <summary>What the station calls itself, from its own icy-name heading. Null if it didn't say.</summary>
    public string StationName { get; }

    /// <summary>The station's genre, from icy-genre.</summary>
    public string Genre { get; }

    /// <summary>Kilobits a second, from icy-br (first value of a multi-rate stream).</summary>
    public int Bitrate { get; }

    /// <summary>Fires when the song on the air changes.</summary>
    public event Action<string> TitleChanged;

    /// <summary>Fires if the station goes away for good - what it said, if there was anything to say.</summary>
    public event Action<Exception> Lost;

    WaveStream ILiveStream.Sound => this;

    public string NowPlaying => _nowPlaying;

    /// <summary>True while the stream is gathering its breath - at the start, or climbing back out of a
    /// hiccup.</summary>
    public bool IsBuffering => _rebuffering && !_ended;

    public override WaveFormat WaveFormat => _buffer.WaveFormat;
    public override bool CanSeek => false;
    public override long Length => 0;
    public override long Position { get => Interlocked.Read(ref _position); set { } }

    /// <summary>Connects to the station and decodes well enough to start playback, as quickly as a real
    /// connection allows. A station that won't be reached becomes a <see cref="RadioProblem"/> with a
    /// sentence the listener can read.</summary>
    public static async Task<RadioStream> OpenAsync(string address, string userAgent, CancellationToken cancel,
        string codec = null)
    {
        var http = CreateClient();
        try
        {
            var connection = await Connection.OpenAsync(http, address, userAgent, codec, cancel);
            var stream = new RadioStream(http, connection, address, userAgent, codec);
            try
            {
                stream._reading = Task.Factory.StartNew(stream.ReadLoop, TaskCreationOptions.LongRunning);
                await stream.WaitForAudioAsync(cancel);
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }
        catch (Exception) when (cancel.IsCancellationRequested)
        {
            http.Dispose();
            throw new OperationCanceledException(cancel);
        }
        catch (Exception e) when (e is not RadioProblem)
        {
            http.Dispose();
            throw new RadioProblem(Describe(e), e);
        }
        catch (RadioProblem ex) when (ex.Unreadable && ex.Address == null)
        {
            http.Dispose();
            throw new RadioProblem(ex.Message, ex) { Unreadable = true, Address = address };
        }
        catch
        {
            http.Dispose();
            throw;
        }
    }

    /// <summary>Fill the speaker's buffer from what the station sends, reconnecting when it drops.</summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        var available = _buffer.BufferedBytes;
        if (_ended && available == 0) { return 0; }

        // While rebuffering, playback waits for the full prebuffer, not just one request's worth,
        // so a thin trickle doesn't start and stop every read. Once ended, whatever remains is
        // played out even if short.
        if (!_ended && (available < count || (_rebuffering && available < _prebufferBytes)))
        {
            // Not enough audio collected yet: keep waiting. Silence keeps the playback clock running
            // without breaking the output, and everything waiting behind this returns to normal the
            // moment the buffer is full again.
            _rebuffering = true;
            Array.Clear(buffer, offset, count);
            // Silence still advances the position, because the position measures what the sound
            // card was given, and coming titles are timed against it.
            Interlocked.Add(ref _position, count);
            return count;
        }
        _rebuffering = false;

        var read = _buffer.Read(buffer, offset, count);
        var now = Interlocked.Add(ref _position, read);

        var coming = _comingTitle;
        // A title is only announced once the position reaches the byte where its audio begins.
        if (coming != null && now >= coming.At)
        {
            // The new song has reached the speaker's buffer, not just the decoder.
            _comingTitle = null;
            _nowPlaying = coming.Title;
            TitleChanged?.Invoke(coming.Title);
        }
        return read;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_stop.IsCancellationRequested)
        {
            // Cancelling first makes the read loop treat the closed connection as a stop, not a
            // drop to reconnect from.
            _stop.Cancel();
            // The read loop may be blocked waiting for audio; closing the response is what frees it.
            Interlocked.Exchange(ref _connection, null)?.Dispose();
            _http.Dispose();
            // Set last so IsBuffering reports false and Read returns what is left, then zero.
            _ended = true;
        }
        base.Dispose(disposing);
    }

    /// <summary>One client per station stream, closed along with it.</summary>
    private static HttpClient CreateClient() => new(new SocketsHttpHandler
    {
        // Only the connecting is timed out; the audio then runs for as long as it runs.
        ConnectTimeout = ConnectTimeout,
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 8,
        // .NET's own HTTP stack turns a station's "ICY 200 OK" into an exception, and stations do send
        // it; the connection is opened here and wrapped so that status line can be read.
        ConnectCallback = async (context, cancel) =>
        {
            var socket = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream,
                System.Net.Sockets.ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(context.DnsEndPoint, cancel);
                return new IcyStatusStream(new System.Net.Sockets.NetworkStream(socket, ownsSocket: true));
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        },
    })
    {
        // No overall timeout: a live response body never ends, so any whole-request limit would
        // cut the music off.
        Timeout = Timeout.InfiniteTimeSpan,
        MaxResponseContentBufferSize = 32 * 1024 * 1024,
    };

    private async Task WaitForAudioAsync(CancellationToken cancel)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(ConnectTimeout);

        while (_buffer.BufferedBytes < _prebufferBytes)
        {
            if (_ended)
            {
                throw new RadioProblem("The station stopped sending before any music arrived. " +
                    "It may be off the air.", null);
            }

            // Polls every 50 ms until the prebuffer fills, the stream ends, or the connect timeout
            // passes.
            try { await Task.Delay(50, timeout.Token); }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                // Some audio is enough to start with.
                if (_buffer.BufferedBytes > 0) { return; }
                throw new RadioProblem("The station connected but didn't send any music. " +
                    "It may be off the air.", null);
            }
        }
    }

    /// <summary>Reads the station into the buffer. If the feed drops, the listener is told nothing while
    /// the connection is quietly made again - a radio stream doesn't pause to say sorry for a hiccup.</summary>
    private void ReadLoop()
    {
        var chunk = new byte[32 * 1024];
        var attempt = 0;
        Exception lastFault = null;
        var connection = _connection;

        while (!_stop.IsCancellationRequested && connection != null)
        {
            try
            {
                int read;
                while (!_stop.IsCancellationRequested && (read = connection.Decoder.Next(chunk)) >= 0)
                {
                    // Zero means the decoder produced nothing this time but the stream goes on;
                    // only a negative count ends it.
                    if (read == 0) { continue; }

                    // The speaker hasn't eaten yet: wait for room instead of racing ahead.
                    while (_buffer.BufferedBytes + read > _holdBytes && !_stop.IsCancellationRequested)
                    {
                        _stop.Token.WaitHandle.WaitOne(50);
                    }
                    _buffer.AddSamples(chunk, 0, read);
                    UpdateTitle(read);
                    // Any audio received resets the reconnect budget, so only drops in a row count
                    // against the four tries.
                    attempt = 0;
                }
                // A connection that ended without throwing leaves no fault to report.
                lastFault = null;
            }
            catch (Exception e)
            {
                lastFault = e;
            }

            if (_stop.IsCancellationRequested) { break; }

            // The connection is over, cleanly or otherwise. Try again, for a while, before giving up.
            connection.Dispose();
            connection = null;
            while (connection == null && attempt < MaxReconnects && !_stop.IsCancellationRequested)
            {
                attempt++;
                try
                {
                    // Waits 1, 2, 3 then 4 seconds before the successive tries.
                    Task.Delay(TimeSpan.FromSeconds(attempt), _stop.Token).Wait();
                    connection = Connection.OpenAsync(_http, _address, _userAgent, _codecHint, _stop.Token)
                        .GetAwaiter().GetResult();
                    // The buffer was made for one format and cannot change it, so a station now
                    // sending different audio ends the stream.
                    if (!connection.Decoder.Format.Equals(_buffer.WaveFormat))
                    {
                        connection.Dispose();
                        connection = null;
                        break; // the audio changed shape
                    }
                }
                catch (Exception e) { lastFault = e; }
            }

            if (connection == null) { break; }
            // Taking the new connection in and learning at once whether Dispose already nulled the
            // field; a plain assignment could resurrect a connection that Dispose would never
            // close.
            if (Interlocked.Exchange(ref _connection, connection) == null)
            {
                // Stop ran while the new connection was being made: it has nobody left to close it.
                connection.Dispose();
                break;
            }
        }

        _ended = true;
        // Lost is raised only when the stream ended by itself, never after Dispose.
        if (!_stop.IsCancellationRequested) { Lost?.Invoke(lastFault); }
    }

    private void UpdateTitle(int added)
    {
        // Read through the shared field rather than the loop's local, which may be null once
        // Dispose has exchanged it away.
        var title = _connection?.Title;
        if (title == null || title == _heardTitle) { return; }
        _heardTitle = title;

        if (_nowPlaying == null)
        {
            _nowPlaying = title;
            TitleChanged?.Invoke(title);
            return;
        }

        // The new song passes the speaker only once the audio before it has played out, so the title
        // time-stamps against the data the decoder has produced, not against what the speaker has eaten.
        _comingTitle = new(title, Interlocked.Read(ref _position) + _buffer.BufferedBytes - added);
    }

    private static string Describe(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.NotFound } =>
            "The station's address doesn't work any more (the server says it isn't there).",
        HttpRequestException { StatusCode: { } status } =>
            $"The station's server turned Lucent away ({(int)status} {status}).",
        HttpRequestException =>
            "Lucent couldn't connect to the station. Check your internet connection, or try another station.",
        TaskCanceledException or TimeoutException =>
            "The station took too long to answer. It may be off the air.",
        _ => "Lucent couldn't play the station. " + ex.Message,
    };

    /// <summary>A song title that has been decoded but not yet reached the speaker.</summary>
    private sealed record ComingTitle(string Title, long At);

    /// <summary>A live connection and what it tells us. For an ordinary station that is the same HTTP
    /// response we keep reading the audio from; for an HLS one it is a stitcher across many small
    /// responses.</summary>
    private sealed class Connection : IDisposable
    {
        private readonly IDisposable _source;
        private readonly HlsStream _hls;

        private Connection(HttpResponseMessage response, IcyStream audio, RadioDecoder decoder)
        {
            _source = response;
            Audio = audio;
            Decoder = decoder;
            StationName = Header(response, "icy-name");
            Genre = Header(response, "icy-genre");
            // icy-br is in kilobits on most stations and in bits/s on a few.
            Bitrate = int.TryParse(Header(response, "icy-br")?.Split(',')[0], out var br) && br > 0
                ? (br >= 10000 ? (int)Math.Round(br / 1000d) : br)
                : decoder.Bitrate;
        }

        private Connection(HlsStream hls, IcyStream audio, RadioDecoder decoder)
        {
            _source = hls;
            _hls = hls;
            Audio = audio;
            Decoder = decoder;
            // HLS responses carry no icy headers, so name and genre stay null.
            Bitrate = hls.Bitrate > 0 ? hls.Bitrate : decoder.Bitrate;
        }

        public IcyStream Audio { get; }

        /// <summary>The song on the air, from the HLS stream if this is one, else from the stream's metadata.</summary>
        public string Title => _hls?.Title ?? Audio.Title;

        public RadioDecoder Decoder { get; }
        public string StationName { get; }
        public string Genre { get; }
        public int Bitrate { get; }

        /// <summary>Asks for the station and reads just enough of it to know what the music is. A station
        /// that gave a playlist is asked for again, from what the playlist pointed at - up to three times;
        /// anything that is neither audio nor a readable playlist is the station's to say no.</summary>
        public static async Task<Connection> OpenAsync(HttpClient http, string address, string userAgent,
            string codecHint, CancellationToken cancel)
        {
            // Each pass follows one playlist; hops counts how many have been followed.
            for (var hops = 0; ; hops++)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, address);
                request.Headers.UserAgent.ParseAdd(userAgent);
                // The station's own title comes over the stream itself, inside the music.
                request.Headers.Add("Icy-MetaData", "1");
                request.Headers.Accept.Add(new("*/*"));

                using var connecting = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                connecting.CancelAfter(ConnectTimeout);
                var response = await http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, connecting.Token);
                try
                {
                    response.EnsureSuccessStatusCode();

                    // Lower-cased so the comparisons below match whatever case the server sends; a
                    // missing type becomes empty.
                    var type = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? string.Empty;

                    if (IsPlaylist(address, type))
                    {
                        if (hops >= 3)
                        {
                            throw new RadioProblem("The station's playlist only points at more playlists.", null);
                        }

                        var playlist = await ReadTextAsync(response, connecting.Token);
                        // The final URI after redirects is the base against which relative
                        // playlist entries resolve.
                        var from = response.RequestMessage?.RequestUri ?? new Uri(address);

                        // An "m3u8" that is really HLS is not a playlist of stations at all: hand it back
                        // as what it is, and let the HLS reader say what is wrong with it if it is broken.
                        if (HlsStream.IsHls(playlist))
                        {
                            // The playlist text is already read, so the response is no longer
                            // needed.
                            response.Dispose();
                            return await OpenHlsAsync(http, from, playlist, userAgent, connecting.Token);
                        }

                        address = StreamInPlaylist(playlist, from)
                            ?? throw new RadioProblem("The station's playlist doesn't say where its stream is.", null);
                        continue;
                    }

                    var unsupported = Unsupported(type);
                    if (unsupported != null)
                    {
                        throw new RadioProblem(
                            $"This station streams {unsupported}, which Lucent's own radio player doesn't read.", null)
                            { Unreadable = true, Address = address };
                    }

                    var codec = IsAac(type, address, codecHint) ? RadioCodec.Aac : RadioCodec.Mp3;
                    // A missing, unparsable or non-positive icy-metaint means the stream carries
                    // no interleaved metadata.
                    var metaInterval = int.TryParse(Header(response, "icy-metaint"), out var n) && n > 0
                        ? n
                        : 0;

                    var body = await response.Content.ReadAsStreamAsync(connecting.Token);
                    var audio = new IcyStream(body, metaInterval);

                    // Finding the stream pulls in a few seconds of music, which over a bad connection takes
                    // comparably long. Hanging up the response is what ends a read already in flight.
                    using var stall = connecting.Token.Register(() => response.Dispose());

                    // Finding the stream means reading a few seconds of it, which is not work for the
                    // thread that called us.
                    var decoder = await Task.Run(() => RadioDecoder.Open(audio, codec), connecting.Token);
                    return new(response, audio, decoder);
                }
                catch (Exception e) when (e is not RadioProblem && connecting.IsCancellationRequested
                                          && !cancel.IsCancellationRequested)
                {
                    response.Dispose();
                    throw new RadioProblem("The station took too long to answer. It may be off the air.", e);
                }
                catch
                {
                    response.Dispose();
                    throw;
                }
            }
        }

        public void Dispose()
        {
            _source.Dispose();
            Decoder.Dispose();
        }

        /// <summary>Opens the HLS stream and decodes enough of it to know what the music is.</summary>
        private static async Task<Connection> OpenHlsAsync(HttpClient http, Uri address, string playlist,
            string userAgent, CancellationToken cancel)
        {
            var hls = await HlsStream.OpenAsync(http, address, playlist, userAgent, cancel);
            var audio = new IcyStream(hls, 0);
            // Disposing the HLS reader is what ends a decode blocked inside it when the timeout
            // fires.
            using var stall = cancel.Register(hls.Dispose);
            try
            {
                var decoder = await Task.Run(() => RadioDecoder.Open(audio, hls.Codec), cancel);
                return new(hls, audio, decoder);
            }
            catch
            {
                hls.Dispose();
                throw;
            }
        }

        /// <summary>Whether the response is a playlist rather than audio, by the server's content type or
        /// by the address's extension.</summary>
        private static bool IsPlaylist(string address, string type)
        {
            var path = Uri.TryCreate(address, UriKind.Absolute, out var absolute)
                ? absolute.AbsolutePath.ToLowerInvariant()
                : string.Empty;

            return type is "audio/x-scpls" or "audio/mpegurl" or "audio/scpls" or "application/pls+xml"
                or "audio/x-mpegurl" or "application/x-mpegurl" or "application/vnd.apple.mpegurl"
                or "text/plain"
                || path.EndsWith(".pls") || path.EndsWith(".m3u") || path.EndsWith(".m3u8");
        }

        /// <summary>Whether the stream is AAC: by its content type, or, where the type says nothing, by
        /// the codec hint or the address.</summary>
        internal static bool IsAac(string type, string address, string codecHint)
        {
            if (type is "audio/aac" or "audio/aacp" or "audio/x-aac" or "audio/x-aacp" or "audio/aac-adts")
            {
                return true;
            }
            // Any other named type is not AAC.
            if (type is not ("" or "application/octet-stream" or "audio/x-unknown"))
            {
                return false;
            }

            // A hint is used only when the content type names nothing definite.
            var hint = codecHint?.Trim().ToUpperInvariant();
            if (hint != null && hint.StartsWith("AAC")) { return true; }

            var path = Uri.TryCreate(address, UriKind.Absolute, out var absolute)
                ? absolute.AbsolutePath.ToLowerInvariant()
                : address.ToLowerInvariant();

            return path.EndsWith(".aac") || path.EndsWith(".aacp")
                // Addresses that carry the codec in their name.
                || path.Contains("aac");
        }

        private static string Unsupported(string type) => type switch
        {
            "audio/mp4" or "audio/x-m4a" => "AAC in MP4",
            "audio/ogg" or "application/ogg" or "audio/vorbis" => "Ogg",
            "audio/opus" => "Opus",
            "audio/x-flac" or "audio/flac" => "FLAC",
            _ when type.StartsWith("video/") => "video",
            _ => null,
        };

        private static async Task<string> ReadTextAsync(HttpResponseMessage response, CancellationToken cancel)
        {
            await using var body = await response.Content.ReadAsStreamAsync(cancel);
            var bytes = new byte[64 * 1024];
            var total = 0;
            int read;
            // At most 64 KiB is read; anything beyond that is ignored.
            while (total < bytes.Length && (read = await body.ReadAsync(bytes.AsMemory(total), cancel)) > 0)
            {
                total += read;
            }
            return System.Text.Encoding.UTF8.GetString(bytes, 0, total);
        }

        /// <summary>The first http or https address a playlist gives, File entries included.</summary>
        internal static string StreamInPlaylist(string text, Uri from)
        {
            foreach (var raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var line = raw;
                if (line.StartsWith("File", StringComparison.OrdinalIgnoreCase))
                {
                    var at = line.IndexOf('=');
                    // Only "FileN=" entries are unwrapped; the "=" must come after the word File
                    // itself.
                    if (at > 4) { line = line[(at + 1)..].Trim(); }
                }
                // The other entries of a ".pls" (NumberOfEntries=, Title1=, Length1=, Version=) name no stream.
                else if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\w+=")) { continue; }
                if (line.StartsWith('#') || line.StartsWith('[')) { continue; }
                // Relative lines resolve against the playlist's address; anything not http or
                // https is skipped.
                if (Uri.TryCreate(from, line, out var uri) && uri.Scheme is "http" or "https") { return uri.ToString(); }
            }
            return null;
        }

        private static string Header(HttpResponseMessage response, string name)
        {
            IEnumerable<string> values;
            // Icy headers may arrive among either the response or the content headers, so both are
            // searched.
            if (!response.Headers.TryGetValues(name, out values) && !response.Content.Headers.TryGetValues(name, out values))
            {
                return null;
            }
            var value = values.FirstOrDefault()?.Trim();
            // An empty or whitespace value is treated as absent.
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
