// Stands in for the online services the app talks to, for the app's own start (see README, Start):
// starts the stand-in servers of stubs/servers (and stubs/plex/plex.py) with what stand-ins.json
// gives them, and a proxy (Proxy.cs) that routes each host to the one serving it.
//
//     dotnet run --project stubs/servers [PORT]     prints the proxy's address, then serves until stopped
//     dotnet run --project stubs/servers -- --ca    makes the certificate authority once, prints its certificate's path
//
// Last.fm's stand-in checks signatures with the secret in LUCENT_LASTFM_SHARED_SECRET, as the app signs with it.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lucent.Stubs.Servers;

var authority = new CertificateAuthority();
if (args is ["--ca"])
{
    Console.WriteLine(Path.Combine(CertificateAuthority.Folder, "ca.crt"));
    return;
}

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "program", "stand-ins.json")))!;
var ports = new Dictionary<string, int>();

// The stations, each a made tone of its own pitch naming its songs as they change; reached by host.
var stations = new Dictionary<string, int>();
foreach (var station in data["stations"]!.AsArray())
{
    var server = new StationServer(Tone.Mp3(station!["hz"]!.GetValue<double>()), station["titles"].Deserialize<string[]>()!)
        { Icecast = station["icecast"]?.GetValue<bool>() == true };
    stations[station["host"]!.GetValue<string>()] = server.Address.Port;
}

ports["directory"] = new RadioBrowserServer(data["directory"]!.AsArray().Select(entry => new DirectoryEntry(
    (string)entry!["uuid"]!, (string)entry["name"]!, (string)entry["url"]!, (string)entry["tags"]!, (string)entry["country"]!,
    (string)entry["countrycode"]!, (string)entry["codec"]!, (int)entry["bitrate"]!, (int)entry["votes"]!, (int)entry["clicks"]!))).Address.Port;

// The live shows' schedules: NTS's shows one after another on the hour from the one on air now.
var shows = new LiveShowsServer();
var hour = new DateTimeOffset(DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour), TimeSpan.Zero);
foreach (var (channel, titles) in data["nts"]!.AsObject())
    shows.Nts[channel] = titles!.AsArray().Select((title, i) => ((string)title!, hour.AddHours(i))).ToArray();
foreach (var (chan, song) in data["paradise"]!.AsObject())
    shows.Paradise[int.Parse(chan)] = ((string)song!["artist"]!, (string)song["title"]!);
ports["shows"] = shows.Address.Port;

var secret = Environment.GetEnvironmentVariable("LUCENT_LASTFM_SHARED_SECRET") ?? "";
var lastfm = new LastfmServer(secret);
ports["lastfm"] = lastfm.Address.Port;
ports["spotify"] = new SpotifyServer((string)data["spotify"]!["refreshToken"]!).Address.Port;

var itunes = new ITunesServer();
foreach (var song in data["catalogue"]!.AsArray())
    itunes.Songs.Add(((long)song!["id"]!, (string)song["title"]!, (string)song["artist"]!, (long)song["album"]!));
ports["itunes"] = itunes.Address.Port;

var oembed = new OEmbedServer();
foreach (var (id, video) in data["videos"]!.AsObject())
    oembed.Videos[id] = ((string)video!["title"]!, (string)video["author"]!);
ports["oembed"] = oembed.Address.Port;

var bandcamp = data["bandcamp"]!;
ports["bandcamp"] = new BandcampServer((string)bandcamp["cookie"]!, bandcamp["purchases"]!.AsArray().Select(item => new BandcampItem(
    (long)item!["id"]!, (string)item["artist"]!, (string)item["title"]!, (bool)item["album"]!, (bool)item["preorder"]!,
    item["formats"]!.AsArray().ToDictionary(format => (string)format!, _ => Tone.Mp3(440))))).Address.Port;

// The stem model, made as the tests make theirs, and its checksum as the release lists it.
var model = File.ReadAllBytes(Lucent.Tests.Editor.TinyStemModel.Write(Path.GetTempFileName()));
var files = new Dictionary<string, byte[]>
{
    ["htdemucs.onnx"] = model,
    ["htdemucs.onnx.sha256"] = Encoding.ASCII.GetBytes(Convert.ToHexStringLower(SHA256.HashData(model)) + "  htdemucs.onnx\n"),
};
ports["stems"] = new LocalHttpServer((request, stream, _) => files.TryGetValue(request.Path[(request.Path.LastIndexOf('/') + 1)..], out var file)
    ? LocalHttpServer.AnswerAsync(stream, 200, "application/octet-stream", file)
    : LocalHttpServer.AnswerAsync(stream, 404, "text/plain", "not found")).Port;

