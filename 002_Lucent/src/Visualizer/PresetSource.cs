using System.Text;
using System.Text.RegularExpressions;

namespace Lucent.Visualizer;

/// <summary>A preset's name, file and shader code. <see cref="Load"/> reads the name and author of a .milk or .avs preset from its file name. It reads a native preset's name from its first "// Name:" line.</summary>
public sealed record PresetSource(string Name, string FilePath, string Code)
{
	// An entry point named Simulate marks a particle system.
	static readonly Regex SimulatePattern = new(@"\bvoid\s+Simulate\s*\(");

	/// <summary>
	/// Decided by the file extension alone, whatever the code contains.
	/// </summary>
	public bool IsMilkDrop { get; } = IsMilkDropFile(FilePath);

	/// <summary>An .avs preset.</summary>
	public bool IsAvs { get; } = IsAvsFile(FilePath);

	/// <summary>A preset someone else wrote, either MilkDrop or AVS.</summary>
	public bool IsCommunityPreset => IsMilkDrop || IsAvs;

	/// <summary>A preset the user made under their own data folder.</summary>
	public bool IsOwn { get; init; }

	// Neither someone else's preset nor the user's own: one the program ships.
	public bool IsLucentOriginal => !IsCommunityPreset && !IsOwn;

	/// <summary>Whether this native preset is a particle system rather than a picture.</summary>
	public bool IsParticles { get; } = !IsMilkDropFile(FilePath) && !IsAvsFile(FilePath) && SimulatePattern.IsMatch(Code);

	/// <summary>The particle count from the code's own <c>// Particles: N</c> line, or <see cref="DefaultParticleCount"/> when the code doesn't state a positive one.</summary>
	public int NormalParticleCount { get; } = ReadParticleCount(Code);

	/// <summary>How many particles a preset gets when it doesn't declare a count.</summary>
	public const int DefaultParticleCount = 262144;

