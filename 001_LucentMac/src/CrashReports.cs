/*
 * Gathers crash information for the macOS build. Start hands the crash reporter a host carrying
 * app and system details, the tail of ErrorLog, and a callback that scans DiagnosticReports for
 * Lucent .ips files newer than a given time. Read turns each file into a CrashReport with one
 * exception, its crashed-thread frames and a short system log, using ReadString for most string
 * lookups so that malformed data gives nulls or a skipped file.
 */
using System.Text;
using System.Text.Json;
using Lucent.Diagnostics;

namespace Lucent.Mac;

public static class CrashReports {
    public static void Start() {
        // SystemVersion and GraphicsCards are lambdas, so they are evaluated whenever the reporter
        // calls them, while Version is read once here.
        CrashReporter.Start(new CrashReportHost {
            Platform = "macOS",
            Version = AppInfo.Version,
            SystemVersion = () => AppInfo.SystemVersion,
            GraphicsCards = () => AppInfo.GraphicsCards,
            RecentErrors = ErrorLog.ReadTail,
            FindSystemCrashes = FindSystemCrashes
        });
    }

    private static string ReportsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Logs", "DiagnosticReports");

    // Native macOS crash reports for Lucent, found in ~/Library/Logs/DiagnosticReports as
    // Lucent*.ips. A report that can't be read is simply skipped; this never throws.
    private static IEnumerable<CrashReport> FindSystemCrashes(DateTime since) {
        List<CrashReport> reports = [];
        try {
            DirectoryInfo folder = new(ReportsFolder);
            if (!folder.Exists) return reports;
            // Only files written after since qualify, and they are taken oldest first and capped
            // at ten, so with fifteen new reports the five latest are left out.
            foreach (FileInfo file in folder.GetFiles("Lucent*.ips")
                .Where(file => file.LastWriteTimeUtc > since)
                .OrderBy(file => file.LastWriteTimeUtc)
                .Take(10)) {
                CrashReport? report = Read(file);
                if (report != null) reports.Add(report!);
            }
        } catch {
        }
        return reports;
    }

    // The .ips format is a short JSON header line, then the report body as JSON.
    private static CrashReport? Read(FileInfo file) {
        try {
            string text = File.ReadAllText(file.FullName, Encoding.UTF8);
            int newline = text.IndexOf('\n');
            if (newline < 0) return null;
            using JsonDocument header = JsonDocument.Parse(text[..newline]);
            // The header must have bug_type "309" and an app_name (or, failing that, a name)
            // exactly equal to "Lucent"; otherwise the body is never parsed.
            if (!header.RootElement.TryGetProperty("bug_type", out JsonElement bug) ||
                bug.GetString() != "309" ||
                !string.Equals(ReadString(header.RootElement, "app_name") ?? ReadString(header.RootElement, "name"),
                    "Lucent", StringComparison.Ordinal)) return null;
            using JsonDocument document = JsonDocument.Parse(text[(newline + 1)..]);
            JsonElement root = document.RootElement;

            JsonElement exception;
            // Without an exception object the default element is Undefined, so the three lookups
            // below fall back to type "Crash", no signal and no subtype.
            if (!root.TryGetProperty("exception", out exception)) exception = default;
            string type = exception.ValueKind == JsonValueKind.Object
                ? ReadString(exception, "type") ?? "Crash" : "Crash";
            string? signal = exception.ValueKind == JsonValueKind.Object
                ? ReadString(exception, "signal") : null;
            string? subtype = exception.ValueKind == JsonValueKind.Object
                ? ReadString(exception, "subtype") : null;
            // For type "EXC_BAD_ACCESS" with signal "SIGSEGV", Type becomes "EXC_BAD_ACCESS
            // (SIGSEGV)"; Message prefers subtype, then the termination indicator, then the type.
            CrashException crash = new() {
                Type = signal is null ? type : $"{type} ({signal})",
                Message = CrashReportScrubber.Scrub(subtype
                    ?? ReadString(root, "termination", "indicator") ?? type),
                Frames = CrashedThreadFrames(root)
            };

            StringBuilder system = new();
            string? termination = ReadString(root, "termination", "indicator");
            if (termination != null) system.AppendLine($"Termination: {termination}");
            // Each asi entry whose value is an array adds at most five lines prefixed by its key;
            // other entries are skipped.
            if (root.TryGetProperty("asi", out JsonElement asi) && asi.ValueKind == JsonValueKind.Object) {
                foreach (JsonProperty library in asi.EnumerateObject()) {
                    if (library.Value.ValueKind != JsonValueKind.Array) continue;
                    foreach (JsonElement line in library.Value.EnumerateArray().Take(5))
                        system.AppendLine($"{library.Name}: {line}");
                }
            }

            return new CrashReport {
                Kind = "Native crash",
                Time = file.LastWriteTimeUtc,
                Version = ReadString(header.RootElement, "app_version") ?? "",
                Exceptions = { crash },
                SystemLog = CrashReportScrubber.Scrub(system.ToString().Trim())
            };
        } catch {
            return null;
        }
    }

