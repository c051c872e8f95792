namespace Lucent.Editor;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lucent.Editor.Dsp;
using Lucent.Export;

/// <summary>
/// Saves each chosen range of a recording as its own file, named and tagged with what is known
/// about it.
/// </summary>
/// <remarks>
/// The grid only adds things to the names when there is one, so a recording with no beat under it
/// comes out numbered and nothing else, and one with a grid comes out with its length and tempo.
/// The key is carried to every loop, but only when the finder was confident, because a guess
/// written into a pile of files is worse than no tag.
/// </remarks>
public static class LoopFiles
{
	/// <summary>
	/// A folder beside the recording to put the loops in, its name free.
	/// </summary>
	/// <remarks>
	/// The name says what the folder is and is numbered past anything that is already there, a file
	/// holding the name included.
	/// </remarks>
	public static string NewFolderFor(string sourcePath)
	{
		var directory = Path.GetDirectoryName(Path.GetFullPath(sourcePath))!;
		var basis = Path.GetFileNameWithoutExtension(sourcePath);
		var folder = Path.Combine(directory, basis + " loops");
		// The first copy takes no number and the second is numbered 2. The loop stops at a file of
		// that name too, because creating a folder over it would fail.
		for (var n = 2; Directory.Exists(folder) || File.Exists(folder); n++) folder = Path.Combine(directory, $"{basis} loops {n}");
		return folder;
	}

	/// <summary>
	/// The name a loop is saved under, built from the recording's own name, which loop it is, and
	/// whatever is known about it.
	/// </summary>
	/// <remarks>
	/// The length is always there. The tempo only appears when there is a grid, and the key only
	/// when it was found with confidence. Anything the filesystem cannot hold is replaced with a dash.
	/// </remarks>
	public static string Name(string sourcePath, int number, MusicalLength length, BeatGrid? grid, MusicalKey? key)
	{
		var parts = new List<string> { length.Text };
		if (grid != null) parts.Add(grid.TempoText);
		if (key is { IsSure: true } k) parts.Add(k.TagText);
		var name = $"{Path.GetFileNameWithoutExtension(sourcePath)} - loop {number} - {string.Join(", ", parts)}";
		// The set of invalid characters comes from the platform, so a name may be changed on one
		// system and left as it is on another.
		return new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
	}

	/// <summary>
	/// Writes one file per range, seamless between each.
	/// </summary>
	/// <remarks>
	/// <paramref name="progress"/> carries a fraction of the whole job rather than of one file.
	/// </remarks>
	public static IReadOnlyList<string> Save(AudioBuffer audio, IReadOnlyList<FrameRange> loops, string sourcePath, string folder,
		ExportOptions options, BeatGrid? grid, MusicalKey? key,
		Action<double>? progress, CancellationToken cancellation)
	{
		Directory.CreateDirectory(folder);
		var written = new List<string>();
		for (var i = 0; i < loops.Count; i++)
		{
			var range = loops[i];
			// With no grid the length stays at its default value, and the name below never reads
			// it.
			var length = grid?.Measure(range) ?? default;
			// Without a grid the name is built here rather than by Name, so no default length gets
			// into it.
			var name = grid == null ? $"{Path.GetFileNameWithoutExtension(sourcePath)} - loop {i + 1}" : Name(sourcePath, i + 1, length, grid, key);
			var output = Path.Combine(folder, name + options.Extension);
			var part = audio.Slice(range.Start, range.Length);
			// The loop index is copied so that progress reports made while this file is written
			// always count the files finished before it.
			var done = i;
			// Each call of f adds a fraction of one file to the files already done, so progress
			// climbs from 0 to 1 over the whole batch.
			ExportPipeline.Write(new AudioBufferSampleProvider(part), part.Frames, output, sourcePath, audioChanged: true, options, replaceExisting: true,
				f => progress?.Invoke((done + f) / loops.Count), cancellation);
			Tag(output, i + 1, grid, key);
			written.Add(output);
		}
		return written;
	}

	/// <summary>
	/// What is known goes in the file's tags as well as its name, so a loop still says what it is
	/// after it is moved out of the folder it was made in.
	/// </summary>
	/// <remarks>
	/// Only what was found is written. A format whose tags will not open is left alone rather than
	/// the whole batch, because the audio is the thing that was asked for and is already written.
	/// </remarks>
	static void Tag(string path, int number, BeatGrid? grid, MusicalKey? key)
	{
		try
		{
			using var file = TagLib.File.Create(path);
			// A title that is already in the file gets the loop number added, and a file with no
			// title takes its own name.
			var title = string.IsNullOrWhiteSpace(file.Tag.Title) ? Path.GetFileNameWithoutExtension(path) : $"{file.Tag.Title} (Loop {number})";
			file.Tag.Title = title;
			// Tags hold only whole beats per minute, so a tempo of 127.6 is written as 128.
			if (grid != null) file.Tag.BeatsPerMinute = (uint)Math.Round(grid.Tempo);
			if (key is { IsSure: true } k) file.Tag.InitialKey = k.TagText;
			file.Save();
		}
		catch (Exception)
		{
			// Some containers have no writable tags at all, so the file stands and the rest of the
			// batch still gets tagged.
		}
	}
}
