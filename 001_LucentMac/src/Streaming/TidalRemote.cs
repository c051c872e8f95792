using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using Lucent.Streaming;

namespace Lucent.Mac.Streaming;

/// <summary>
/// TIDAL, through the account signed in in Safari.
///
/// Remote control, the same way SoundCloud is (the audio is TIDAL's, not a
/// second URL stream taken from it): the footer player's own controls, and what
/// is on screen read back out of it. Same two limits -- one of everything, and no
/// numbers to act on, so the list of what is on screen is what there is.
/// </summary>
public sealed class TidalRemote : BrowserTabRemote
{
    public TidalRemote(HttpClient http) : base(http)
    {
    }

    public override string Name => "TIDAL";

    // The web player, where the account is signed in.
    protected override string Website => "https://listen.tidal.com";

    protected override string NotOpen => "Play something in TIDAL's web player (tidal.com)";

    // A track's id is its catalogue number, so the web player's route to it is
    // known the moment one is seen.
    protected override string LinkFor(string id)
    {
        // The pattern is not anchored, so "/track/<digits>" is found anywhere in the id:
        // "/album/9/track/123" gives ".../browse/track/123". Ids without it give null.
        var match = Regex.Match(id, @"/track/(\d+)");
        return match.Success
            ? "https://tidal.com/browse/track/" + match.Groups[1].Value
            : null;
    }

    /// <summary>
    /// Reads the footer player: the track it names, and the media element's
    /// progress and state.
    /// </summary>
    protected override string ReadPlayer => ReadFooter;

    protected override string FindPlayer => FindFooter;

    /// <summary>
    /// Buttons first: TIDAL's own actions know how it counts a play or a seek,
    /// where setting the element directly changes nothing it hears about
    /// directly.
    /// </summary>
    protected override string Play =>
        "if(!playing&&!press('play')&&v)v.play();";

    protected override string Pause =>
        "if(playing&&!press('pause')&&v)v.pause();";

    /// <summary>
    /// There is no fallback here. Without a 'next' button nothing happens.
    /// </summary>
    protected override string Next => "press('next');";

    /// <summary>
    /// Without a 'previous' button, the element is rewound to the start instead.
    /// </summary>
    protected override string Previous =>
        "if(!press('previous')&&v)v.currentTime=0;";

    /// <summary>
    /// Seeking needs the media element. Without one, nothing happens.
    /// </summary>
    protected override string Seek(string seconds) =>
        "if(v)v.currentTime=" + seconds + ";";

    protected override string SetShuffle(string on) =>
        $"if(!sh)return 'none';if(lit(sh)!=={on})sh.click();";

    protected override string SetRepeat(string mode) =>
        $"if(!rp)return 'none';for(var i=0;i<3&&repeatOf(rp)!=={mode};i++)rp.click();";

    public override string ListLimit =>
        "TIDAL's web player keeps its play queue inside its own page, so"
        + " Lucent can't show it here.";

    public override string PlaylistsLimit =>
        "TIDAL only shares playlists with apps it has approved, which Lucent isn't yet.";

    /// <summary>
    /// Unmuted first, so a level set while muted can be heard. Without an element, nothing changes.
    /// </summary>
    protected override string SetVolume(string volume) =>
        $"if(v){{v.muted=false;v.volume={volume};}}";

    /// <summary>
    /// Both the plain site and the web player's host count as TIDAL tabs.
    /// </summary>
    protected override string Address(string url) =>
        $"{url} contains \"://tidal.com/\" or {url} contains \"listen.tidal.com\"";

    // The footer strip, with the media element beside it: the element is the
    // truth about what is playing and where, but the strip is TIDAL's own words
    // about the track and the controls that act on it the way the user's own
    // clicks do -- so both are read, the element for progress and state, the
    // strip for everything named.
    const string FindFooter =
        "var f=document.querySelector('#footerPlayer')"
        + "||document.querySelector('[data-test=\"footer-player\"]');if(!f)return 'none';\n"
        + "var v=[].slice.call(document.querySelectorAll('video,audio'))"
        + ".filter(function(x){return x.currentSrc&&isFinite(x.duration)&&x.duration>0;})[0];\n"
        + "var press=function(name){var x=f.querySelector('button[data-test=\"'+name+'\"]');"
        + "if(x){x.click();return true;}return false;};\n"
        + "var playing=v?!v.paused:!!f.querySelector('button[data-test=\"pause\"]');\n"
        + "var at=v?v.currentTime:clock(text(f.querySelector('time[data-test=\"current-time\"]')));\n"
        + "var length=v?v.duration:clock(text(f.querySelector('time[data-test=\"duration\"]')));\n"
        + "var sh=f.querySelector('button[data-test=\"shuffle\"]'),"
        + "rp=f.querySelector('button[data-test=\"repeat\"]');";

    // The page's own track details come first; the strip's title, artists,
    // album and thumbnail stand in where the page names none.
    const string ReadFooter =
        "var f=document.querySelector('#footerPlayer')"
        + "||document.querySelector('[data-test=\"footer-player\"]');if(!f)return 'none';\n"
        + "var v=[].slice.call(document.querySelectorAll('video,audio'))"
        + ".filter(function(x){return x.currentSrc&&isFinite(x.duration)&&x.duration>0;})[0];\n"
        + "var press=function(name){var x=f.querySelector('button[data-test=\"'+name+'\"]');"
        // True only when the strip had that button, so `Previous` can fall back
        // to rewinding the element.
        + "if(x){x.click();return true;}return false;};\n"
        + "var playing=v?!v.paused:!!f.querySelector('button[data-test=\"pause\"]');\n"
        + "var at=v?v.currentTime:clock(text(f.querySelector('time[data-test=\"current-time\"]')));\n"
        + "var length=v?v.duration:clock(text(f.querySelector('time[data-test=\"duration\"]')));\n"
        + "var sh=f.querySelector('button[data-test=\"shuffle\"]'),"
        + "rp=f.querySelector('button[data-test=\"repeat\"]');"
        // TIDAL renders the footer's cells with hashed classes, so the hooks are
        // its own data-test names.
        + "var ti=f.querySelector('[data-test=\"footer-track-title\"]');\n"
        + "var title=(meta&&meta.title)||text(ti);\n"
        + "if(!title)return 'none';\n"
        + "var link=ti&&(ti.querySelector('a')||ti.closest('a'));\n"
        + "var by=[].slice.call("
        + "f.querySelectorAll('a[data-test=\"grid-item-detail-text-title-artist\"]'))"
        + ".map(text).join(', ');\n"
        + "var album=[].slice.call(f.querySelectorAll('a[href^=\"/album/\"]'))"
        + ".filter(function(a){return !ti||!ti.contains(a);})[0];\n"
        + "var img=f.querySelector('figure[data-test=\"current-media-imagery\"] img')"
        + "||f.querySelector('img');\n"
        + "var art=(metaArt||(img&&(img.currentSrc||img.src))||'')"
        + ".replace(/\\/\\d+x\\d+\\.jpg$/,'/640x640.jpg');\n"
        + "return out([playing?'playing':'paused',(link&&link.getAttribute('href'))||title,"
        + "title,(meta&&meta.artist)||by,(meta&&meta.album)||text(album),length,at,art,'',"
        + "v?(v.muted?0:v.volume):'','',sh?String(lit(sh)):'',rp?repeatOf(rp):'']);";
}
