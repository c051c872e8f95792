using Lucent.Settings;

namespace Lucent.Visualizer;

/// <summary>Where the editable copy of a preset lives. A built-in preset is copied into the user's own folder before it's changed, so the original stays untouched.</summary>
public static class ShaderEditing
{
	/// <summary>The presets shipped next to the program.</summary>
	public static string BuiltInFolder => Path.Combine(AppContext.BaseDirectory, "Presets");

	// The Presets folder under the user's data folder.
	public static string UserFolder => Path.Combine(AppDataFolder.Path, "Presets");

	/// <summary>AVS presets can't be edited.</summary>
	public static bool CanEdit(PresetSource source) => !source.IsAvs;

	/// <summary>The file a preset loads from. This is the user's copy if there is one, else the preset's own file, else null.</summary>
	public static string? FileOf(PresetSource source, string? builtInFolder = null, string? userFolder = null)
	{
		// An existing user copy always wins over the preset's own file. This is what makes saved
		// edits load in place of the shipped file.
		string copy = CopyPath(source, builtInFolder ?? BuiltInFolder, userFolder ?? UserFolder);
		return File.Exists(copy) ? copy : File.Exists(source.FilePath) ? source.FilePath : null;
	}

	/// <summary>The file a preset's edits are saved to, and thereafter loaded from via <see cref="FileOf"/>. This is the user's copy of the preset, or an own preset's own file. If the file doesn't exist yet, it is created with the preset's code.</summary>
	public static string EditableFile(PresetSource source, string? builtInFolder = null, string? userFolder = null)
	{
		string copy = CopyPath(source, builtInFolder ?? BuiltInFolder, userFolder ?? UserFolder);
		if (File.Exists(copy))
			return copy;
		// An existing copy is never overwritten, so saved edits survive. The folder is created
		// first because the relative path may have subfolders.
		Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
		File.WriteAllText(copy, source.Code);
		return copy;
	}

	/// <summary>The element to save: the last recompiled one if its recompile failed, else the one showing.</summary>
	public static string Target(string showing, string? lastRecompiled, Func<string, bool> hasFailed) => lastRecompiled is { } failed && hasFailed(failed) ? failed : showing;

	/// <summary>The part of a compiler message that follows "name: ", found at the message's start or after ". ". Only its first line is kept, cut to 220 characters. Returns null when there's no name or the message doesn't mention it.</summary>
	public static string? CompileError(string problem, string? name)
	{
		if (name is null)
			return null;
		string marker = name + ": ";
		// The name must be at the start or follow ". ". A bare mention elsewhere in the message
		// doesn't count, so a marker found inside other text isn't taken for the name.
		int offset = problem.StartsWith(marker, StringComparison.Ordinal) ? 0 : problem.IndexOf(". " + marker, StringComparison.Ordinal);
		if (offset < 0)
			return null;
		// Skip the ". " in front of the name.
		if (offset > 0)
			offset += 2;
		string shown = problem[(offset + marker.Length)..].Trim();
		// First line only.
		int newline = shown.IndexOfAny(new[] { '\r', '\n' });
		if (newline >= 0)
			shown = shown[..newline].TrimEnd();
		// Over 220 characters, 219 are kept plus the ellipsis, so the result is at most 220.
		return shown.Length <= 220 ? shown : shown[..219].TrimEnd() + "…";
	}

	// A built-in preset's copy goes under the user folder at the same relative path. The copy
	// goes there by file name alone when the preset lies outside the built-in folder.
	static string CopyPath(PresetSource source, string builtInFolder, string userFolder)
	{
		// The user's own presets are edited in place.
		if (source.IsOwn)
			return source.FilePath;
		string relative = Path.GetRelativePath(builtInFolder, source.FilePath);
		// A file outside the built-in folder gives a ".." or rooted relative path. Using the file
		// name alone keeps the copy inside the user folder.
		if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
			relative = Path.GetFileName(source.FilePath);
		return Path.Combine(userFolder, relative);
	}
}
