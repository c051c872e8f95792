namespace Lucent.Recording;

using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>The keys for ACRCloud's own server-side recognition.</summary>
/// <remarks>
/// The fingerprinting never leaves the machine; only the twelve seconds being asked about do,
/// with the request signed per ACRCloud's scheme (HMAC-SHA1 over the method, path, access key,
/// data type, signature version and the timestamp). The secret is held as text so it can sit in
/// the saved settings like the rest.
/// </remarks>
public sealed record AcrCloudKey(string Host, string AccessKey, string AccessSecret)
{
    public string CleanHost =>
        Host.Trim().Replace("https://", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("http://", string.Empty, StringComparison.OrdinalIgnoreCase).Trim('/');

    public bool IsComplete => !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(AccessKey)
        && !string.IsNullOrWhiteSpace(AccessSecret);

    public string ToText() => JsonSerializer.Serialize<string[]>([CleanHost, AccessKey.Trim(), AccessSecret.Trim()]);

    public static AcrCloudKey? FromText(string? text)
    {
        // Anything other than a JSON array of exactly three strings reads as no key rather than
        // throwing.
        try { return text is null || JsonSerializer.Deserialize<string[]>(text) is not { Length: 3 } trio ? null : new(trio[0], trio[1], trio[2]); }
        catch (JsonException) { return null; }
    }
}

/// <summary>One song as ACRCloud tells it.</summary>
public sealed record SongMatch(string Artist, string Title, string? Album, int Score)
    { public override string ToString() => string.IsNullOrWhiteSpace(Artist) ? Title : $"{Artist} - {Title}"; }

/// <summary>What a lookup came back with; the caller decides what a failure means (keep going silently for a network blip, stop and say so for a wrong key).</summary>
public sealed record SongLookup(SongMatch? Song, string? Problem = null)
{
    /// <summary>True when the request got rejected because of the account or its key, so that retrying with the same key cannot help.</summary>
    public bool KeyProblem { get; init; }
}

/// <summary>Sends a stretch of audio to ACRCloud and reads back what it says is playing.</summary>
public sealed class SongIdentifier(HttpClient http, AcrCloudKey key)
{
    public AcrCloudKey Key { get; } = key;

    /// <summary>The longest the service reliably judges; longer clips do not make it more certain.</summary>
    public static readonly TimeSpan SampleLength = TimeSpan.FromSeconds(12);

    private const int SendRate = 16000;

    public async Task<SongLookup> IdentifyAsync(ReadOnlyMemory<float> mono, int sampleRate, CancellationToken cancel = default)
    {
        byte[] wav = MakeWav(mono.Span, sampleRate);
        // The same timestamp goes into both the form and the signature.
        string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        using var form = new MultipartFormDataContent
        {
            { new StringContent(Key.AccessKey.Trim()), "access_key" },
            { new StringContent(wav.Length.ToString(CultureInfo.InvariantCulture)), "sample_bytes" },
            { new StringContent(timestamp), "timestamp" },
            { new StringContent(Sign(Key, timestamp)), "signature" },
            { new StringContent("audio"), "data_type" },
            { new StringContent("1"), "signature_version" },
        };
        using var sample = new ByteArrayContent(wav);
        sample.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(sample, "sample", "sample.wav");

        string body;
        try
        {
            // The request is limited to 20 seconds. That timeout is told apart from the caller's
            // own cancellation, which is let through as an exception.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            using var response = await http.PostAsync($"https://{Key.CleanHost}/v1/identify", form, timeout.Token).ConfigureAwait(false);
            body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            // An error status that still comes with a body falls through to Read, which can
            // extract the service's own code and message.
            if (!response.IsSuccessStatusCode && string.IsNullOrWhiteSpace(body)) return new(null, $"ACRCloud answered {(int)response.StatusCode}.");
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { return new(null, "ACRCloud didn't answer in time."); }
        catch (HttpRequestException exception) { return new(null, $"Couldn't reach ACRCloud at {Key.CleanHost}: {exception.Message}"); }

        return Read(body);
    }

    /// <summary>The request signature: HMAC-SHA1 of the request's fixed fields and timestamp, keyed with the access secret.</summary>
    internal static string Sign(AcrCloudKey key, string timestamp)
    {
        // The field order and values must match the form fields sent in IdentifyAsync exactly
        // (same trimmed key, "audio", "1", same timestamp), or the signature will not verify.
        string toSign = $"POST\n/v1/identify\n{key.AccessKey.Trim()}\naudio\n1\n{timestamp}";
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key.AccessSecret.Trim()));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
    }

