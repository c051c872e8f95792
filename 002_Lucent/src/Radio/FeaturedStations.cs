namespace Lucent.Radio;

// Hand-picked stations from networks that publish their own streams, listed alongside the
// directory's stations.
public static class FeaturedStations
{
    public const string SomaFm = "SomaFM";
    public const string Frisky = "FRISKY";
    public const string RadioParadise = "Radio Paradise";
    public const string Nightride = "Nightride FM";
    public const string TheLot = "The Lot Radio";
    public const string Nts = "NTS";

    // The bitrate a stream in a plain codec needs to count as Best Quality.
    public const int MinBitrate = 192;

    // An efficient codec resolves bitrate to perceived quality, so fewer bits count as much.
    public const int MinEfficientBitrate = 128;

    // Whether a station is worth surfacing as Best Quality. A video stream always is, FLAC is
    // lossless at any bitrate, and an efficient codec needs a lower bitrate than a plain one.
    public static bool IsHighQuality(RadioStation station)
    {
        if (station.HasVideo) return true;

        // Codec is upper-cased so one spelling of each name matches however the directory wrote
        // it, e.g. "aac+" or "Ogg Vorbis".
        var codec = station.Codec.ToUpperInvariant();
        if (codec.Contains("FLAC")) return true;

        var efficient = codec.Contains("AAC") || codec.Contains("OPUS")
            || codec.Contains("OGG") || codec.Contains("VORBIS");

        // A 160 kbps AAC stream passes against the 128 floor, while a 160 kbps MP3 stream falls
        // short of 192.
        return station.Bitrate >= (efficient ? MinEfficientBitrate : MinBitrate);
    }

    // The directory's stations carrying the given name, the best high-quality copy of each,
    // filed under the network.
    public static List<RadioStation> BestStations(
        IEnumerable<RadioStation> found, string name, string network)
        => found.Where(station => station.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
            .GroupBy(station => RadioDirectory.NameKey(station.Name))
            .Select(copies => copies.Where(IsHighQuality)
                .OrderByDescending(Quality).ThenByDescending(station => station.Votes)
                .FirstOrDefault())
            .OfType<RadioStation>()
            .Select(station => station with { Network = network })
            .ToList();

    // How a station ranks among copies of itself. FLAC outranks everything; an efficient codec's
    // bitrate counts for half as much again.
    static double Quality(RadioStation station)
    {
        var codec = station.Codec.ToUpperInvariant();
        // double.MaxValue puts any FLAC copy first regardless of bitrate; two FLAC copies tie and
        // fall through to votes.
        if (codec.Contains("FLAC")) return double.MaxValue;

        var efficient = codec.Contains("AAC") || codec.Contains("OPUS")
            || codec.Contains("OGG") || codec.Contains("VORBIS");

        // A 256 kbps AAC copy scores 384 and beats a 320 kbps MP3 copy, which scores 320.
        return station.Bitrate * (efficient ? 1.5 : 1);
    }

    // The current entry for a featured station kept from an earlier session, keeping its video flag.
    public static RadioStation Latest(RadioStation station)
    {
        // Directory stations and ones filed under no network have no featured entry to refresh, so
        // they come back unchanged.
        if (station.IsFromDirectory || station.Network is null) return station;

        // Matching is by Id, so a featured station's Id must stay the same across releases for a
        // kept copy to find its current entry.
        var featured = Stations.FirstOrDefault(candidate => candidate.Id == station.Id);

        // The video flag is OR-ed so a kept station marked as video stays video even if the
        // current entry isn't; a station whose Id is no longer featured comes back as it was kept.
        return featured is null ? station : featured with { Video = featured.Video || station.Video };
    }

    // The networks whose stations are featured.
    public static readonly IReadOnlyList<string> Networks =
    [
        SomaFm, Frisky, RadioParadise, Nightride, TheLot, Nts,
    ];

    // Networks looked up in the directory under a different name.
    public static readonly IReadOnlyDictionary<string, string> LookedUp = new Dictionary<string, string>
    {
        [Frisky] = "frisky",
    };

    // The page where a listener can support each network.
    public static readonly IReadOnlyDictionary<string, string> SupportPages =
        new Dictionary<string, string>
        {
            [SomaFm] = "https://somafm.com/support/",
            [RadioParadise] = "https://radioparadise.com/support",
            [Nightride] = "https://www.patreon.com/nightridefm",
            [TheLot] = "https://www.thelotradio.com/shop",
            [Nts] = "https://www.nts.live/supporters",
        };

    // The domains each network's websites and streams are served from.
    static readonly (string Domain, string Network)[] Hosts =
    [
        ("somafm.com", SomaFm),
        ("radioparadise.com", RadioParadise),
        ("nightride.fm", Nightride),
        ("thelotradio.com", TheLot),
        ("nts.live", Nts),
        ("ntslive.net", Nts),
    ];

    // The page that supports the network the station belongs to. A station filed under no
    // network is matched by the host of its website or stream.
    public static string? SupportPage(RadioStation station)
    {
        // Matching on the exact host or a dot-prefixed suffix lets "ice1.somafm.com" map to SomaFM
        // while a host such as "notsomafm.com" does not.
        static bool Within(string host, string domain) => host == domain || host.EndsWith('.' + domain);

        var network = station.Network;

        if (network is null)
        {
            // The homepage is tried before the stream, and the first address whose host maps to a
            // known network wins.
            foreach (var address in (string?[])[station.Homepage, station.StreamUrl])
            {
                // Blank, relative or malformed addresses are skipped rather than failing the
                // lookup.
                if (address is null || !Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri))
                    continue;

                // Hosts are lower-cased because the domains in Hosts are written in lower case and
                // compared with ==.
                var host = uri.Host.ToLowerInvariant();
                // When nothing matches, FirstOrDefault gives a default tuple whose Network is
                // null, so the loop moves on.
                network = Hosts.FirstOrDefault(known => Within(host, known.Domain)).Network;

                if (network is not null) break;
            }
        }

        // A network with no support page, such as FRISKY, yields null even when it is known.
        return network is not null && SupportPages.TryGetValue(network, out var page) ? page : null;
    }

