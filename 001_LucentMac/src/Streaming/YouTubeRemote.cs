using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lucent.Streaming;

namespace Lucent.Mac.Streaming;

/// <summary>
/// The video the connected YouTube account is watching, driven through the tab
/// the account is signed in in. Two hosts are the same account's to control --
/// youtube.com and music.youtube.com, each in its own tab -- and so are Safari
/// and Google Chrome: whichever tab has something out, it is played.
///
/// The site's player is steered the way the site's own copies are: directly,
/// where its API is seen and comparable across Safari and Chrome, and lower
/// still the <video> element itself where only the element's is; paused and
/// playing read back the same way. Its playlist panel has a queue's things, so
/// a playlist that is both shows its tracks and jumps within it.
/// </summary>
public sealed class YouTubeRemote : BrowserTabRemote, IRemoteLists
{
    public YouTubeRemote(HttpClient http) : base(http)
    {
    }

    public override string Name => "YouTube";

    protected override string Website => "https://www.youtube.com";

    protected override string NotOpen => "Play a YouTube video";

    /// <summary>
    /// Plain YouTube's native control and video; the current row's shuffle and
    /// repeat -- the document's own modes.
    /// </summary>
    const string FindVideo =
        "var v=document.querySelector('#movie_player video')||document.querySelector('video');"
        + "if(!v)return 'none';";

    /// <summary>
    /// This starts with FindVideo and FindModes word for word, so keep the three in step. Off the
    /// music site, repeat is only the element's loop, so it reads 'one' or 'off'. On it, the bar's
    /// ONE, ALL or NONE is read first, and the button only when that attribute is missing. The id
    /// is the 'v' parameter, or the path for shorts and live. The music site's list is marked
    /// "music:" ("queue" when the URL has none). Duration reads 0 until it is finite.
    /// </summary>
    const string ReadVideo =
        "var v=document.querySelector('#movie_player video')||document.querySelector('video');"
        + "if(!v)return 'none';var ym=document.querySelector('ytmusic-player-bar');\n"
        + "var yr=ym&&(ym.querySelector('.repeat')||ym.querySelector('[aria-label*=\"epeat\"]'));\n"
        + "var sh=null;\n"
        + "if(!ym){var pp=[].slice.call(document.querySelectorAll('ytd-playlist-panel-renderer'))"
        + ".filter(function(x){return x.offsetParent!==null&&x.querySelector('ytd-playlist-panel-video-renderer');})[0];\n"
        + "sh=pp?[].slice.call(pp.querySelectorAll('button'))"
        + ".filter(function(b){return /shuffle/i.test(b.getAttribute('aria-label')||'');})[0]||null:null;}\n"
        + "var repeat=function(){if(!ym)return v.loop?'one':'off';var m=String(ym.getAttribute('repeat-mode')"
        + "||ym.getAttribute('repeat-mode_')||'').toUpperCase();\n"
        + "if(m==='ONE')return 'one';if(m==='ALL')return 'all';if(m==='NONE')return 'off';return yr?repeatOf(yr):'';};"
        + "var id=new URLSearchParams(location.search).get('v')||location.pathname;\n"
        + "var title=(meta&&meta.title)||document.title.replace(/ - YouTube( Music)?$/,'');\n"
        + "var list=new URLSearchParams(location.search).get('list')||'';\n"
        + "if(ym)list='music:'+(list||'queue');\n"
        + "var mp=document.getElementById('movie_player');\n"
        + "var volume=mp&&mp.getVolume?(mp.isMuted&&mp.isMuted()?0:mp.getVolume()/100):(v.muted?0:v.volume);\n"
        + "return out([v.paused?'paused':'playing',id,title,(meta&&meta.artist)||'',"
        + "(meta&&meta.album)||'',isFinite(v.duration)?v.duration:0,v.currentTime,metaArt,list,volume,'',"
        + "sh?String(lit(sh)):'',repeat()]);";

    /// <summary>
    /// The control scripts rely on ym, yr, sh and repeat() exactly as ReadVideo declares them.
    /// </summary>
    const string FindModes =
        "var ym=document.querySelector('ytmusic-player-bar');\n"
        + "var yr=ym&&(ym.querySelector('.repeat')||ym.querySelector('[aria-label*=\"epeat\"]'));\n"
        + "var sh=null;\n"
        + "if(!ym){var pp=[].slice.call(document.querySelectorAll('ytd-playlist-panel-renderer'))"
        + ".filter(function(x){return x.offsetParent!==null&&x.querySelector('ytd-playlist-panel-video-renderer');})[0];\n"
        + "sh=pp?[].slice.call(pp.querySelectorAll('button'))"
        + ".filter(function(b){return /shuffle/i.test(b.getAttribute('aria-label')||'');})[0]||null:null;}\n"
        + "var repeat=function(){if(!ym)return v.loop?'one':'off';var m=String(ym.getAttribute('repeat-mode')"
        + "||ym.getAttribute('repeat-mode_')||'').toUpperCase();\n"
        + "if(m==='ONE')return 'one';if(m==='ALL')return 'all';if(m==='NONE')return 'off';return yr?repeatOf(yr):'';};";

