namespace Lucent.Import;

/// <summary>
/// A file's address as playlists write them: <c>C:\Music\A B.mp3</c> or
/// <c>file:///C:/Music/A%20B.mp3</c>, and <c>/home/a/A%20B.mp3</c> on a Mac or a Linux box,
/// turned into a path.
/// </summary>
public static class FileUri
{
	/// <summary>
	/// The local path a playlist entry names, or null when it names something that isn't there
	/// to be played by Lucent, such as a stream. A full local path is returned as-is; a path
	/// relative to the playlist's own folder, as the 'Extended' m3u convention (and Linux) has
	/// it, is joined to that folder.
	/// </summary>
	public static string? Resolve(string text, string playlistFolder)
	{
		// Null means a stream or a blank line, and it passes straight through as null.
		var path = ToPath(text);
		if (path == null) return null;
		try
		{
			// A drive or UNC path counts as absolute even on Linux, where IsPathRooted would join
			// it onto the folder.
			if (IsWindowsAbsolute(path) || path.StartsWith('/') || Path.IsPathRooted(path)) return path;
			// A 'Directory\\File.mp3' playlist moved to a Mac is a relative path with backslashes
			// in it, so those become the folder's own separator before it's joined on.
			return Path.GetFullPath(Path.Combine(playlistFolder, path.Replace('\\', Path.DirectorySeparatorChar)));
		}
		catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
		{
			// A path that can't be joined or normalised is treated the same as one that isn't
			// there.
			return null;
		}
	}

	/// <summary>
	/// The spellings Windows, Linux and a Mac save playlists in for the same file, turned back
	/// into one path: <c>file:///C:/Music/A%20B.mp3</c>, <c>file://localhost/home/a/A%20B.mp3</c>,
	/// <c>file:/home/a/A.mp3</c>, and a <c>file://host/share/A.mp3</c> on a network share, kept as
	/// its <c>\\host\share</c>. A bare path is returned as it is; anything with another scheme is
	/// null. Percent-escapes are undone unless the address has a backslash in it, which says it
	/// was never escaped.
	/// </summary>
	public static string? ToPath(string text)
	{
		if (string.IsNullOrWhiteSpace(text)) return null;
		text = text.Trim();
		if (!text.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
		{
			// A bare path, with no scheme at all; the Extended convention and Linux both allow that.
			return text.Contains("://", StringComparison.Ordinal) ? null : text;
		}
		// This drops "file:" while keeping case-insensitive matching of the prefix.
		var rest = text[5..];
		// A backslash means the writer didn't escape the address, so its percent signs stand.
		var decode = !rest.Contains('\\');
		bool rooted;
		if (rest.StartsWith("///", StringComparison.Ordinal))
		{
			rest = rest[3..];
			rooted = true;
		}
		else if (rest.StartsWith("//localhost/", StringComparison.OrdinalIgnoreCase)) // Linux: no host here
		{
			rest = rest["//localhost/".Length..];
			rooted = true;
		}
		else if (rest.StartsWith("//", StringComparison.Ordinal))
		{
			rest = rest[2..]; // a //host/share/file.mp3 network share, with its host still named
			rooted = false;
		}
		else
		{
			// Every leading slash is removed here, and a rooted path gets exactly one back below.
			rest = rest.TrimStart('/'); // file:/C:/…, or XSPF's spelling of file:///home/…
			rooted = true;
		}
		if (decode)
		{
			// Malformed escapes leave the text as written instead of losing the entry.
			try { rest = Uri.UnescapeDataString(rest); } catch (UriFormatException) { }
		}
		// A drive letter means a Windows path whatever the host OS, so it always gets backslashes.
		if (rest.Length >= 2 && char.IsLetter(rest[0]) && rest[1] == ':')
			return rest.Replace('/', '\\');
		// A rooted path gets its one leading separator back.
		// A host's two stay two, so \\host\share\file.mp3 comes back as the share it is.
		if (rooted) return OperatingSystem.IsWindows()
			? "\\" + rest.Replace('/', '\\') : "/" + rest;
		return OperatingSystem.IsWindows() ? "\\\\" + rest.Replace('/', '\\') : "//" + rest;
	}

	/// <summary>
	/// 'C:\Music\…' or '\\Host\Share\…', the spellings that don't depend on what system the file's
	/// read on. <c>Path.IsPathRooted</c> alone won't do, since on a Linux box it has no idea what
	/// a drive letter is.
	/// </summary>
	static bool IsWindowsAbsolute(string path)
		=> path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '/' or '\\'
		   || path.StartsWith("\\\\", StringComparison.Ordinal);
}
