/*
 * Runs fixed cases through SharperCover.LargerCopies, ImageFormats.WidthOf, SharperCover.IsSharp
 * and StationArt.BestCover, and counts each mismatch through the local Check helper, which logs it
 * with an "::error::" prefix. An exception stops the remaining cases, is logged, and adds one to
 * the count. The return value is the number of failures, and the success line is logged only when
 * that number is zero.
 */
using System;
using System.Linq;
using Lucent.Library;

namespace Lucent.Streaming;

/// <summary>
/// Checks that covers are asked for at the size the screen can show, that the sizes stays inside
/// the sizes each service serves, that dimensions are read out of picture headers, and that a
/// track is matched off an album rather than off a single of it.
/// </summary>

public static class CoverSelfTest {
    public static int Run(Action<string> log) {
        int failures = 0;
        // Check closes over failures, so each false case raises the count that Run returns; the
        // got text is built by the caller but only shown when the case fails.
        void Check(string what, bool ok, string got) {
            if (!ok) { log($"::error::Sharper covers: {what}: got {got}."); failures++; }
        }
        // SequenceEqual compares in order, so each expected array fixes both which larger copies
        // come back and their order; an empty result is reported as "nothing".
        void Expect(string url, string[] expected) {
            var got = SharperCover.LargerCopies(url).ToArray();
            Check(url, got.SequenceEqual(expected), got.Length == 0 ? "nothing" : string.Join(", ", got));
        }

        try {
            const string spotify = "https://i.scdn.co/image/ab67616d00001e020123456789abcdef01234567";
            // A small Spotify copy must yield two candidates, while the already-large copy on the
            // next case yields only one.
            Expect(spotify, new[] { "https://i.scdn.co/image/ab67616d000082c10123456789abcdef01234567",
                                    "https://i.scdn.co/image/ab67616d0000b2730123456789abcdef01234567" });
            Expect("https://i.scdn.co/image/ab67616d0000b2730123456789abcdef01234567",     // large already
                   new[] { "https://i.scdn.co/image/ab67616d000082c10123456789abcdef01234567" });
            Expect("https://i.scdn.co/image/ab6765630000f68d0123456789abcdef01234567",
                   new[] { "https://i.scdn.co/image/ab6765630000ba8a0123456789abcdef01234567" });

            Expect("https://is1-ssl.mzstatic.com/image/thumb/Music126/v4/aa/bb/cc/x.jpg/600x600bb.jpg",
                   new[] { "https://is1-ssl.mzstatic.com/image/thumb/Music126/v4/aa/bb/cc/x.jpg/1200x1200bb.jpg" });

            // Tidal's 320x320 copy must yield 1280x1280 before 640x640.
            Expect("https://resources.tidal.com/images/aa/bb/cc/320x320.jpg",
                   new[] { "https://resources.tidal.com/images/aa/bb/cc/1280x1280.jpg",
                           "https://resources.tidal.com/images/aa/bb/cc/640x640.jpg" });

            Expect("https://content-images.p-cdn.com/images/aa/bb/cc/dd/abc_500W_500H.jpg",
                   new[] { "https://content-images.p-cdn.com/images/aa/bb/cc/dd/abc_1080W_1080H.jpg" });

            Expect("https://lh3.googleusercontent.com/abc-def=w544-h544-l90-rj",
                   new[] { "https://lh3.googleusercontent.com/abc-def=w1200-h1200-l90-rj" });

            // The query string is dropped from the YouTube candidates, and maxresdefault must come
            // before sddefault.
            Expect("https://i.ytimg.com/vi/dQw4w9WgXcQ/hqdefault.jpg?sqp=abc",
                   new[] { "https://i.ytimg.com/vi/dQw4w9WgXcQ/maxresdefault.jpg", "https://i.ytimg.com/vi/dQw4w9WgXcQ/sddefault.jpg" });

            Expect("https://i1.sndcdn.com/artworks-000-abc-large.jpg",
                   new[] { "https://i1.sndcdn.com/artworks-000-abc-t500x500.jpg" });
            Expect("https://i1.sndcdn.com/artworks-000-abc-t500x500.jpg", new string[0]);       // already chosen: nothing to ask for
            Expect("https://example.com/cover-300x300.jpg", new string[0]);                     // not a service we know

            // Both arrays hold only header bytes and no picture data, so WidthOf has to work from
            // the header alone.
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 2, 88, 0, 0, 2, 88 };          // 600 x 600
            byte[] jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46, 0x49, 0x46, 0x00, 0x01, 1, 0, 0, 1, 0, 1, 0, 0,
                            0xFF, 0xC0, 0x00, 0x11, 0x08, 0x01, 0x2C, 0x04, 0xB0, 0x03, 0x01, 0x22, 0x00, 0x02, 0x11, 0x01, 0x03, 0x11, 0x01 };   // 1200 x 300
            Check("PNG width", ImageFormats.WidthOf(png) == 600,
                  $"{ImageFormats.WidthOf(png)}");
            Check("JPEG width", ImageFormats.WidthOf(jpeg) == 1200,
                  $"{ImageFormats.WidthOf(jpeg)}");
            // Requires the 1200-wide JPEG header to count as sharp and the 600-wide PNG header not
            // to.
            Check("JPEG is sharp", SharperCover.IsSharp(jpeg) && !SharperCover.IsSharp(png),
                  "the wrong answer");

            // Both results share artist and track and differ only in collection, and the single
            // comes first, so the two BestCover cases can tell album matching from first-fit.
            const string lookups = """
                {"results":[
                  {"artistName":"Justice","trackName":"Neverender","collectionName":"Neverender - Single","artworkUrl100":"https://a/single/100x100bb.jpg"},
                  {"artistName":"Justice","trackName":"Neverender","collectionName":"Hyperdrama","artworkUrl100":"https://a/album/100x100bb.jpg"}
                ]}
                """;
            // With an album name given, the second entry must win over the earlier single, and its
            // 100x100bb size is rewritten to the 1200 asked for.
            var annie = Lucent.Radio.StationArt.BestCover(lookups, "Justice", "Neverender", "Hyperdrama", 1200);
            Check("album preferred", annie == "https://a/album/1200x1200bb.jpg", annie ?? "nothing");

            // With no album, the first matching entry is taken even though it is a single, and it
            // is sized to 600.
            var anna = Lucent.Radio.StationArt.BestCover(lookups, "Justice", "Neverender", null, 600);
            Check("first fit without an album", anna == "https://a/single/600x600bb.jpg", anna ?? "nothing");
        } catch (Exception ex) {
            // Adding one makes the run count as failed even when the exception comes before any
            // check has failed; the checks after the throw never run.
            log($"::error::Sharper covers: {ex.GetType().Name}: {ex.Message}"); return failures + 1;
        }

        if (failures == 0) log("Sharper covers: larger copies, picture widths and album matches as expected");
        return failures;
    }
}
