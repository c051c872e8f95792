/*
 * Builds preview windows for the track info and artwork windows from two FLAC files generated on
 * first use. Each public factory creates a fresh AudioPlayer and AppSettings and passes sample
 * paths, a parsed Track or null, plus a label string where the target takes one. The paths resolve
 * through Folder, which calls MakeSamples once and caches the result in _folder. MakeSamples wipes
 * and recreates a temp folder and renders JPEG covers with Cover. MakeTrack then encodes a short
 * sine tone per file and writes shared album tags before a per-track callback adds the
 * track-specific tags and pictures.
 */
using Avalonia.Controls;
using Lucent.Export;
using Lucent.Mac.Audio;
using Lucent.Playlist;
using Lucent.Settings;

namespace Lucent.Mac;

/// <summary>
/// Preview windows for the track info and artwork windows, backed by generated sample tracks.
/// </summary>
internal static class TrackInfoPreviews
{
	/// <summary>
	/// Null until Folder is first read; afterwards holds the sample folder for the rest of the
	/// process.
	/// </summary>
	private static string? _folder;

	public static Window TrackInfo()
	{
		AudioPlayer player = new();
		AppSettings settings = new();
		return TrackInfoWindow.CreatePreview(player, settings, [NightDrive], "Song");
	}

	public static Window TrackInfoLyrics()
	{
		AudioPlayer player = new();
		AppSettings settings = new();
		return TrackInfoWindow.CreatePreview(player, settings, [NightDrive], "Lyrics");
	}

	public static Window TrackInfoFile()
	{
		AudioPlayer player = new();
		AppSettings settings = new();
		return TrackInfoWindow.CreatePreview(player, settings, [NightDrive], "File");
	}

	public static Window TrackInfoSeveral()
	{
		AudioPlayer player = new();
		AppSettings settings = new();
		// Passing two paths gives the window a multi-track selection instead of a single track.
		return TrackInfoWindow.CreatePreview(player, settings, [NightDrive, LowTide], "Song");
	}

	public static Window Artwork()
	{
		AudioPlayer player = new();
		AppSettings settings = new();
		return ArtworkWindow.CreatePreview(player, settings, Track.FromFile(NightDrive));
	}

	public static Window ArtworkEmpty()
	{
		AudioPlayer player = new();
		AppSettings settings = new();
		// A null track shows the artwork window with nothing loaded.
		return ArtworkWindow.CreatePreview(player, settings, null);
	}

	private static string NightDrive => Path.Combine(Folder, "03 Night Drive.flac");
	private static string LowTide => Path.Combine(Folder, "04 Low Tide.flac");

	/// <summary>
	/// Because of ??=, reading NightDrive or LowTide triggers MakeSamples only while _folder is
	/// still null.
	/// </summary>
	private static string Folder => _folder ??= MakeSamples();

