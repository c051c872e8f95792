using System;
using System.Collections.Generic;
using System.Linq;

namespace Lucent.Radio;

// =====================================================================
// RadioStation - a thin, pure-data snapshot of one Icecast / Shoutcast
// stream. Rendering is the consumer's job.
// =====================================================================

/// <summary>
/// An immutable snapshot of one radio stream: enough to render a
/// browse row, a now-playing line, and a pin/edit round-trip.
/// <para>
/// Value semantics (being a <c>record</c>): two stations built from
/// the same directory entry compare equal. Bitrate accepts kbps *or*
/// bps - anything from 10'000 up is bps and is rounded to kbps on the way
/// in.
/// </para>
/// </summary>
public sealed record RadioStation {
	/// <summary>
	/// URL-ish identifier. Directory stations use the stream URL; ids
	/// containing a <c>:</c> are treated as not coming from the directory
	/// (see <see cref="IsFromDirectory"/>).
	/// </summary>
	public string Id { get; init; } = string.Empty;

	/// <summary>
	/// Station display name (ICY icy-name / directory field). May be
	/// empty for sparsely-tagged entries.
	/// </summary>
	public string Name { get; init; } = string.Empty;

	/// <summary>Icecast mount URL (what gets played).</summary>
	public string StreamUrl { get; init; } = string.Empty;

	/// <summary>Homepage URL, when the directory supplied one.</summary>
	public string? Homepage { get; init; }

	/// <summary>Logo/favicon URL, when the directory supplied one.</summary>
	public string? Logo { get; init; }

	/// <summary>
	/// Raw canonical genre tags (ICY <c>icy-genre</c> / directory tags),
	/// as-received. The display layer normalises via
	/// <see cref="Lucent.Radio.Genres"/>. <see cref="Details"/> shows these.
	/// </summary>
	public List<string> Tags { get; init; } = new();

	/// <summary>Country/region label. Empty when unknown.</summary>
	public string Country { get; init; } = string.Empty;

	/// <summary>ISO country code, when the directory supplied one.</summary>
	public string CountryCode { get; init; } = string.Empty;

	/// <summary>Codec label for the row meta (e.g. <c>"MP3"</c>).</summary>
	public string Codec { get; init; } = string.Empty;

	/// <summary>Bitrate in kbps. Setter normalises bps input (&gt;= 10'000).</summary>
	public int Bitrate {
		// Values of 10'000 and up are taken as bps and rounded to the nearest kbps, so 128000
		// becomes 128 and 44100 becomes 44. Lower values are kept as kbps, and negatives clamp to
		// 0.
		get; init => field = value >= 10_000 ? (int)Math.Round(value / 1000.0) : Math.Max(0, value);
	} = 0;

	/// <summary>Directory vote count.</summary>
	public int Votes { get; init; } = 0;

	/// <summary>Directory click count.</summary>
	public int Clicks { get; init; } = 0;

	/// <summary>Directory trend.</summary>
	public int Trend { get; init; } = 0;

	/// <summary>Per-row backup stream.</summary>
	public RadioStation? Backup { get; init; } = null;

	/// <summary>Network label.</summary>
	public string? Network { get; init; }

	/// <summary>
	/// True when the directory explicitly tagged the stream as video.
	/// </summary>
	public bool Video { get; init; } = false;

	/// <summary>
	/// The video decision: this station's codec is one of
	/// <see cref="VideoCodecs"/> (e.g. H.264/AVC), OR the directory
	/// tagged it <see cref="Video"/>.
	/// </summary>
	public bool HasVideo => Video || IsVideoCodec(Codec);

	/// <summary>True when <see cref="Id"/> contains no <c>:</c>.</summary>
	public bool IsFromDirectory => !Id.Contains(':');

	/// <summary>Value equality, comparing <see cref="Tags"/> by content.</summary>
	public bool Equals(RadioStation? other) =>
		other is not null && Id == other.Id && Name == other.Name && StreamUrl == other.StreamUrl
		&& Homepage == other.Homepage && Logo == other.Logo && Tags.SequenceEqual(other.Tags)
		&& Country == other.Country && CountryCode == other.CountryCode && Codec == other.Codec
		&& Bitrate == other.Bitrate && Votes == other.Votes && Clicks == other.Clicks && Trend == other.Trend
		&& Equals(Backup, other.Backup) && Network == other.Network && Video == other.Video;

	/// <summary>Hash consistent with <see cref="Equals(RadioStation?)"/>.</summary>
	public override int GetHashCode() => HashCode.Combine(Id, Name, StreamUrl, Codec, Bitrate, Tags.Count);

	/// <summary>True when <paramref name="codec"/> is a codec treated as VIDEO.</summary>
	public static bool IsVideoCodec(string codec) {
		// Uppercased once because the VideoCodecs entries are all uppercase and Contains is
		// case-sensitive.
		string up = codec.ToUpperInvariant();
		// Substring match rather than equality, so labels like "H.264/AAC" or "MPEG4 AVC" still
		// count as video. A null codec throws here.
		return VideoCodecs.Any(up.Contains);
	}

	/// <summary>
	/// One row/candidate meta line, "tags... · Country · Bitrate kbps CODEC".
	/// <paramref name="tags"/> caps how many genre parts appear (0 keeps
	/// just country and codec).
	/// </summary>
	public string Details(int tags = 2) {
		// A tags value of 0 or less yields no genre parts, and Take stops early when fewer tags
		// exist.
		List<string> parts = Tags.Take(tags).Select(Genres.Display).ToList();
		if (Country.Length > 0) parts.Add(Country);
		string codec = Codec.Trim().ToUpperInvariant();
		// Bitrate 0 means unknown, so the kbps part is dropped and only the codec is shown when
		// there is one.
		if (Bitrate > 0)
			parts.Add(codec.Length > 0 ? $"{Bitrate} kbps {codec}" : $"{Bitrate} kbps");
		else if (codec.Length > 0)
			parts.Add(codec);
		// Empty parts are never added, so there is no stray separator. With no tags, country,
		// bitrate or codec the result is an empty string.
		return string.Join(" · ", parts);
	}

	/// <summary>
	/// Entries must stay uppercase to match the uppercased codec. Both dotted and undotted
	/// spellings are listed because the match is plain substring.
	/// </summary>
	static readonly string[] VideoCodecs = { "H.264", "H264", "AVC", "H.265", "H265", "HEVC", "VP8", "VP9", "AV1", "MPEG4", "MPEG-4", "THEORA" };
}