    protected override string LinkFor(string id)
    {
        // A video's id is its eleven characters, and nothing else is.
        return id.Length == 11
               && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? "https://www.youtube.com/watch?v=" + id
            : null;
    }

    public async Task<RemoteList> ListAsync(RemoteState state, CancellationToken cancel)
    {
        // Without a list or a known browser, the tab is not asked at all.
        if (state.ListId is not { } id || Browser is not { } browser)
            return null;

        var text = await AskTabAsync(ReadPlaylist, cancel);
        // "none" means the tab showed neither a queue nor a panel.
        return text == "none"
            ? null
            : ParsePlaylist(id, browser, text, IsMusic(state));
    }

    public async Task PlayFromListAsync(RemoteList list, RemoteTrack track, CancellationToken cancel)
    {
        // Row ids are "browser|rowid" from ParsePlaylist, and the part after the first '|' is
        // kept: "Safari|abc" gives "abc". An id without '|' is used whole.
        var target = Json(track.Id[(track.Id.IndexOf('|') + 1)..]);
        // Queue rows are matched by the same qid as ReadPlaylist, so a row without a videoId is
        // found by its "#index" position. A panel row is matched by its link's 'v'.
        if (await AskTabAsync(
                // the player's queue (YouTube Music) first, by the same keys the
                // list was read with, and its row's own play button
                FindQueue
                + "if(qrows.length){var qr=qrows.filter(function(r,i){return qid(r,i)===" + target + ";})[0];"
                + "if(!qr)return 'none';(qr.querySelector('ytmusic-play-button-renderer')||"
                + "qr.querySelector('.song-title')||qr).click();return 'ok';}"
                // else the page's playlist panel, the same one reading uses, and
                // the row's own link
                + FindPlaylist
                + "var r=rows.filter(function(r){return idOf(r)[1]===" + target + ";})[0];"
                + "if(!r)return 'none';idOf(r)[0].click();return 'ok';",
                cancel) != "ok")
        {
            // The row might have gone between that read and this one.
            throw new RemoteProblem(
                "That video isn't in the YouTube tab's playlist any more.", null);
        }
    }

    /// <summary>
    /// YouTube Music plays the tab's Up next, and a video with a list -- or a
    /// list on its own -- plays the panel beside it.
    /// </summary>
    static bool IsMusic(RemoteState state) =>
        state.ListId?.Contains("|music:", StringComparison.Ordinal) == true;

    /// <summary>
    /// Only the music site's queue has an "all" repeat mode. Elsewhere repeat is just the element's
    /// loop.
    /// </summary>
    public override bool RepeatsAll(RemoteState state) => IsMusic(state);

    public override string PlaylistsLimit =>
        "YouTube only shares playlists with apps Google has approved, which Lucent isn't yet.";

    /// <summary>
    /// The queue's rows (YouTube Music's Up next) when it has them, else the
    /// page panel's: a heading line, then one tab-separated line per row.
    /// </summary>
    const string ReadPlaylist =
        "var q=document.querySelector('ytmusic-player-queue');\n"
        + "var qrows=q?[].slice.call(q.querySelectorAll('ytmusic-player-queue-item')):[];\n"
        + "var qid=function(r,i){var d=r.data||(r.__data&&r.__data.data)||{};"
        + "return d.videoId||('#'+i);};"
        + "var clean=function(x){return String(x||'').trim().split(t).join(' ').split(n).join(' ');};\n"
        // Text or a tooltip value only, same as the panel (below).
        + "var attr=function(e){return clean(e&&(e.getAttribute('title')||e.textContent));};\n"
        + "if(qrows.length){var ql=['Up next'];qrows.forEach(function(r,i){"
        + "ql.push([qid(r,i),attr(r.querySelector('.song-title')),"
        + "attr(r.querySelector('.byline')),attr(r.querySelector('.duration'))].join(t));});"
        + "return ql.join(n);}"
        + FindPlaylist + "var h=p.querySelector('.title')||p.querySelector('h3');\n"
        + "var lines=[clean(h&&h.textContent)];\n"
        + "rows.forEach(function(r){var id=idOf(r)[1];if(!id)return;"
        + "var ti=r.querySelector('#video-title');var by=r.querySelector('#byline');"
        + "var d=r.querySelector('ytd-thumbnail-overlay-time-status-renderer');\n"
        + "lines.push([id,clean(ti&&(ti.getAttribute('title')||ti.textContent)),"
        + "clean(by&&by.textContent),clean(d&&d.textContent)].join(t));});\n"
        + "return lines.join(n);";

    /// <summary>
    /// The page's playlist panel, and the row rule shared with its click.
    /// </summary>
    const string FindPlaylist =
        "var p=[].slice.call(document.querySelectorAll('ytd-playlist-panel-renderer'))"
        + ".filter(function(x){return x.querySelector('ytd-playlist-panel-video-renderer');});\n"
        + "p=p.filter(function(x){return x.offsetParent!==null;})[0]||p[0];\n"
        + "if(!p)return 'none';\n"
        + "var rows=[].slice.call(p.querySelectorAll('ytd-playlist-panel-video-renderer'));\n"
        + "var idOf=function(r){var a=r.querySelector('a#wc-endpoint')||r.querySelector('a[href]');"
        + "return a?[a,new URL(a.href,location.href).searchParams.get('v')]:[null,null];};";

