// Stands in for the Radio Browser station directory (its server list and json/ API) on
// 127.0.0.1: searches, tag, codec and country counts, and play counts over a few stations given
// to it.
namespace Lucent.Stubs.Servers;

/// <summary>One station as the directory lists it.</summary>
public sealed record DirectoryEntry(string Uuid, string Name, string Url, string Tags, string Country,
    string CountryCode, string Codec, int Bitrate, int Votes, int Clicks);

public sealed class RadioBrowserServer : LocalStandIn
{
    readonly List<DirectoryEntry> _stations;

    public RadioBrowserServer(IEnumerable<DirectoryEntry> stations)
    {
        _stations = stations.ToList();
    }

    /// <summary>The ids whose plays were counted, in order.</summary>
    public List<string> Counted { get; } = [];

    protected override Task AnswerAsync(LocalRequest request, Stream stream, CancellationToken cancel)
    {
        object? answer = request.Path switch
        {
            "/json/servers" => new[] { new { name = "de1.api.radio-browser.info" } },
            "/json/stations/search" => Search(request),
            "/json/tags" => Count(_stations.SelectMany(station => station.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries))),
            "/json/codecs" => Count(_stations.Select(station => station.Codec)),
            "/json/countries" => _stations.GroupBy(station => (station.Country, station.CountryCode))
                .Select(group => new { name = group.Key.Country, iso_3166_1 = group.Key.CountryCode, stationcount = group.Count() }).ToList(),
            _ when request.Path.StartsWith("/json/url/") => Counting(Uri.UnescapeDataString(request.Path[10..])),
            _ => null,
        };
        return answer is null
            ? LocalHttpServer.AnswerAsync(stream, 404, "text/plain", "not here")
            : JsonAsync(stream, answer);
    }

    object Counting(string id)
    {
        lock (Counted) Counted.Add(id);
        return new { ok = true };
    }

    static object Count(IEnumerable<string> names) => names.Select(name => name.Trim())
        .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
        .Select(group => new { name = group.Key, stationcount = group.Count() }).ToList();

    object Search(LocalRequest request)
    {
        string? name = request.Field("name"), tag = request.Field("tag"), country = request.Field("countrycode"), codec = request.Field("codec");
        int.TryParse(request.Field("bitrateMin"), out int floor);
        int limit = int.TryParse(request.Field("limit"), out var most) ? most : 100;
        var found = _stations.Where(station =>
            (name is null || station.Name.Contains(name, StringComparison.OrdinalIgnoreCase)) &&
            (tag is null || station.Tags.Split(',').Any(each => each.Trim().Equals(tag, StringComparison.OrdinalIgnoreCase))) &&
            (country is null || station.CountryCode.Equals(country, StringComparison.OrdinalIgnoreCase)) &&
            (codec is null || station.Codec.Equals(codec, StringComparison.OrdinalIgnoreCase)) &&
            station.Bitrate >= floor);
        found = request.Field("order") switch
        {
            "votes" => found.OrderByDescending(station => station.Votes),
            "name" => found.OrderBy(station => station.Name),
            "bitrate" => found.OrderByDescending(station => station.Bitrate),
            _ => found.OrderByDescending(station => station.Clicks),
        };
        return found.Take(limit).Select(station => new
        {
            stationuuid = station.Uuid, name = station.Name, url = station.Url, url_resolved = station.Url,
            homepage = "", favicon = "", tags = station.Tags, country = station.Country,
            countrycode = station.CountryCode, codec = station.Codec, bitrate = station.Bitrate,
            votes = station.Votes, clickcount = station.Clicks, clicktrend = 0,
        }).ToList();
    }
}
