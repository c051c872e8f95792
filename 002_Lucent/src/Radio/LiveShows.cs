using System.Globalization;
using System.Text.Json;

namespace Lucent.Radio;

/// <summary>What a station has on the air as its own service tells it: a show's or a song's
/// title, with its picture when there is one. IsSong says the title names a song ("Artist -
/// Title") rather than a show.</summary>
public sealed record LiveShow(string Title, string? Picture, bool IsSong);

/// <summary>A show on a station's schedule and when it starts.</summary>
public sealed record ScheduledShow(DateTimeOffset Start, string Title);

/// <summary>
/// Asks the featured networks that publish what is on the air (NTS's live shows, Radio
/// Paradise's now playing) what a station is playing now, and keeps the shows coming up.
/// Other stations are not known here; their streams say what plays.
/// </summary>
public sealed class LiveShows(HttpClient http)
{
    /// <summary>NTS's live channels, now and the shows after.</summary>
    const string NtsLive = "https://www.nts.live/api/v2/live";

    /// <summary>Radio Paradise's now playing, by mix number.</summary>
    const string ParadiseNow = "https://api.radioparadise.com/api/now_playing?chan=";

    /// <summary>Radio Paradise's mixes in the order its channels are numbered.</summary>
    static readonly string[] ParadiseMixes = ["radioparadise:main", "radioparadise:mellow", "radioparadise:rock"];

    /// <summary>The shows coming up on each station, from the last look.</summary>
    readonly Dictionary<string, IReadOnlyList<ScheduledShow>> _upcoming = [];

    /// <summary>Whether the station's network says what it has on the air.</summary>
    public static bool Knows(RadioStation station) =>
        IsNts(station) || Array.IndexOf(ParadiseMixes, station.Id) >= 0;

    /// <summary>Whether what the network says is a song rather than a show.</summary>
    public static bool SaysSongs(RadioStation station) => !IsNts(station) && Knows(station);

    /// <summary>How long to wait between looks: a song changes every few minutes, a show
    /// every hour or two.</summary>
    public static TimeSpan CheckEvery(RadioStation station) =>
        SaysSongs(station) ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(5);

    /// <summary>The page with the station's full schedule, or null when it has none.</summary>
    public static string? ScheduleAddress(RadioStation station) =>
        IsNts(station) ? "https://www.nts.live/schedule" : null;

    /// <summary>The shows coming up on the station, as of the last look; nothing before one.</summary>
    public IReadOnlyList<ScheduledShow> Upcoming(RadioStation station)
    {
        lock (_upcoming)
            return _upcoming.TryGetValue(station.Id, out var shows) ? shows : [];
    }

    /// <summary>What the station has on the air now, or null when its network says nothing.</summary>
    public async Task<LiveShow?> NowAsync(RadioStation station, CancellationToken cancel)
    {
        if (IsNts(station)) return await NtsAsync(station, cancel);
        int mix = Array.IndexOf(ParadiseMixes, station.Id);
        if (mix < 0) return null;

        using var json = await GetAsync(ParadiseNow + mix.ToString(CultureInfo.InvariantCulture), cancel);
        var root = json.RootElement;
        string? artist = Text(root, "artist"), title = Text(root, "title");
        if (string.IsNullOrEmpty(title)) return null;
        return new LiveShow(string.IsNullOrEmpty(artist) ? title : $"{artist} - {title}", Text(root, "cover"), true);
    }

    /// <summary>NTS names its channels "1" and "2", as the station ids end.</summary>
    async Task<LiveShow?> NtsAsync(RadioStation station, CancellationToken cancel)
    {
        string channel = station.Id["nts:".Length..];
        using var json = await GetAsync(NtsLive, cancel);
        if (!json.RootElement.TryGetProperty("results", out var results)) return null;
        foreach (var result in results.EnumerateArray())
        {
            if (Text(result, "channel_name") != channel) continue;

            // "now" is on the air; "next", "next2" and on come after it, in order.
            var upcoming = new List<ScheduledShow>();
            LiveShow? now = null;
            foreach (var slot in result.EnumerateObject())
            {
                if (slot.Value.ValueKind != JsonValueKind.Object) continue;
                string? title = Text(slot.Value, "broadcast_title");
                if (string.IsNullOrEmpty(title)) continue;
                if (slot.Name == "now")
                    now = new LiveShow(title, Picture(slot.Value), false);
                if ((slot.Name == "now" || slot.Name.StartsWith("next", StringComparison.Ordinal)) &&
                    DateTimeOffset.TryParse(Text(slot.Value, "start_timestamp"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var start))
                    upcoming.Add(new ScheduledShow(start, title));
            }

            lock (_upcoming)
                _upcoming[station.Id] = upcoming.OrderBy(show => show.Start).ToList();
            return now;
        }
        return null;
    }

    static bool IsNts(RadioStation station) =>
        station.Network == FeaturedStations.Nts && station.Id.StartsWith("nts:", StringComparison.Ordinal);

    /// <summary>The show's picture: embeds.details.media.picture_large.</summary>
    static string? Picture(JsonElement show) =>
        show.TryGetProperty("embeds", out var embeds) && embeds.TryGetProperty("details", out var details) &&
        details.TryGetProperty("media", out var media) ? Text(media, "picture_large") : null;

    static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() : null;

    async Task<JsonDocument> GetAsync(string address, CancellationToken cancel)
    {
        using var response = await http.GetAsync(address, cancel);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(cancel);
        return await JsonDocument.ParseAsync(body, cancellationToken: cancel);
    }
}