    /// <summary>
    /// A SomaFM channel plays its 320k AAC HLS stream first, keeping the 128k MP3 stream as Backup;
    /// both share the Id, name, homepage and tags.
    /// </summary>
    static RadioStation Soma(string channel, string name, params string[] tags)
    {
        // The 128k MP3 stream is the fallback.
        var fallback = Station(SomaFm, $"somafm:{channel}", name,
            $"https://ice1.somafm.com/{channel}-128-mp3", MinEfficientBitrate,
            $"https://somafm.com/{channel}/", tags);

        // The Backup keeps the MP3 codec and bitrate from Station, so the fallback still passes
        // IsHighQuality only if MP3 at 128 is not judged by the plain-codec rule.
        return fallback with
        {
            StreamUrl = $"https://hls.somafm.com/hls/{channel}/320k/program.m3u8",
            Codec = "AAC", Bitrate = 320, Backup = fallback,
        };
    }

    /// <summary>
    /// A Radio Paradise mix pairs a 320k AAC stream with a 192k MP3 fallback; best and everyday are
    /// path names on the same host.
    /// </summary>
    static RadioStation Paradise(string mix, string best, string everyday, string name, params string[] tags)
    {
        // The 192k stream is the fallback.
        var fallback = Station(RadioParadise, $"radioparadise:{mix}", name,
            $"http://stream.radioparadise.com/{everyday}", MinBitrate, "https://radioparadise.com", tags);

        return fallback with
        {
            StreamUrl = $"https://stream.radioparadise.com/{best}",
            Codec = "AAC", Bitrate = 320, Backup = fallback,
        };
    }

    /// <summary>
    /// Every station is built as MP3 in the United States; Nightride gets no country, and callers
    /// override codec, country or video with a with-expression.
    /// </summary>
    static RadioStation Station(
        string network, string id, string name, string url, int bitrate, string homepage,
        params string[] tags) => new()
        {
            Id = id, Name = name, StreamUrl = url, Homepage = homepage,
            Tags = [.. tags], Country = network is Nightride ? string.Empty : "United States",
            CountryCode = network is Nightride ? string.Empty : "US",
            Codec = "MP3", Bitrate = bitrate, Network = network,
        };

