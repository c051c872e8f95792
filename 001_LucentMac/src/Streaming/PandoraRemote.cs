using System.Net.Http;
using Lucent.Streaming;

namespace Lucent.Mac.Streaming;

/// <summary>
/// Pandora through the web player tab: the track, the art, position within the song, volume and
/// thumbs, and play/pause/next/previous back in the page. The listener just needs a pandora.com
/// tab open in a supported browser, and playing.
/// </summary>
public sealed class PandoraRemote(HttpClient http) : BrowserTabRemote(http), IRemoteRating
{
    public override string Name => "Pandora";

    public override string? ListLimit => "Pandora's stations pick each song as they go, and Pandora doesn't say what's next.";
    public override string? PlaylistsLimit => "Pandora doesn't let other apps see your stations or playlists.";

    // The player bar is .region-bottomBar or .Tuner, else the whole page; its buttons are found by
    // data-qa names and class names, and failing those by their labels.

    // The live media element is the one with a source and a finite duration; without one, the
    // bar's buttons and clock say whether it plays and where.
    private const string FindBar = """
        var f=document.querySelector('.region-bottomBar')||document.querySelector('.Tuner')||document.body;
        if(!f.querySelector('.Tuner__Audio__TrackDetail__title')&&!(meta&&meta.title))return 'none';
        var find=function(names,label){for(var i=0;i<names.length;i++){var x=f.querySelector(names[i]);if(x)return x;}
        var re=new RegExp(label,'i');return [].slice.call(f.querySelectorAll('button,[role="button"]')).filter(function(b){return re.test(b.getAttribute('aria-label')||b.getAttribute('title')||'');})[0]||null;};
        var lit=function(b){if(!b)return false;var a=b.getAttribute('aria-checked')||b.getAttribute('aria-pressed');if(a)return a==='true';return /(--active|--checked|--selected|isActive|isSelected)/.test(String(b.getAttribute('class')||''));};
        var press=function(b){if(b){b.click();return true;}return false;};
        var up=find(['[data-qa="thumbs_up_button"]','[data-qa="thumb_up_button"]','.ThumbUpButton','.Tuner__Control__ThumbUp__Button'],'^thumbs? ?up');
        var down=find(['[data-qa="thumbs_down_button"]','[data-qa="thumb_down_button"]','.ThumbDownButton','.Tuner__Control__ThumbDown__Button'],'^thumbs? ?down');
        var playButton=find(['[data-qa="play_button"]','[data-qa="pause_button"]','.Tuner__Control__Play__Button'],'^(play|pause)$');
        var v=[].slice.call(document.querySelectorAll('audio,video')).filter(function(x){return x.currentSrc&&isFinite(x.duration)&&x.duration>0;})[0];
        var playing=v?!v.paused:(!!f.querySelector('[data-qa="pause_button"]')||(playButton&&playButton.getAttribute('aria-checked')==='true')||(playButton&&/^pause$/i.test(playButton.getAttribute('aria-label')||'')));
        var at=v?v.currentTime:clock(text(f.querySelector('[data-qa="elapsed_time"]')));
        var left=text(f.querySelector('[data-qa="remaining_time"]'));
        var length=v?v.duration:(left.charAt(0)==='-'?at+clock(left):clock(left));
        """;

    /// <summary>
    /// ReadBar runs after FindBar, so it shares f, up, down, v, playing, at and length.
    /// </summary>
    private const string ReadBar = FindBar + """
        var ti=f.querySelector('.Tuner__Audio__TrackDetail__title');
        var title=(meta&&meta.title)||text(ti);
        if(!title)return 'none';
        var link=ti&&(ti.querySelector('a')||ti.closest('a'));
        var by=f.querySelector('.Tuner__Audio__TrackDetail__artist');
        var img=f.querySelector('.Tuner__Audio__TrackDetail__img img');
        var art=(metaArt||(img&&(img.currentSrc||img.src))||'').replace(/\d+W_\d+H/,'500W_500H');
        var thumb=up||down?(lit(up)?'up':lit(down)?'down':'none'):'';
        return out([playing?'playing':'paused',(link&&link.getAttribute('href'))||title,title,(meta&&meta.artist)||text(by),(meta&&meta.album)||'',length,at,art,'',v?(v.muted?0:v.volume):'',thumb]);
        """;

    protected override string Website => "https://www.pandora.com";

    protected override string NotOpen => "Play a station in Pandora's web player (pandora.com)";

    /// <summary>
    /// Only artist-path links become addresses; a title used as the id gives no link.
    /// </summary>
    protected override string? LinkFor(string id) =>
        id.StartsWith("/artist/", StringComparison.Ordinal) ? $"https://www.pandora.com{id}" : null;

    protected override string ReadPlayer => ReadBar;
    protected override string FindPlayer => FindBar;

    // The bar's own buttons, and failing them the media element itself.
    protected override string Play => "if(!playing&&!press(playButton)&&v)v.play();";
    /// <summary>
    /// A button press is tried first. The media element is driven only where no button could be
    /// found.
    /// </summary>
    protected override string Pause => "if(playing&&!press(playButton)&&v)v.pause();";
    protected override string Next => "press(find(['[data-qa=\"skip_button\"]','[data-qa=\"next_button\"]'],'^(skip|next)'));";
    protected override string Previous => "if(!press(find(['[data-qa=\"previous_button\"]','[data-qa=\"replay_button\"]'],'^(previous|replay)'))&&v)v.currentTime=0;";

    protected override string Seek(string seconds) => "if(v)v.currentTime=" + seconds + ";";

    /// <summary>
    /// Unmutes first, or setting the volume would change nothing audible.
    /// </summary>
    protected override string SetVolume(string volume) =>
        "if(v){v.muted=false;v.volume=" + volume + ";}";

    public Task RateAsync(SongRating rating, CancellationToken cancel)
    {
        var action = rating switch
        {
            SongRating.Up => "if(!up)return 'none';if(!lit(up))up.click();",
            SongRating.Down => "if(!down)return 'none';if(!lit(down))down.click();",
            _ => "if(lit(up))up.click();else if(lit(down))down.click();"
        };

        return TellRatingAsync(action, cancel);
    }

    private async Task TellRatingAsync(string action, CancellationToken cancel)
    {
        // FindBar's 'none' or the action's 'none' means no thumb buttons, as in an ad.
        if (await AskTabAsync(FindBar + action + "return 'ok';", cancel) != "ok")
            throw new RemoteProblem("Pandora has no thumbs for this one (an ad, or the tab moved on).");
    }

    // ----- Plumbing

    protected override string Address(string url) => $"{url} contains \"pandora.com/\"";
}
