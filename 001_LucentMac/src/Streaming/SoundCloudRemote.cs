using System;
using System.Linq;
using System.Text.Json;

namespace Lucent.Mac.Streaming;

/// <summary>
/// SoundCloud, through the account signed in in Safari.
///
/// SoundCloud's tracks aren't for Lucent to take and keep, so Lucent never plays
/// them: it drives the bar at the bottom of the tab the user already has open,
/// and the audio that comes out is SoundCloud's to play. What Lucent adds is the
/// addressing (every control, by name) and the constraint (this bar has one of
/// everything, so there is no queue to list, fill, or jump through: the list a
/// track is in is the tab in front of you).
/// </summary>
public sealed class SoundCloudRemote : BrowserTabRemote
{
    public SoundCloudRemote(System.Net.Http.HttpClient http) : base(http)
    {
    }

    public override string Name => "SoundCloud";

    protected override string Website => "https://soundcloud.com";

    protected override string NotOpen => "Play something on SoundCloud";

    // A track's id is its path ("/some-artist/some-track"). Only a complete
    // one maps to a URL: "/" is not a track, and handing Lucent another site's
    // path must not make it claim that site's track, so the host is always ours.
    protected override string LinkFor(string id)
    {
        // Anything not starting with '/' gets null, such as a full URL from another site.
        if (!id.StartsWith('/'))
            return null;

        var path = id.Split('?')[0];
        return path.Count(c => c == '/') >= 2 ? "https://soundcloud.com" + path : null;
    }

    /// <summary>
    /// Reads the bar: the heading above it would be the track on the page rather
    /// than the one that is playing.
    /// </summary>
    protected override string ReadPlayer => ReadBar;

    protected override string FindPlayer => FindBar;

    /// <summary>
    /// Play and Pause share one toggle button, so each checks `playing` first. Sending either one
    /// twice leaves the state as asked.
    /// </summary>
    protected override string Play => "if(!playing)b.click();";

    protected override string Pause => "if(playing)b.click();";

    protected override string Next =>
        "var x=c.querySelector('.skipControl__next');if(x)x.click();";

    protected override string Previous =>
        "var x=c.querySelector('.skipControl__previous');if(x)x.click();";

    /// <summary>
    /// `on` goes into the script as written. Compared with `!==` against a boolean, only `true` or
    /// `false` can ever match; anything else clicks every time.
    /// </summary>
    protected override string SetShuffle(string on) =>
        $"if(!sh)return 'none';if(sh.classList.contains('m-shuffling')!=={on})sh.click();";

    /// <summary>
    /// Each click moves repeat one state on. Three clicks at most, so a mode the button never shows
    /// stops after three rather than looping.
    /// </summary>
    protected override string SetRepeat(string mode) =>
        $"if(!rp)return 'none';for(var i=0;i<3&&repeatOf(rp)!=={mode};i++)rp.click();";

    public override string ListLimit =>
        "SoundCloud keeps its Next up list inside its own page, so Lucent can't show it here.";

    public override string PlaylistsLimit =>
        "SoundCloud isn't letting new apps in, so Lucent can't see or add to your playlists.";

    // The bar is a progress bar, and clicking along it seeks.
    protected override string Seek(string seconds) =>
        "var w=c.querySelector('.playbackTimeline__progressWrapper');\n"
        + "if(w&&length>0){var r=w.getBoundingClientRect();var x=r.left+r.width*Math.min(1,"
        + seconds + "/length),y=r.top+r.height/2;\n"
        + "['mousedown','mousemove','mouseup','click'].forEach(function(k)"
        + "{w.dispatchEvent(new MouseEvent(k,{bubbles:true,cancelable:true,clientX:x,clientY:y,"
        + "button:0,view:window}));});}";

    /// <summary>
    /// This is a condition on the tab's URL that matches the text anywhere in it, so every
    /// subdomain and path of the site qualifies.
    /// </summary>
    protected override string Address(string url) =>
        $"{url} contains \"soundcloud.com\"";

    // The bar's controls, by the document's own names, so they read the same on
    // any version of it.
    const string FindBar =
        "var c=document.querySelector('.playControls');if(!c)return 'none';\n"
        + "var b=c.querySelector('.playControl');if(!b)return 'none';\n"
        + "var playing=b.classList.contains('playing');\n"
        + "var at=clock(text(c.querySelector('.playbackTimeline__timePassed > span:nth-child(2)')));\n"
        + "var left=text(c.querySelector('.playbackTimeline__duration > span:nth-child(2)'));\n"
        + "var length=left.charAt(0)==='-'?at+clock(left):clock(left);\n"
        + "var sh=c.querySelector('.shuffleControl'),rp=c.querySelector('.repeatControl');";

    /// <summary>
    /// Returns 'none' when no title can be found, so a bar with nothing in it counts as not open.
    /// The output fields keep a fixed order. Artwork is asked for at 500x500: "...-t50x50.jpg"
    /// becomes "...-t500x500.jpg".
    /// </summary>
    const string ReadBar =
        "var c=document.querySelector('.playControls');if(!c)return 'none';\n"
        + "var b=c.querySelector('.playControl');if(!b)return 'none';\n"
        + "var playing=b.classList.contains('playing');\n"
        + "var at=clock(text(c.querySelector('.playbackTimeline__timePassed > span:nth-child(2)')));\n"
        + "var left=text(c.querySelector('.playbackTimeline__duration > span:nth-child(2)'));\n"
        + "var length=left.charAt(0)==='-'?at+clock(left):clock(left);\n"
        + "var sh=c.querySelector('.shuffleControl'),rp=c.querySelector('.repeatControl');"
        + "var link=c.querySelector('a.playbackSoundBadge__titleLink');\n"
        + "var title=(meta&&meta.title)||(link&&(link.getAttribute('title')"
        + "||text(link.querySelector('span:nth-child(2)'))||text(link)))||'';\n"
        + "if(!title)return 'none';\n"
        + "var by=c.querySelector('.playbackSoundBadge__titleContextContainer > a')"
        + "||c.querySelector('.playbackSoundBadge__lightLink');\n"
        // The artwork behind the `.sc-artwork` span, when the page names none,
        // asked for at its largest size.
        + "var art=metaArt;\n"
        + "if(!art){var s=c.querySelector('span.sc-artwork');"
        + "var m=s&&/url\\([\"']?([^\"')]+)/.exec(s.style.backgroundImage);"
        + "art=m?m[1]:'';}\n"
        + "art=art.replace(/-t\\d+x\\d+\\./,'-t500x500.');\n"
        + "return out([playing?'playing':'paused',(link&&link.getAttribute('href'))||title,"
        + "title,(meta&&meta.artist)||text(by),(meta&&meta.album)||'',length,at,art,'',"
        + "'','',sh?(sh.classList.contains('m-shuffling')?'true':'false'):'',"
        + "rp?repeatOf(rp):'']);";
}