	// The "// Family:" header line.
	static readonly Regex FamilyPattern = new(@"^\s*//\s*Family:(.*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

	// The "// Tags:" header line: keywords the picker filters and groups by.
	static readonly Regex TagsPattern = new(@"^\s*//\s*Tags:(.*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

	// The "// Added:" header line: the date the preset was added.
	static readonly Regex AddedPattern = new(@"^\s*//\s*Added:(.*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

	// File names that don't follow the "Author - Name" shape.
	static readonly Dictionary<string, (string Name, string Author)> UnusualNames = new(StringComparer.OrdinalIgnoreCase)
	{
		["velmora_RippleNebula9"] = ("RippleNebula9", "Velmora"),
		["Drennik-liquardoblitz [ostrel's esc shader]"] = ("liquardoblitz [ostrel's esc shader]", "Drennik"),
		["New Taste"] = ("New Taste", "Nullsoft"),
		["Pulsing Shit"] = ("Pulsing Shit", "Nullsoft"),
		["Yay"] = ("Yay", "Nullsoft"),
		["Yay Mk II"] = ("Yay Mk II", "Nullsoft"),
		["Yay Mk II Dots"] = ("Yay Mk II Dots", "Nullsoft"),
		["Yay Mk III"] = ("Yay Mk III", "Nullsoft"),
	};

	/// <summary>"MilkDrop" or "AVS" for a community preset. For any other preset, it is the family named by its <c>// Family:</c> header.</summary>
	public string? Family { get; } = IsMilkDropFile(FilePath) ? "MilkDrop" : IsAvsFile(FilePath) ? "AVS" : VisualStyles.FamilyName(ReadHeader(FamilyPattern, Code));

	/// <summary>
	/// Community presets get fixed tags. A native preset gets its Tags header, plus "Particles"
	/// when it has a Simulate entry point.
	/// </summary>
	public IReadOnlyList<string> Tags { get; } = IsMilkDropFile(FilePath) ? VisualStyles.TagNames("Retro, MilkDrop") : IsAvsFile(FilePath) ? VisualStyles.TagNames("Retro, AVS") : VisualStyles.TagNames(ReadHeader(TagsPattern, Code) + (SimulatePattern.IsMatch(Code) ? ", Particles" : string.Empty));

	/// <summary>For a preset that isn't a community one, this is the date in its <c>// Added:</c> header, in UTC. Otherwise, or when the header doesn't parse, it is the file's creation time. It is null when the file is missing or can't be read.</summary>
	public DateTime? Added { get; } = ReadAdded(FilePath, Code);

	/// <summary>The author read from a community preset's file name, or null.</summary>
	public string? Author { get; init; }

	/// <summary>What a picker row presents: the name followed by "by" and the author.</summary>
	public string Label => LabelFor(Name, Author);

	/// <summary>Joins a name and an author with "by". It returns just the name when there's no author, or when the name already ends with the author in brackets.</summary>
	public static string LabelFor(string name, string? author) => author is not null && !name.EndsWith("(" + author + ")", StringComparison.OrdinalIgnoreCase) ? name + " by " + author : name;

	public static PresetSource Load(string path, string code, bool own = false)
	{
		// A native preset is named from its code and gets no author.
		if (!IsMilkDropFile(path) && !IsAvsFile(path))
			return new PresetSource(ReadName(path, code), path, code) { IsOwn = own };
		(string name, string author) = MilkDropName(path);
		return new PresetSource(name, path, code) { Author = author, IsOwn = own };
	}

	/// <summary>A community preset's name and author from its "Author - Name" file name. It returns the whole title and a null author when the file name doesn't split that way.</summary>
	public static (string Name, string Author) MilkDropName(string path)
	{
		string title = Path.GetFileNameWithoutExtension(path).Trim();
		if (UnusualNames.TryGetValue(title, out var unusual))
			return unusual;
		int separator = title.IndexOf(" - ", StringComparison.Ordinal);
		// Zero means the title starts with " - ", which leaves no author, so the whole title is
		// kept.
		if (separator <= 0)
			return (title, null!);
		// An underscore in the author part joins co-authors. "a_b - X" gives the author "a + b".
		string author = title[..separator].Trim().Replace("_", " + ", StringComparison.Ordinal);
		string name = title[(separator + 3)..].Trim();
		// Either side can be empty after trimming, as in "a -  ". The whole title is then kept,
		// with no author.
		return name.Length > 0 && author.Length > 0 ? (name, author) : (title, null!);
	}

	/// <summary>The same sources with distinct names. A name that's already taken first gains its author in brackets, then a number, until it's free. Presets that aren't community ones claim their names first.</summary>
	public static IReadOnlyList<PresetSource> WithUniqueNames(IReadOnlyList<PresetSource> presets)
	{
		var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var result = new PresetSource[presets.Count];
		// OrderBy is a stable sort, so non-community presets come first and each group keeps its
		// order. The original index records where each result goes back.
		var files = presets.Select((preset, index) => (preset, index)).OrderBy(file => file.preset.IsCommunityPreset).ToArray();
		foreach (var (preset, index) in files)
		{
			string candidate = preset.Name;
			// Two clashes with "Flow" by "Ann" give "Flow (Ann)" first and then "Flow (Ann) (2)".
			// A preset with no author goes straight to "Flow (2)".
			if (taken.Contains(candidate) && preset.Author is not null)
				candidate = preset.Name + " (" + preset.Author + ")";
			string unique = candidate;
			for (int n = 2; taken.Contains(unique); n++)
				unique = $"{candidate} ({n})";
			taken.Add(unique);
			result[index] = unique == preset.Name ? preset : preset with { Name = unique };
		}
		return result;
	}

	public static bool IsMilkDropFile(string path) => path.EndsWith(".milk", StringComparison.OrdinalIgnoreCase);

	public static bool IsAvsFile(string path) => path.EndsWith(".avs", StringComparison.OrdinalIgnoreCase);

	/// <summary>Reads a preset's code. An .avs file is read as Latin-1, and anything else with the default encoding.</summary>
	public static string ReadCode(string path) => IsAvsFile(path) ? File.ReadAllText(path, Encoding.Latin1) : File.ReadAllText(path);

	/// <summary>Same, for a preset read from a stream.</summary>
	public static string ReadCode(string path, Stream stream)
	{
		using var reader = IsAvsFile(path) ? new StreamReader(stream, Encoding.Latin1) : new StreamReader(stream);
		return reader.ReadToEnd();
	}

	// The text after a header line's marker, or null when there's no such line.
	static string? ReadHeader(Regex pattern, string code) => pattern.Match(code) is { Success: true } match ? match.Groups[1].Value.Trim() : null;

	static DateTime? ReadAdded(string path, string code)
	{
		// The date header is only read for native presets. Without the AssumeUniversal and
		// AdjustToUniversal flags, a date with no zone would be read as local time.
		if (!IsMilkDropFile(path) && !IsAvsFile(path) && DateTime.TryParse(ReadHeader(AddedPattern, code), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var date))
			return date;
		try
		{
			return File.Exists(path) ? File.GetCreationTimeUtc(path) : null;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	// The "// Particles: N" header line.
	static readonly Regex ParticleCountPattern = new(@"^\s*//\s*Particles:\s*(\d+)", RegexOptions.Multiline);

	/// <summary>
	/// Counts that don't fit an int, and a count of 0, fall back to the default.
	/// </summary>
	static int ReadParticleCount(string code) => ParticleCountPattern.Match(code) is { Success: true } match && int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int count) && count > 0 ? count : DefaultParticleCount;

	// A native preset's name comes from its first line's "// Name:" header, else from its file name.
	static string ReadName(string path, string code)
	{
		// Only the very first line is checked. A Name header further down the file is ignored.
		string firstLine = new StringReader(code).ReadLine()?.Trim() ?? string.Empty;
		return firstLine.StartsWith("// Name:", StringComparison.OrdinalIgnoreCase)
			? firstLine["// Name:".Length..].Trim()
			: Path.GetFileNameWithoutExtension(path);
	}
}