// Any picture asked of an artwork host: a small blank one.
var picture = Tone.BlankPng(64);
ports["artwork"] = new LocalHttpServer((_, stream, _) => LocalHttpServer.AnswerAsync(stream, 200, "image/png", picture)).Port;

// Plex: the Python stand-in with the library given here; it prints its address first.
var library = Path.GetTempFileName();
File.WriteAllText(library, data["plex"]!.ToJsonString());
var plex = Process.Start(new ProcessStartInfo("python3",
    [Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../plex/plex.py")), library]) { RedirectStandardOutput = true })!;
AppDomain.CurrentDomain.ProcessExit += (_, _) => plex.Kill();
ports["plex"] = new Uri(plex.StandardOutput.ReadLine()!).Port;

var hosts = data["hosts"]!.AsObject().ToDictionary(pair => pair.Key, pair => (string)pair.Value!);
using var proxy = new Proxy(authority, (host, path) =>
{
    if (stations.TryGetValue(host, out int station))
    {
        // A station's mounts by their last part: a playlist, a live list and its pieces, or the stream.
        var name = path[(path.LastIndexOf('/') + 1)..];
        return (station, name.EndsWith(".m3u8") ? "/live.m3u8" : name.EndsWith(".pls") ? "/listen.pls"
            : name.StartsWith("piece") || name.StartsWith("fragment") || name.StartsWith("init") ? "/" + name : "/stream");
    }
    var service = hosts.GetValueOrDefault(host) ?? hosts.FirstOrDefault(pair => pair.Key.StartsWith("*.") && host.EndsWith(pair.Key[1..])).Value;
    return service is not null && ports.TryGetValue(service, out int port) ? (port, path) : null;
});
proxy.Start(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine(proxy.Address.ToString().TrimEnd('/'));

// What Last.fm's stand-in takes is told as it comes.
for (int told = 0; ; await Task.Delay(1000))
    lock (lastfm.Scrobbled)
        for (; told < lastfm.Scrobbled.Count; told++) Console.Error.WriteLine($"Last.fm scrobbled: {lastfm.Scrobbled[told]}");

/// <summary>Made sounds and pictures.</summary>
static class Tone
{
    /// <summary>Six seconds of a stereo sine tone at 44.1 kHz, encoded as 128 kbps MP3 by LAME.</summary>
    public static byte[] Mp3(double hz)
    {
        const int rate = 44100, frames = rate * 6;
        var pcm = new short[frames * 2];
        for (int i = 0; i < frames; i++)
            pcm[2 * i] = pcm[2 * i + 1] = (short)(8000 * Math.Sin(2 * Math.PI * hz * i / rate));
        var lame = lame_init();
        lame_set_in_samplerate(lame, rate);
        lame_set_num_channels(lame, 2);
        lame_set_brate(lame, 128);
        lame_set_bWriteVbrTag(lame, 0);
        lame_init_params(lame);
        var mp3 = new byte[frames * 2 + 7200];
        int length = lame_encode_buffer_interleaved(lame, pcm, frames, mp3, mp3.Length);
        var rest = new byte[7200];
        int flushed = lame_encode_flush(lame, rest, rest.Length);
        lame_close(lame);
        return [.. mp3[..length], .. rest[..flushed]];
    }

    /// <summary>A square white PNG, size by size, written by the app's own PngWriter.</summary>
    public static byte[] BlankPng(int size)
    {
        var white = new byte[size * size * 4];
        Array.Fill(white, (byte)255);
        var pinned = GCHandle.Alloc(white, GCHandleType.Pinned);
        try
        {
            var png = new MemoryStream();
            Lucent.Export.PngWriter.Write(png, pinned.AddrOfPinnedObject(), size, size, size * 4);
            return png.ToArray();
        }
        finally
        {
            pinned.Free();
        }
    }

    const string Lame = "libmp3lame.so.0";
    [DllImport(Lame)] static extern IntPtr lame_init();
    [DllImport(Lame)] static extern int lame_set_in_samplerate(IntPtr lame, int rate);
    [DllImport(Lame)] static extern int lame_set_num_channels(IntPtr lame, int channels);
    [DllImport(Lame)] static extern int lame_set_brate(IntPtr lame, int kbps);
    [DllImport(Lame)] static extern int lame_set_bWriteVbrTag(IntPtr lame, int write);
    [DllImport(Lame)] static extern int lame_init_params(IntPtr lame);
    [DllImport(Lame)] static extern int lame_encode_buffer_interleaved(IntPtr lame, short[] pcm, int frames, byte[] mp3, int size);
    [DllImport(Lame)] static extern int lame_encode_flush(IntPtr lame, byte[] mp3, int size);
    [DllImport(Lame)] static extern int lame_close(IntPtr lame);
}