    // The featured stations of each network.
    public static readonly IReadOnlyList<RadioStation> Stations =
    [
        // SomaFM's channels.
        Soma("groovesalad", "Groove Salad", "ambient", "downtempo", "chillout"),
        Soma("gsclassic", "Groove Salad Classic", "ambient", "downtempo", "chillout"),
        Soma("dronezone", "Drone Zone", "ambient", "drone", "space"),
        Soma("deepspaceone", "Deep Space One", "ambient", "space", "experimental"),
        Soma("spacestation", "Space Station Soma", "electronic", "ambient", "space"),
        Soma("lush", "Lush", "chillout", "electronic", "vocal"),
        Soma("secretagent", "Secret Agent", "lounge", "downtempo", "soundtrack"),
        Soma("illstreet", "Illinois Street Lounge", "lounge", "exotica", "jazz"),
        Soma("beatblender", "Beat Blender", "deep house", "downtempo", "electronic"),
        Soma("thetrip", "The Trip", "progressive house", "trance", "electronic"),
        Soma("cliqhop", "cliqhop idm", "idm", "electronic", "experimental"),
        Soma("dubstep", "Dub Step Beyond", "dubstep", "dub", "electronic"),
        Soma("fluid", "Fluid", "hip hop", "instrumental", "downtempo"),
        Soma("vaporwaves", "Vaporwaves", "vaporwave", "electronic", "chillout"),
        Soma("defcon", "DEF CON Radio", "electronic", "techno", "breaks"),
        Soma("synphaera", "Synphaera Radio", "ambient", "synthwave", "electronic"),
        Soma("darkzone", "The Dark Zone", "dark ambient", "ambient", "experimental"),
        Soma("missioncontrol", "Mission Control", "ambient", "space", "experimental"),
        Soma("n5md", "n5MD Radio", "ambient", "idm", "post rock"),
        Soma("u80s", "Underground 80s", "80s", "new wave", "synthpop"),
        Soma("seventies", "Left Coast 70s", "70s", "rock", "pop"),
        Soma("bagel", "BAGeL Radio", "alternative", "rock", "indie"),
        Soma("indiepop", "Indie Pop Rocks!", "indie", "pop", "rock"),
        Soma("poptron", "PopTron", "electropop", "indie", "pop"),
        Soma("covers", "Covers", "covers", "rock", "pop"),
        Soma("folkfwd", "Folk Forward", "folk", "indie", "americana"),
        Soma("bootliquor", "Boot Liquor", "americana", "country", "roots"),
        Soma("thistle", "ThistleRadio", "celtic", "folk", "world"),
        Soma("suburbsofgoa", "Suburbs of Goa", "world", "asian", "electronic"),
        Soma("sonicuniverse", "Sonic Universe", "jazz", "nu jazz", "avant-garde"),
        Soma("reggae", "Heavyweight Reggae", "reggae", "ska", "rocksteady"),
        Soma("metal", "Metal Detector", "metal", "rock", "heavy metal"),
        Soma("digitalis", "Digitalis", "electronic", "alternative", "rock"),
        Soma("sf1033", "SF 10-33", "ambient", "scanner", "experimental"),

        // Radio Paradise's three mixes.
        Paradise("main", "aac-320", "mp3-192", "Radio Paradise Main Mix",
            "eclectic", "rock", "world"),
        Paradise("mellow", "mellow-320", "mellow-192", "Radio Paradise Mellow Mix",
            "eclectic", "chillout", "acoustic"),
        Paradise("rock", "rock-320", "rock-192", "Radio Paradise Rock Mix",
            "rock", "classic rock", "alternative"),

        // Nightride FM's three channels, each its own genre and stream.
        Station(Nightride, "nightride:nightride", "Nightride FM",
            "https://stream.nightride.fm/nightride.mp3", 320, "https://nightride.fm",
            "synthwave", "retrowave", "electronic"),
        Station(Nightride, "nightride:chillsynth", "Chillsynth",
            "https://stream.nightride.fm/chillsynth.mp3", 320, "https://nightride.fm",
            "synthwave", "chillwave", "chillout"),
        Station(Nightride, "nightride:darksynth", "Darksynth",
            "https://stream.nightride.fm/darksynth.mp3", 320, "https://nightride.fm",
            "darksynth", "synthwave", "electronic"),

        // The Lot Radio's live video stream.
        Station(TheLot, "thelot:live", "The Lot Radio",
            "https://livepeercdn.studio/hls/85c28sa2o8wppm58/index.m3u8", 0,
            "https://www.thelotradio.com", "dj sets", "house", "electronic")
            with { Video = true, Codec = "H.264" },

        // NTS's two channels.
        Station(Nts, "nts:1", "NTS 1",
            "https://stream-relay-geo.ntslive.net/stream", 0, "https://www.nts.live",
            "dj sets", "eclectic", "electronic")
            with { Country = "United Kingdom", CountryCode = "GB" },

        Station(Nts, "nts:2", "NTS 2",
            "https://stream-relay-geo.ntslive.net/stream2", 0, "https://www.nts.live",
            "dj sets", "eclectic", "experimental")
            with { Country = "United Kingdom", CountryCode = "GB" },
    ];
}