    // The crashed thread's stack, top frame first. Symbolicated frames carry their symbol;
    // the rest fall back to module + image offset.
    private static List<CrashFrame> CrashedThreadFrames(JsonElement root) {
        List<CrashFrame> frames = [];
        if (!root.TryGetProperty("threads", out JsonElement threads) ||
            threads.ValueKind != JsonValueKind.Array) return frames;
        List<string> images = root.TryGetProperty("usedImages", out JsonElement usedImages) &&
            usedImages.ValueKind == JsonValueKind.Array
            ? usedImages.EnumerateArray().Select(image => ReadString(image, "name") ?? "???").ToList()
            : [];
        // faultingThread picks the thread by index; only when it is missing or not an Int32 does
        // the search fall back to the first thread with triggered true.
        int faulting = root.TryGetProperty("faultingThread", out JsonElement faultingElement) &&
            faultingElement.TryGetInt32(out int faultingIndex) ? faultingIndex : -1;
        (JsonElement value, int index)? crashed = threads.EnumerateArray().Select((value, index) => (value, index))
            .FirstOrDefault(entry => entry.index == faulting ||
                (faulting < 0 && entry.value.TryGetProperty("triggered", out JsonElement triggered) &&
                 triggered.ValueKind == JsonValueKind.True));
        // If nothing matches, FirstOrDefault gives a default tuple whose element is Undefined
        // rather than null, so the ValueKind check is what returns the empty list.
        if (crashed is not { } thread || thread.value.ValueKind != JsonValueKind.Object ||
            !thread.value.TryGetProperty("frames", out JsonElement frameList)) return frames;
        foreach (JsonElement frame in frameList.EnumerateArray().Take(60)) {
            // A missing or out-of-range imageIndex gives "???", which also marks the frame as not
            // in-app; at most sixty frames are kept.
            string image = frame.TryGetProperty("imageIndex", out JsonElement imageIndex) &&
                imageIndex.TryGetInt32(out int imageValue) && imageValue >= 0 && imageValue < images.Count
                    ? images[imageValue] : "???";
            long offset = frame.TryGetProperty("imageOffset", out JsonElement offsetElement) &&
                offsetElement.TryGetInt64(out long value) ? value : 0;
            // Without a symbol the name is module plus hex offset: image "Lucent" at offset 6699
            // gives "Lucent+0x1a2b".
            frames.Add(new CrashFrame {
                Function = ReadString(frame, "symbol") ?? $"{image}+0x{offset:x}",
                Module = image,
                InApp = image.StartsWith("Lucent", StringComparison.Ordinal)
            });
        }
        return frames;
    }

    // Walks a dotted path without throwing on any missing or wrongly typed step.
    private static string? ReadString(JsonElement element, params string[] path) {
        foreach (string step in path) {
            // For ("termination", "indicator") this returns root.termination.indicator, or null
            // once a step is not an object or lacks the key, or when the final value is not a
            // string.
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(step, out element))
                return null;
        }
        return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }
}
