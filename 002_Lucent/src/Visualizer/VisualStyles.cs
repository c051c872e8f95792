namespace Lucent.Visualizer;

/// <summary>
/// The families and tags visuals are grouped and filtered by: the names the program knows, in the
/// order pickers show them, and the reading of a preset's <c>// Family:</c> and <c>// Tags:</c> headers.
/// </summary>
public static class VisualStyles
{
	/// <summary>The known families, in picker order; any other family sorts after these.</summary>
	public static IReadOnlyList<string> Families { get; } = ["Fractal", "MilkDrop", "AVS"];

	/// <summary>The known tags, in picker order; any other tag sorts after these.</summary>
	static readonly string[] Tags = ["Particles", "Retro", "MilkDrop", "AVS"];

	/// <summary>A family header's name, spelled as the known family it matches; null when there's none.</summary>
	public static string? FamilyName(string? header)
	{
		string name = header?.Trim() ?? string.Empty;
		if (name.Length == 0)
			return null;
		return Families.FirstOrDefault(family => family.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name;
	}

	/// <summary>The tags in a comma separated list, each once, spelled as the known tag it matches.</summary>
	public static IReadOnlyList<string> TagNames(string? list)
		=> (list ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
			.Select(tag => Tags.FirstOrDefault(known => known.Equals(tag, StringComparison.OrdinalIgnoreCase)) ?? tag)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

	/// <summary>Where a tag sorts: the known tags in their order, then the rest.</summary>
	public static int TagOrder(string tag)
	{
		int index = Array.FindIndex(Tags, known => known.Equals(tag, StringComparison.OrdinalIgnoreCase));
		return index < 0 ? int.MaxValue : index;
	}
}