    /// <summary>
    /// The player's queue (YouTube Music) -- its own items and act, not the
    /// panel's rows: Up next is what plays after this song, a thing the person
    /// queued by hand as much as the album they're on.
    /// </summary>
    const string FindQueue =
        "var q=document.querySelector('ytmusic-player-queue');\n"
        + "var qrows=q?[].slice.call(q.querySelectorAll('ytmusic-player-queue-item')):[];\n"
        + "var qid=function(r,i){var d=r.data||(r.__data&&r.__data.data)||{};"
        + "return d.videoId||('#'+i);};";

    protected override string ReadPlayer => ReadVideo;

    protected override string FindPlayer => FindVideo + FindModes;

    /// <summary>
    /// These act on the element directly, with no button to try first.
    /// </summary>
    protected override string Play => "v.play();";

    protected override string Pause => "v.pause();";

    // Every version of it keeps a "next video" control, and clicking it is its
    // own.
    protected override string Next =>
        "var b=document.querySelector('.ytp-next-button')||document.querySelector('.next-button');"
        + "if(b)b.click();";

    /// <summary>
    /// Rewind-rule: within three seconds back is the previous video if there
    /// is one; a video still going or with nothing behind it rewinds itself.
    /// </summary>
    protected override string Previous =>
        "var b=document.querySelector('.ytp-prev-button')||document.querySelector('.previous-button');"
        + "if(v.currentTime>3||!b||b.offsetParent===null){v.currentTime=0;}else{b.click();}";

    protected override string Seek(string seconds) => "v.currentTime=" + seconds + ";";

    // Player bar first, playlist panel otherwise: repeat belongs to the queue it
    // is watched in, so a standalone video has nowhere to put it. The label is
    // what a person sees, so it's what's checked.
    protected override string SetShuffle(string on) =>
        $"if(!sh)return 'none';if(lit(sh)!=={on})sh.click();";

    /// <summary>
    /// Off the music site, only 'one' sets loop; 'all' and 'off' both clear it.
    /// </summary>
    protected override string SetRepeat(string mode) =>
        // YouTube Music walks the three states (repeat) in order and says which state it is
        "if(ym){if(!yr)return 'none';for(var i=0;i<3&&repeat()!=="
        + mode + ";i++)yr.click();}"
        + $"else{{v.loop={mode}==='one';}}";

    /// <summary>
    /// The player's own volume, which is the flag and the level in one thing --
    /// the element's muted flag is unrelated to it, so what it plays through is
    /// clamped from the same number here.
    /// </summary>
    protected override string SetVolume(string volume) =>
        "var mp=document.getElementById('movie_player');"
        + $"if(mp&&mp.setVolume){{if(mp.unMute)mp.unMute();mp.setVolume(Math.round({volume}*100));}}"
        + $"else{{v.muted=false;v.volume={volume};}}";

    /// <summary>
    /// A video's watch page (plain, under /shorts/ or /live/) or the music site's.
    /// </summary>
    protected override string Address(string url) =>
        $"{url} contains \"youtube.com/watch\" or {url} contains \"youtube.com/shorts/\""
        + $" or {url} contains \"youtube.com/live/\" or {url} contains \"music.youtube.com/\"";

    /// <summary>
    /// One string in/out: the queue's rows (YouTube Music -- up next) when it
    /// has them, else the panel's.
    /// </summary>
    internal static RemoteList ParsePlaylist(
        string id, string browser, string text, bool followsSong = false)
    {
        // Empty text gives one empty heading line, so the result is "Playlist" with no tracks.
        // Rows with fewer than four fields are dropped, and a trailing '\r' is trimmed first.
        var lines = text.Split('\n');
        // Each id carries the browser it was read through, so rows from two
        // browsers' tabs are kept apart.
        var tracks = lines.Skip(1)
            .Select(line => line.TrimEnd('\r').Split('\t'))
            .Where(fields => fields.Length >= 4)
            .Select(fields => new RemoteTrack($"{browser}|{fields[0]}", fields[1],
                fields[2], string.Empty, Clock(fields[3])))
            .ToList();
        return new RemoteList(id, lines[0].Length > 0 ? lines[0] : "Playlist", tracks,
            FollowsSong: followsSong);
    }

    /// <summary>A row's running time, as "m:ss" or "h:mm:ss".</summary>
    static TimeSpan Clock(string text)
    {
        // Each part shifts the total by 60: "1:02:03" gives 3723 seconds. A part that is empty,
        // signed, spaced or too large for an int makes the whole time zero.
        double seconds = 0;
        foreach (var part in text.Trim().Split(':'))
        {
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var p))
                return TimeSpan.Zero;
            seconds = seconds * 60 + p;
        }

        return TimeSpan.FromSeconds(seconds);
    }
}
