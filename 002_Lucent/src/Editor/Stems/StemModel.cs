using System.Net.Http;
using System.Security.Cryptography;
using Lucent.Settings;

namespace Lucent.Editor.Stems;

/// <summary>
/// The stem splitter's trained weights: htdemucs, made to run under ONNX Runtime.
///
/// It's ~90 MB, so it isn't in the installer: it's downloaded the first time someone asks for a
/// stem, checked against its SHA-256, and kept.
/// </summary>
public static class StemModel
{
    /// <summary>Which trained weights this is.</summary>
    public const string Version = "v1";

    const string ReleaseUrl = "https://stems.example/releases/download/stem-model-v1/";
    const string FileName = "htdemucs.onnx";

    /// <summary>How big, for the prompt that asks before downloading it.</summary>
    public const int DownloadMegabytes = 90;

    /// <summary>
    /// Where it is. LUCENT_STEM_MODEL overrides it — for builds made without the model (a
    /// self-test in CI, say) and for sharing one copy between machines.
    /// </summary>
    public static string FilePath =>
        Environment.GetEnvironmentVariable("LUCENT_STEM_MODEL") is { Length: > 0 } path
            ? path
            : Path.Combine(AppDataFolder.Path, "Stems", "htdemucs-v1.onnx");

    public static bool IsDownloaded => File.Exists(FilePath);

    /// <summary>
    /// Downloads the model, checks its SHA-256 against the release, and only then puts it where
    /// it belongs — a connection dropping half way leaves nothing that will fail later on.
    /// </summary>
    public static async Task DownloadAsync(Action<double> progress, CancellationToken cancellation)
    {
        if (IsDownloaded)
        {
            return;
        }

        // The checksum file is fetched before any bytes of the model, so a failure here leaves
        // nothing on disk; only its first word, up to a space or newline, is taken as the hash.
        var checksumText = await Http.GetStringAsync(ReleaseUrl + FileName + ".sha256", cancellation);
        var expected = checksumText.Split([' ', '\n'])[0].Trim();

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Bytes go to a ".part" file beside the target, so IsDownloaded stays false until the
        // checked file is moved into place.
        var partial = FilePath + ".part";

        try
        {
            using (var response = await Http.GetAsync(ReleaseUrl + FileName, HttpCompletionOption.ResponseHeadersRead, cancellation))
            {
                response.EnsureSuccessStatusCode();

                // When the server doesn't say how big it is, the advertised size stands in for it.
                var total = response.Content.Headers.ContentLength ?? DownloadMegabytes * 1000000L;
                await using var source = await response.Content.ReadAsStreamAsync(cancellation);
                await using var target = File.Create(partial);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

                var buffer = new byte[64 * 1024];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellation)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    // Hashing as the bytes arrive avoids reading the 90 MB file a second time to
                    // check it.
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    progress?.Invoke(Math.Min(1, done / (double)total));
                }

                var actual = Convert.ToHexString(hash.GetHashAndReset());
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    // A model that isn't the one the release describes would give stems nobody can
                    // reproduce — and wouldn't fail until the numbers come out subtly wrong.
                    throw new IOException("The stem splitter didn't download properly (it came out different from the original). Try again.");
                }
            }

            // Only reached once the hash has matched; overwrite replaces anything left at the
            // final path.
            File.Move(partial, FilePath, overwrite: true);
        }
        finally
        {
            // Runs after a failure, a cancellation or a successful move; after the move the
            // ".part" file is gone, so nothing is deleted then.
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }
        }
    }

    /// <summary>
    /// No client timeout, because a large download can take long; stopping it is left to the
    /// cancellation token.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// <summary>
    /// One splitter for the whole editor — loading it is costly, so it's opened when something
    /// first applies stems and kept.
    /// </summary>
    static StemSplitter? _splitter;
    static readonly object Gate = new();
    /// <summary>
    /// The lock makes two threads asking at once open only one splitter; the FilePath read at that
    /// moment is the one kept.
    /// </summary>
    public static StemSplitter Splitter { get { lock (Gate) return _splitter ??= StemSplitter.Open(FilePath, true); } }
}
