namespace Lucent.Radio;

public enum RadioCodec { Mp3, Aac }

public enum RadioSort { Popular, Votes, Trending, Name, Bitrate }

/// <summary>A search of the station directory: words in the name or tags, a genre's tag, a
/// country, a bitrate floor in kbps, the order, how many stations, and whether only video.</summary>
public sealed record RadioQuery(string Text, string? Tag, string? CountryCode, int MinBitrate,
    RadioSort Sort, int Limit, bool VideoOnly);