    /// <summary>ACRCloud answers 200 for anything it can read, with the real verdict in the body.</summary>
    internal static SongLookup Read(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // A missing or non-numeric code becomes -1, which ends up as a generic error in the
            // default case.
            int code = root.TryGetProperty("status", out var status) && status.TryGetProperty("code", out var value) && value.TryGetInt32(out int number) ? number : -1;
            string? message = status.ValueKind == JsonValueKind.Object && status.TryGetProperty("msg", out var msg) ? msg.GetString() : null;

            switch (code)
            {
                case 0:
                    if (!root.TryGetProperty("metadata", out var meta) || !meta.TryGetProperty("music", out var music) || music.ValueKind != JsonValueKind.Array || music.GetArrayLength() == 0)
                        return new(null);
                    // When there are several candidates, the one with the highest score wins. A
                    // missing score counts as 0.
                    var best = music.EnumerateArray().OrderByDescending(Score).First();
                    string? title = best.TryGetProperty("title", out var t) ? t.GetString() : null;
                    if (string.IsNullOrWhiteSpace(title)) return new(null);
                    string artist = best.TryGetProperty("artists", out var artists) && artists.ValueKind == JsonValueKind.Array
                        ? string.Join(", ", artists.EnumerateArray().Select(x => x.TryGetProperty("name", out var n) ? n.GetString() : null).Where(x => !string.IsNullOrWhiteSpace(x))) : string.Empty;
                    string? album = best.TryGetProperty("album", out var a) && a.TryGetProperty("name", out var an) ? an.GetString() : null;
                    return new(new SongMatch(artist, title.Trim(), album, Score(best)));
                case 1001: return new(null); // no match; not a fault
                case 2004: return new(null, "That stretch was too quiet or too short to recognise.");
                case 3001: case 3014: return new(null, "ACRCloud didn't accept the access key or secret. Check them against your project in ACRCloud's console.") { KeyProblem = true };
                // Only 3003 is treated as a key problem; 3015 is a rate limit that a later retry
                // may get past.
                case 3003: case 3015: return new(null, "Your ACRCloud project has used up its lookups for now (or is asking too fast).") { KeyProblem = code == 3003 };
                // Any other 3xxx code is assumed to concern the account, so retrying with the same
                // key will not help.
                default: return new(null, $"ACRCloud said: {message ?? "an error"} ({code}).") { KeyProblem = code is >= 3000 and < 4000 };
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return new(null, "ACRCloud's answer couldn't be read.");
        }
    }

    private static int Score(JsonElement song) => song.TryGetProperty("score", out var s) && s.TryGetDouble(out double value) ? (int)Math.Round(value) : 0;

    /// <summary>A 16-bit mono WAV of the given audio, downsampled to the rate this is sent at.</summary>
    internal static byte[] MakeWav(ReadOnlySpan<float> mono, int sampleRate)
    {
        // Downsamples by averaging blocks of whole samples, so rates that are not multiples of
        // 16000 give a nearby rate instead. Example: 44100 Hz gives step 2 and 22050 Hz. Trailing
        // samples that do not fill a block are dropped.
        int step = Math.Max(1, sampleRate / SendRate);
        int rate = sampleRate / step;
        int frames = mono.Length / step;
        using var stream = new MemoryStream(44 + frames * 2);
        using (var w = new BinaryWriter(stream))
        {
            // The RIFF size is the 36 header bytes after this field plus 2 bytes per 16-bit mono
            // frame.
            w.Write("RIFF"u8); w.Write(36 + frames * 2);
            w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(frames * 2);
            for (int i = 0; i < frames; i++)
            {
                float sum = 0;
                for (int k = 0; k < step; k++) sum += mono[i * step + k];
                // Clamping keeps input outside -1..1 from wrapping around when cast to short.
                w.Write((short)Math.Clamp(sum / step * short.MaxValue, short.MinValue, short.MaxValue));
            }
            w.Flush();
            return stream.ToArray();
        }
    }
}