	private static string MakeSamples()
	{
		string folder = Path.Combine(Path.GetTempPath(), "lucent-screenshots", "samples");
		// Deleting any earlier folder means each run starts from freshly encoded files, not tags
		// saved by a previous run.
		if (Directory.Exists(folder))
		{
			Directory.Delete(folder, true);
		}

		Directory.CreateDirectory(folder);

		const int front = 1200;
		// The three covers use different sizes (1200, 800, 1000 px), so the previews show artwork
		// of varying dimensions.
		byte[] frontCover = Cover(front, new SkiaSharp.SKColor(43, 27, 94), new SkiaSharp.SKColor(242, 107, 138), "COASTAL LIGHTS");
		byte[] backCover = Cover(800, new SkiaSharp.SKColor(16, 42, 67), new SkiaSharp.SKColor(79, 195, 201), "SIDE B");
		byte[] otherCover = Cover(1000, new SkiaSharp.SKColor(14, 59, 46), new SkiaSharp.SKColor(232, 197, 71), "LOW TIDE");

		// 220.0 is the sine frequency in hertz used by MakeTrack.
		MakeTrack(Path.Combine(folder, "03 Night Drive.flac"), 220.0, file =>
		{
			file.Tag.Title = "Night Drive";
			file.Tag.Track = 3;
			file.Tag.BeatsPerMinute = 104;
			file.Tag.Comment = "Recorded live to tape in one take, late at night.";
			file.Tag.Lyrics = "Headlights on the water\nThe city going slow\nWe follow the coast road\nWherever the lights go\n\nTurn the radio up now\nThe night is long and wide";
			file.Tag.Pictures =
			[
				new TagLib.Picture(new TagLib.ByteVector(frontCover)) { Type = TagLib.PictureType.FrontCover, MimeType = "image/jpeg" },
				new TagLib.Picture(new TagLib.ByteVector(backCover)) { Type = TagLib.PictureType.BackCover, MimeType = "image/jpeg" },
			];
		});

		MakeTrack(Path.Combine(folder, "04 Low Tide.flac"), 330.0, file =>
		{
			file.Tag.Title = "Low Tide";
			file.Tag.Track = 4;
			file.Tag.BeatsPerMinute = 92;
			file.Tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(otherCover)) { Type = TagLib.PictureType.FrontCover, MimeType = "image/jpeg" }];
		});

		return folder;
	}

	private static void MakeTrack(string path, double pitch, Action<TagLib.File> tag)
	{
		using (FileStream fs = File.Create(path))
		using (FlacEncoder encoder = new(fs, 44100, 2, 16, FlacCompression.Normal))
		{
			// 44100 × 6 = 264,600 frames, which is six seconds at 44.1 kHz.
			const int frames = 44100 * 6;
			// Interleaved stereo: frame i stores left at 2i and right at 2i+1, so both channels
			// carry the same tone.
			int[] pcm = new int[frames * 2];
			for (int i = 0; i < frames; i++)
			{
				// The amplitude stays well inside the 16-bit range; for pitch 220 and i = 50 the
				// phase is about 1.567 rad, sin is about 0.99999, and the cast truncates 5999.96
				// to 5999.
				int sample = (int)(Math.Sin(2 * Math.PI * pitch * i / 44100.0) * 6000);
				pcm[(2 * i) + 0] = sample;
				pcm[(2 * i) + 1] = sample;
			}

			encoder.Write(pcm);
			// The encoder and stream are closed at the end of this block, before TagLib reopens
			// the same path.
			encoder.Finish();
		}

		using TagLib.File file = TagLib.File.Create(path);
		file.Tag.Performers = ["Neon Harbor"];
		file.Tag.AlbumArtists = ["Neon Harbor"];
		file.Tag.Album = "Coastal Lights";
		file.Tag.Year = 2021;
		file.Tag.TrackCount = 11;
		file.Tag.Disc = 1;
		file.Tag.DiscCount = 1;
		file.Tag.Genres = ["Synthwave"];
		file.Tag.Composers = ["M. Calder"];
		// The callback runs after the shared tags, so it can overwrite any of them before Save
		// writes everything to disk.
		tag(file);
		file.Save();
	}

	internal static byte[] Cover(int size, SkiaSharp.SKColor from, SkiaSharp.SKColor to, string text)
	{
		using SkiaSharp.SKBitmap bitmap = new(size, size);
		using (SkiaSharp.SKCanvas canvas = new(bitmap))
		{
			using SkiaSharp.SKPaint backing = new()
			{
				Shader = SkiaSharp.SKShader.CreateLinearGradient(
					new SkiaSharp.SKPoint(0, 0),
					new SkiaSharp.SKPoint(size, size),
					new[] { from, to },
					SkiaSharp.SKShaderTileMode.Clamp),
			};
			// The gradient runs diagonally from the top-left corner to the bottom-right corner.
			canvas.DrawRect(0, 0, size, size, backing);

			using SkiaSharp.SKPaint sun = new()
			{
				Color = new SkiaSharp.SKColor(255, 227, 163, 208),
				IsAntialias = true,
			};
			// For size 1200 the circle is centred at (600, 744) with radius 264.
			canvas.DrawCircle(size * 0.50f, size * 0.62f, size * 0.22f, sun);

			using SkiaSharp.SKPaint hills = new()
			{
				Color = from.WithAlpha(224),
			};
			// This band covers 0.66 to 1.0 of the height and hides the lower part of the circle.
			canvas.DrawRect(0, size * 0.66f, size, size * 0.34f, hills);

			using SkiaSharp.SKPaint line = new()
			{
				Color = to.WithAlpha(144),
				StrokeWidth = size / 160f,
				IsAntialias = true,
			};
			for (int i = 0; i < 6; i++)
			{
				// Each step moves down 4.5% and trims 3% from both ends; at i = 5 the line is at y
				// = 0.925 and spans 0.35 to 0.65.
				float y = size * (0.70f + (i * 0.045f));
				canvas.DrawLine(size * (0.20f + (i * 0.03f)), y, size * (0.80f - (i * 0.03f)), y, line);
			}

			using SkiaSharp.SKPaint type = new()
			{
				Color = SkiaSharp.SKColors.White,
				TextSize = size / 14f,
				IsAntialias = true,
				TextAlign = SkiaSharp.SKTextAlign.Center,
			};
			canvas.DrawText(text, size / 2f, size * 0.16f, type);
		}

		using SkiaSharp.SKImage image = SkiaSharp.SKImage.FromBitmap(bitmap);
		using SkiaSharp.SKData data = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 88);
		// The JPEG bytes at quality 88 match the image/jpeg MIME type set on the embedded
		// pictures.
		return data.ToArray();
	}
}
