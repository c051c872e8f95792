/*
 * Renders a still preview of the shader held in the shared GeneratorState singleton and keeps a
 * panel of Shadertoy-style input slots in step with it. The slots are four image and video
 * iChannels, two audio rows, a keyboard row and an iChannel7 buffer. RefreshAll is the central
 * pass. It re-detects iChannel references in the source and rewrites every panel from this
 * window's override fields and the shared state. Then, if a shader exists, it initialises the
 * renderer, compiles it with the overrides joined into semicolon strings, renders one 1024×1024
 * frame at time zero and shows the PNG. Every button click inside ActionPanel reaches one handler,
 * which flips a mode, stores or clears a picked path, or edits GeneratorState. It then reruns
 * RefreshAll through the UI dispatcher.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using SkiaSharp;

namespace Lucent.Mac;

public partial class ExportWindow : Window
{
    /// <summary>
    /// Owned by this window for its whole lifetime. Every compile and render in RefreshAll goes
    /// through this one instance, and the Closed handler disposes it.
    /// </summary>
    private readonly ShaderRenderer _exportRenderer = new();
    /// <summary>
    /// Made unique per window by a Guid in "N" format (32 hex digits, no hyphens). The Closed
    /// handler deletes it and ignores any error.
    /// </summary>
    private readonly string _tempVideoPath;
    /// <summary>
    /// Holds the PNG path returned by the latest render. It stays null until a render succeeds, and
    /// UpdateModeUi shows PreviewImage only once it is set.
    /// </summary>
    private string _lastPng;

    // True when the shader source contains Shadertoy iChannel uniforms.
    private bool _needsChannels;

    // User file-picker overrides (null = use shader defaults)
    private string _udImage0, _udImage1, _udImage2, _udImage3;
    /// <summary>
    /// Video override paths per slot. BuildUserFiles sends each one only while the matching
    /// _videoManual flag is on; otherwise that position is empty.
    /// </summary>
    private string _udVideo0, _udVideo1, _udVideo2, _udVideo3;
    /// <summary>
    /// A single audio override that both the Audio and Audio 2 rows read and write. BuildUserFiles
    /// sends it whenever it is non-empty, whatever _audioMode is.
    /// </summary>
    private string _udAudio;
    /// <summary>
    /// Keyboard override path. PickKeyboard fills it with the image extension list. It is sent
    /// whenever non-empty, independent of _kbMode.
    /// </summary>
    private string _udKeyboard;

    // Per-slot mode: false = Auto, true = Manual
    // Channels / Video: simple on/off toggle
    // Audio & Keyboard: 3-state cycle (0=Auto 1=Microphone 2=File)
    private readonly bool[] _chManual = new bool[4];
    /// <summary>
    /// Manual flags for the video slots. OnActionButtonClick flips one only while CanBindVideo
    /// holds for that slot.
    /// </summary>
    private readonly bool[] _videoManual = new bool[4];
    /// <summary>
    /// Mode 0, 1 or 2, shared by both audio rows, so the Audio and Audio 2 segment buttons always
    /// show the same selection.
    /// </summary>
    private int _audioMode;
    /// <summary>
    /// Mode 0, 1 or 2 for the keyboard row. A change of value triggers ResetKeyboardIChannel in the
    /// click handler.
    /// </summary>
    private int _kbMode;
    /// <summary>
    /// Affects only how iChannel7 is displayed. The buffer file itself lives in
    /// GeneratorState.IChannel7, not in a window field.
    /// </summary>
    private bool _textureAManual;

    /// <summary>
    /// Extensions are listed without dots. PickFirstLocal turns each into a glob, for example "png"
    /// becomes "*.png".
    /// </summary>
    private static readonly string[] _imageExts = ["png", "jpg", "jpeg", "webp", "bmp"];
    private static readonly string[] _videoExts = ["webm", "mp4", "mov", "gif"];
    private static readonly string[] _audioExts = ["wav", "ogg", "flac", "aiff"];

    /// <summary>
    /// XAML must load first because RefreshAll and the handlers touch named controls. RefreshAll's
    /// Task is not awaited, so the constructor returns before any compile or render finishes.
    /// </summary>
    public ExportWindow()
    {
        AvaloniaXamlLoader.Load(this);
        RefreshAll();
        PropertyChanged += (_, args) => OnWindowPropertyChanged(args);
        _tempVideoPath = $"/tmp/lucent_preview_{Guid.NewGuid():N}.webm";
        // One routed handler on the container receives Click from every button inside it.
        // OnActionButtonClick then tells them apart by Tag or Name.
        ActionPanel.AddHandler(Button.ClickEvent, OnActionButtonClick);
        // Dispose runs before the delete. Because both sit in one try with an empty catch, an
        // exception from Dispose also skips the delete, and closing never throws.
        Closed += async (_, _) => { try { _exportRenderer.Dispose(); File.Delete(_tempVideoPath); } catch { } };
    }

    // ─── Refresh ────────────────────────────────────────────────────────────

    private async void OnWindowPropertyChanged(AvaloniaPropertyChangedEventArgs args)
    {
        // Reacts only when the window returns to Normal state, and then just waits about one 16 ms
        // frame; nothing follows the delay.
        if (args.Property == WindowStateProperty && WindowState == WindowState.Normal)
            await Task.Delay(16);
    }

    /// <summary>
    /// Panels are rewritten before the shader check, so they reflect the current state even when no
    /// shader exists. Only after that do device init, compile and render run, each awaited in
    /// order.
    /// </summary>
    private async Task RefreshAll()
    {
        var state = GeneratorState.Instance;
        // Recomputed on every pass because the shared source can change between refreshes, and
        // every panel method below reads this flag.
        _needsChannels = SourceHasChannelUniforms(state.Source);

        UpdateModeUi();
        UpdateUniformsPanel();
        UpdateSummaryPanel();
        UpdateStatsPanel();

        // With no shader the placeholder is shown and the renderer is never initialised or
        // compiled.
        if (!state.HasShader)
        {
            ShowNoShaderPlaceholder();
            return;
        }

        // Awaited on every refresh, not only the first, before any compile.
        await _exportRenderer.InitDeviceAsync();

        // The compile receives two semicolon-joined strings. One has ten fixed positions for all
        // overrides; the other has four positions for the bound iChannels only.
        var result = await _exportRenderer.CompileAsync(user: BuildUserFiles(), chUser: BuildChUser());
        // Runs before the early return, so a successful compile (null error) hides any error panel
        // left from an earlier failure.
        UpdateErrors(result.Error);
        if (result.Error != null) return;

        // A fresh, uniquely named PNG in the system temp directory on each pass, so a new render
        // never overwrites the image currently shown.
        var pngPath = Path.Combine(Path.GetTempPath(), $"Lucent_window_{Guid.NewGuid():N}.png");
        // A fixed snapshot: time 0, 1024×1024, and an empty VideoPath, so only the still PNG path
        // is given as output. Fps and duration are still supplied.
        _lastPng = await _exportRenderer.RenderAsync(new RenderParamsSnapshot(
            Uniforms:  state.Uniforms,
            Camera:   state.Camera,
            Style:    state.Style,
            TimeSec:  0,
            PngPath:  pngPath,
            VideoPath: "",
            Width:    1024, Height: 1024,
            Fps: 30, DurationSec: 1
        ));

        // Shows the result only if RenderAsync returned a non-empty path; otherwise the previous
        // display stays.
        ShowStatic();
    }

    // ─── Source analysis ────────────────────────────────────────────────────

    private static bool SourceHasChannelUniforms(string source) =>
        source.Contains("iChannel0", StringComparison.Ordinal) ||
        source.Contains("iChannel1", StringComparison.Ordinal) ||
        source.Contains("iChannel2", StringComparison.Ordinal) ||
        source.Contains("iChannel3", StringComparison.Ordinal);

    /// <summary>Whether this slot actually binds a texture in the generated shader preamble.</summary>
    private bool IsSlotBound(int slot)
    {
        // In Auto mode the slot is tested with an empty type, so the state's channel setting only
        // counts once the slot is switched to Manual.
        var effective = _chManual[slot] ? GeneratorState.Instance.IChannel[slot] : "";
        return ShaderRenderer.IChannelBindsTexture(effective);
    }

    /// <summary>
    /// Maps slot 0–3 to its image override field; any other slot yields null.
    /// </summary>
    private string? ImageFor(int slot) => slot switch
    {
        0 => _udImage0,
        1 => _udImage1,
        2 => _udImage2,
        3 => _udImage3,
        _ => null,
    };

    /// <summary>
    /// Returns field names used as keys by SetUdFile. Any slot other than 0, 1 or 2, including
    /// negative values, maps to _udImage3.
    /// </summary>
    private string ImageFieldName(int slot) => slot switch
    {
        0 => nameof(_udImage0),
        1 => nameof(_udImage1),
        2 => nameof(_udImage2),
        _ => nameof(_udImage3),
    };

    /// <summary>
    /// Always ten positions in this order: four images, four videos, audio, keyboard. Empty entries
    /// keep later items in place. For example, with only an audio file /x.wav set, the result is
    /// ";;;;;;;;/x.wav;". A manual video slot with a null path joins as empty because string.Join
    /// treats null elements that way.
    /// </summary>
    private string BuildUserFiles() => string.Join(";", new[]
    {
        _chManual[0] ? FileOrAuto("iChannel0", _udImage0) : "",
        _chManual[1] ? FileOrAuto("iChannel1", _udImage1) : "",
        _chManual[2] ? FileOrAuto("iChannel2", _udImage2) : "",
        _chManual[3] ? FileOrAuto("iChannel3", _udImage3) : "",
        _videoManual[0] ? _udVideo0 : "",
        _videoManual[1] ? _udVideo1 : "",
        _videoManual[2] ? _udVideo2 : "",
        _videoManual[3] ? _udVideo3 : "",
        _udAudio    is { Length: > 0 } ? _udAudio    : "",
        _udKeyboard is { Length: > 0 } ? _udKeyboard : "",
    });

    /// <summary>
    /// iChannels override: only bound channels emit non-empty.
    /// </summary>
    private string BuildChUser()
    {
        // Unlike BuildUserFiles, inclusion depends on IsSlotBound, so the state's channel type
        // matters too. If only slot 2 is bound, the result has the shape ";;X;", where X is what
        // FileOrAuto returns for iChannel2.
        var parts = new string[4];
        for (int i = 0; i < 4; i++)
            parts[i] = IsSlotBound(i) ? FileOrAuto($"iChannel{i}", ImageFor(i)) : "";

        return string.Join(";", parts);
    }

    // ─── Panel visibility ───────────────────────────────────────────────────

    private void UpdateModeUi()
    {
        // The preview needs both a shader and a rendered PNG. The loading bar mirrors IsBusy each
        // time this runs.
        ImagePlaceholder.IsVisible = !GeneratorState.Instance.HasShader;
        PreviewImage.IsVisible     =  GeneratorState.Instance.HasShader && _lastPng != null;
        LoadingBar.IsVisible       = IsBusy;
        UpdateModeButtons();
    }

    /// <summary>
    /// Net effect after the remove and set: GlassToggle never has the accent class and BtnStatic
    /// always does.
    /// </summary>
    private void UpdateModeButtons()
    {
        // Static is view-only; active state gets accent styling
        BtnStatic.Classes.Remove("accent");
        GlassToggle.Classes.Remove("accent");
        BtnStatic.Classes.Set("accent", true);
    }

    private void ShowNoShaderPlaceholder()
    {
        // Only flips visibility. _lastPng and PreviewImage.Source are kept, so the old image
        // reappears once visibility is restored.
        PreviewImage.IsVisible     = false;
        ImagePlaceholder.IsVisible = true;
    }

    private void ShowStatic()
    {
        // Guards against a null or empty render result before decoding.
        if (string.IsNullOrEmpty(_lastPng)) return;
        // The PNG is decoded from disk on each call rather than kept as a cached bitmap.
        PreviewImage.Source = IBitmapExtensions.DecodeFromPath(_lastPng);
        PreviewImage.IsVisible     = true;
        ImagePlaceholder.IsVisible = false;
    }

    // ─── Uniforms panel ─────────────────────────────────────────────────────

    private void UpdateUniformsPanel()
    {
        // When the source has no iChannel reference, every slot row keeps whatever text it already
        // had, and none of the row updaters run.
        if (!_needsChannels) return;

        var state = GeneratorState.Instance;

        // Show banner while any channel binds a texture or buffer
        BufferBanner.IsVisible = IsSlotBound(0) || IsSlotBound(1) || IsSlotBound(2) || IsSlotBound(3);

        // Loop over the four image channels. Each row's source label combines mode and picked
        // file, and its pick and clear actions are built here.
        for (int i = 0; i < 4; i++)
        {
            var sourceLbl = GetChannelSource(i, state.IChannel[i]);
            // The copy is needed because a for-loop variable is one shared variable. Lambdas
            // capturing i directly would all see 4 when clicked later.
            var slot      = i;
            UpdateChSlot(i,
                FileLbl:    GetFileLabel(ImageFor(slot)),
                SourceLbl:  sourceLbl,
                FileBtnClick: async () => await PickImage(slot, ImageFieldName(slot)),
                ClearBtnClick: () => ClearPick(slot, ImageFieldName(slot)));
        }

        // Video rows reuse channels 0–3 of the state but have their own overrides and manual
        // flags.
        UpdateVideoSlot(0, _udVideo0, state.IChannel0);
        UpdateVideoSlot(1, _udVideo1, state.IChannel1);
        UpdateVideoSlot(2, _udVideo2, state.IChannel2);
        UpdateVideoSlot(3, _udVideo3, state.IChannel3);
        // Both audio rows are fed from the same _audioMode and _udAudio; only the channel value
        // shown differs, IChannel4 versus IChannel5.
        UpdateAudioSlot(state.IChannel4);
        UpdateAudioSlot2(state.IChannel5);
        UpdateKeyboardSlot(state.IChannel6);
        // The buffer row shows IChannel7 from the shared state, since its file is stored there.
        UpdateTextureASlot(state.IChannel7);
    }

    private string GetChannelSource(int i, string effective)
    {
        // Starts from "Image: <name>" in Manual or "Random" in Auto. A Manual slot with a picked
        // file then gets " · " plus the file name. Names over 24 characters are cut to their first
        // 24 characters followed by "…".
        var sourceLbl = SlotSourceLabel(_chManual[i], effective);
        if (_chManual[i])
        {
            var hasImg = i switch { 0 => _udImage0, 1 => _udImage1, 2 => _udImage2, 3 => _udImage3, _ => null };
            if (hasImg != null)
            {
                // The file name is computed once for the length test and again for the short case.
                // A 30-character name keeps 24 characters plus the ellipsis.
                var fname = Path.GetFileName(hasImg) is { Length: > 24 } f ? f[..24] + "…" : Path.GetFileName(hasImg);
                sourceLbl += $" · {fname}";
            }
        }
        return sourceLbl;
    }

    /// <summary>
    /// A null or empty path falls to the last arm and yields null, because Path.GetFileName(null)
    /// returns null. Long names are truncated the same way as in GetChannelSource.
    /// </summary>
    private static string? GetFileLabel(string? path) => Path.GetFileName(path) switch
    {
        { Length: > 24 } f => f[..24] + "…",
        { Length: > 0  } f => f,
        _                  => null,
    };

    /// <summary>
    /// Looks up each control by a name built from the slot index. A missing label skips the whole
    /// row, while any other missing control is skipped on its own. Pick and clear delegates go into
    /// the buttons' Tag so OnActionButtonClick can run them.
    /// </summary>
    private void UpdateChSlot(int i, string? FileLbl, string SourceLbl,
        Func<Task> FileBtnClick, Action ClearBtnClick)
    {
        var ChLbl         = this.FindControl<TextBlock>($"Ch{i}Label");
        var ChModeTypeLbl = this.FindControl<TextBlock>($"Ch{i}ModeType");
        var ChModeFileLbl = this.FindControl<TextBlock>($"Ch{i}ModeFileLabel");
        var ChModeSrcLbl  = this.FindControl<TextBlock>($"Ch{i}ModeSourceLabel");
        var ChFileRow     = this.FindControl<Panel>($"Ch{i}FileRow");
        var ChFilePath    = this.FindControl<TextBox>($"Ch{i}FilePath");
        var ChFileBtn     = this.FindControl<Button>($"Ch{i}FileBtn");
        var ChXBtn        = this.FindControl<Button>($"Ch{i}XBtn");
        var ChModeBtnText = this.FindControl<TextBlock>($"Ch{i}ModeBtnText");

        // The label acts as a marker that this slot's row exists in the XAML at all.
        if (ChLbl == null) return;

        ChLbl.Text = $"iChannel{i}";

        // An unbound slot hides the file row and mode button, so no pick can be started for a
        // channel that takes no texture.
        if (!IsSlotBound(i))
        {
            if (ChModeTypeLbl != null) ChModeTypeLbl.Text = "";
            if (ChModeFileLbl != null) ChModeFileLbl.Text = "No texture—set iChannel type";
            if (ChModeSrcLbl  != null) ChModeSrcLbl.Text  = "";
            if (ChFileRow     != null) ChFileRow.IsVisible = false;
            if (ChModeBtnText != null) ChModeBtnText.Text  = "";
            if (ChModeBtnText != null) ChModeBtnText.IsVisible = false;
            return;
        }

        var manualMode = _chManual[i];
        // FileLbl is already the truncated display name, so this tests for a picked file, not the
        // full path.
        var hasOverride = FileLbl is { Length: > 0 };

        if (ChModeTypeLbl != null) ChModeTypeLbl.Text = _needsChannels ? "Texture" : "";

        if (ChModeFileLbl != null)
        {
            // Without an override the slot reads "Random", matching the Auto text that
            // SlotSourceLabel produces.
            ChModeFileLbl.Text      = hasOverride ? FileLbl : "Random";
        }

        if (ChModeSrcLbl != null)
        {
            ChModeSrcLbl.Text      = SourceLbl;
        }

        if (ChFileRow != null)
        {
            // The file row appears only in Manual mode. The X button appears only when a file is
            // actually picked.
            ChFileRow.IsVisible = manualMode;
            // Shows the truncated name, not the full path, or a placeholder when nothing is
            // picked.
            if (ChFilePath != null) ChFilePath.Text = FileLbl ?? "(random image)";
            if (ChFileBtn  != null) ChFileBtn.IsVisible  = true;
            // Fresh delegates are stored on every refresh, replacing the ones from the previous
            // pass.
            if (ChFileBtn  != null) ChFileBtn.Tag        = FileBtnClick;
            if (ChXBtn     != null) ChXBtn.IsVisible      = hasOverride;
            if (ChXBtn     != null) ChXBtn.Tag            = ClearBtnClick;
        }

        if (ChModeBtnText != null)
        {
            ChModeBtnText.Text      = manualMode ? "Manual" : "Auto";
            ChModeBtnText.IsVisible = true;
        }
    }

    /// <summary>
    /// Parallels UpdateChSlot, except the gate is CanBindVideo (channel type equal to
    /// ChannelAcceptsVideo) and video file names are not truncated.
    /// </summary>
    private void UpdateVideoSlot(int i, string? path, string effective)
    {
        var VideoLbl           = this.FindControl<TextBlock>($"Video{i}Label");
        var VideoModeTypeLbl   = this.FindControl<TextBlock>($"Video{i}ModeType");
        var VideoModeVideoLbl  = this.FindControl<TextBlock>($"Video{i}ModeVideoLabel");
        var VideoModeSourceLbl = this.FindControl<TextBlock>($"Video{i}ModeSourceLabel");
        var VideoFileRow       = this.FindControl<Panel>($"Video{i}FileRow");
        var VideoFilePath      = this.FindControl<TextBox>($"Video{i}FilePath");
        var VideoFileBtn       = this.FindControl<Button>($"Video{i}FileBtn");
        var VideoXBtn          = this.FindControl<Button>($"Video{i}XBtn");
        var VideoModeBtnText   = this.FindControl<TextBlock>($"Video{i}ModeBtnText");

        if (VideoLbl == null) return;

        VideoLbl.Text = $"iChannel{i}";

        if (!CanBindVideo(i))
        {
            if (VideoModeTypeLbl   != null) VideoModeTypeLbl.Text   = "";
            if (VideoModeVideoLbl  != null) VideoModeVideoLbl.Text  = "No video file";
            if (VideoModeSourceLbl != null) VideoModeSourceLbl.Text = "";
            if (VideoFileRow       != null) VideoFileRow.IsVisible  = false;
            if (VideoModeBtnText   != null) VideoModeBtnText.Text   = "Video";
            if (VideoModeBtnText   != null) VideoModeBtnText.IsVisible  = false;
            return;
        }

        var manualMode = _videoManual[i];
        var sourceLbl = SlotSourceLabel(manualMode, effective);
        // The picked file name is appended only in Manual mode, as in GetChannelSource.
        if (manualMode && path != null) sourceLbl += $" · {Path.GetFileName(path)}";

        if (VideoModeTypeLbl != null) VideoModeTypeLbl.Text = _needsChannels ? "Video" : "";

        if (VideoModeVideoLbl != null)
        {
            VideoModeVideoLbl.Text      = path != null ? Path.GetFileName(path) : "Random";
        }

        if (VideoModeSourceLbl != null)
        {
            VideoModeSourceLbl.Text      = sourceLbl;
        }

        if (VideoFileRow != null)
        {
            VideoFileRow.IsVisible = manualMode;
            if (VideoFilePath != null) VideoFilePath.Text = path ?? "(random video)";
            if (VideoFileBtn  != null) VideoFileBtn.IsVisible  = true;
            if (VideoXBtn     != null) VideoXBtn.IsVisible     = path != null;
            // Picks the field name for this slot. Since i is a parameter, each call's lambdas
            // capture their own value.
            var videoField = i switch { 0 => nameof(_udVideo0), 1 => nameof(_udVideo1), 2 => nameof(_udVideo2), _ => nameof(_udVideo3) };
            // The explicit casts give the lambdas a delegate type for the object-typed Tag. That
            // is what lets the Func<Task> and Action patterns in OnActionButtonClick match.
            if (VideoFileBtn  != null) VideoFileBtn.Tag = (Func<Task>)(() => PickVideo(i, videoField));
            if (VideoXBtn     != null) VideoXBtn.Tag    = (Action)(() => ClearPick(i, videoField));
        }

        if (VideoModeBtnText != null)
        {
            VideoModeBtnText.Text      = manualMode ? "Manual" : "Auto";
            VideoModeBtnText.IsVisible = true;
        }
    }

    /// <summary>
    /// Unlike the channel rows, there is no early return for a missing label; each control is
    /// simply skipped when absent. The file row shows when the mode is File or a file is already
    /// picked. For example, mode 1 with _udAudio set gives modeIsFile true, so the row is visible
    /// and the label shows the file name.
    /// </summary>
    private void UpdateAudioSlot(string effective)
    {
        // 3-state segmented toggle for audio
        var AudioModeLbl         = this.FindControl<TextBlock>("AudioModeLabel");
        var AudioModeAudioLbl    = this.FindControl<TextBlock>("AudioModeAudioLabel");
        var AudioModeSourceLbl   = this.FindControl<TextBlock>("AudioModeSourceLabel");
        var AudioFileRow         = this.FindControl<Panel>("AudioFileRow");
        var AudioFilePath        = this.FindControl<TextBox>("audioFilePath");
        var AudioFileBtn         = this.FindControl<Button>("AudioFileBtn");
        var AudioXBtn            = this.FindControl<Button>("AudioXBtn");
        var AudioModeBtnText     = this.FindControl<TextBlock>("AudioModeBtnText");
        var AudioSegAuto         = this.FindControl<Border>("AudioSegAuto");
        var AudioSegMic          = this.FindControl<Border>("AudioSegMic");
        var AudioSegFile         = this.FindControl<Border>("AudioSegFile");

        var hasFile     = _udAudio is { Length: > 0 };
        var modeIsFile  = _audioMode == 2 || hasFile;
        // Any non-Auto mode is treated as manual for the source label.
        var sourceLbl   = SlotSourceLabel(_audioMode != 0, effective);

        // Used only when no file is picked; mode 0 reads "Random File".
        var audioModeName = _audioMode switch { 1 => "Microphone", 2 => "File", _ => "Random File" };

        if (AudioModeLbl      != null) AudioModeLbl.Text      = _needsChannels ? "Audio" : "";
        if (AudioModeAudioLbl != null)
        {
            AudioModeAudioLbl.Text      = hasFile ? Path.GetFileName(_udAudio!) : audioModeName;
        }
        if (AudioModeSourceLbl != null)
        {
            AudioModeSourceLbl.Text      = sourceLbl;
        }
        if (AudioFileRow       != null)
        {
            AudioFileRow.IsVisible = modeIsFile;
            if (AudioFilePath     != null) AudioFilePath.Text     = hasFile ? _udAudio! : "(random audio file)";
            if (AudioFileBtn      != null) AudioFileBtn.IsVisible  = true;
            if (AudioXBtn         != null) AudioXBtn.IsVisible     = hasFile;
        }
        if (AudioModeBtnText   != null)
        {
            // Short button captions differ from the longer names used in the label above.
            AudioModeBtnText.Text      = _audioMode switch { 1 => "Mic", 2 => "File", _ => "Auto" };
            AudioModeBtnText.IsVisible = true;
        }

        // Update segmented toggle styling
        SetAudioSeg(AudioSegAuto, _audioMode == 0);
        SetAudioSeg(AudioSegMic,  _audioMode == 1);
        SetAudioSeg(AudioSegFile, _audioMode == 2);
    }

    /// <summary>
    /// Same logic as UpdateAudioSlot over the same _audioMode and _udAudio. Only the
    /// Audio2-prefixed control names, the "Audio 2" heading and the channel value shown differ, so
    /// the two rows always display the same state.
    /// </summary>
    private void UpdateAudioSlot2(string effective)
    {
        // 3-state segmented toggle for Audio2 (iChannel5)
        var AudioModeLbl         = this.FindControl<TextBlock>("Audio2ModeLabel");
        var AudioModeAudioLbl    = this.FindControl<TextBlock>("Audio2ModeAudioLabel");
        var AudioModeSourceLbl   = this.FindControl<TextBlock>("Audio2ModeSourceLabel");
        var AudioFileRow         = this.FindControl<Panel>("Audio2FileRow");
        var AudioFilePath        = this.FindControl<TextBox>("audio2FilePath");
        var AudioFileBtn         = this.FindControl<Button>("Audio2FileBtn");
        var AudioXBtn            = this.FindControl<Button>("Audio2XBtn");
        var AudioModeBtnText     = this.FindControl<TextBlock>("Audio2ModeBtnText");
        var AudioSegAuto         = this.FindControl<Border>("Audio2SegAuto");
        var AudioSegMic          = this.FindControl<Border>("Audio2SegMic");
        var AudioSegFile         = this.FindControl<Border>("Audio2SegFile");

        // Reads the shared audio override, so a file picked from either audio row appears in both.
        var hasFile    = _udAudio is { Length: > 0 };
        var modeIsFile = _audioMode == 2 || hasFile;
        var sourceLbl  = SlotSourceLabel(_audioMode != 0, effective);

        var audio2ModeName = _audioMode switch { 1 => "Microphone", 2 => "File", _ => "Random File" };

        if (AudioModeLbl  != null) AudioModeLbl.Text  = _needsChannels ? "Audio 2" : "";
        if (AudioModeAudioLbl != null)
        {
            AudioModeAudioLbl.Text      = hasFile ? Path.GetFileName(_udAudio!) : audio2ModeName;
        }
        if (AudioModeSourceLbl != null)
        {
            AudioModeSourceLbl.Text      = sourceLbl;
        }
        if (AudioFileRow != null)
        {
            AudioFileRow.IsVisible = modeIsFile;
            if (AudioFilePath != null) AudioFilePath.Text = hasFile ? _udAudio! : "(random audio file)";
            if (AudioFileBtn  != null) AudioFileBtn.IsVisible  = true;
            if (AudioXBtn     != null) AudioXBtn.IsVisible      = hasFile;
        }
        if (AudioModeBtnText != null)
        {
            AudioModeBtnText.Text      = _audioMode switch { 1 => "Mic", 2 => "File", _ => "Auto" };
            AudioModeBtnText.IsVisible = true;
        }

        SetAudioSeg(AudioSegAuto, _audioMode == 0);
        SetAudioSeg(AudioSegMic,  _audioMode == 1);
        SetAudioSeg(AudioSegFile, _audioMode == 2);
    }

    /// <summary>
    /// Same three-state layout as the audio rows, driven by _kbMode and _udKeyboard. Segment names
    /// and mode captions reuse the audio wording ("Mic", "Microphone").
    /// </summary>
    private void UpdateKeyboardSlot(string effective)
    {
        var KbModeTypeLbl    = this.FindControl<TextBlock>("KeyboardModeType");
        var KbModeKbLbl      = this.FindControl<TextBlock>("KeyboardModeKeyboardLabel");
        var KbModeSourceLbl  = this.FindControl<TextBlock>("KeyboardModeSourceLabel");
        var KbFileRow        = this.FindControl<Panel>("KeyboardFileRow");
        var KbFilePath       = this.FindControl<TextBox>("keyboardFilePath");
        var KbFileBtn        = this.FindControl<Button>("KeyboardFileBtn");
        var KbXBtn           = this.FindControl<Button>("KeyboardXBtn");
        var KbModeBtnText    = this.FindControl<TextBlock>("KeyboardModeBtnText");
        var KbSegAuto        = this.FindControl<Border>("KeyboardSegAuto");
        var KbSegMic         = this.FindControl<Border>("KeyboardSegMic");
        var KbSegFile        = this.FindControl<Border>("KeyboardSegFile");

        // A picked keyboard file keeps the file row visible even when the mode is not File.
        var hasFile    = _udKeyboard is { Length: > 0 };
        var modeIsFile = _kbMode == 2 || hasFile;
        var sourceLbl  = SlotSourceLabel(_kbMode != 0, effective);

        var kbModeName = _kbMode switch { 1 => "Microphone", 2 => "File", _ => "Random File" };

        if (KbModeTypeLbl != null) KbModeTypeLbl.Text = _needsChannels ? "Keyboard" : "";
        if (KbModeKbLbl   != null)
        {
            KbModeKbLbl.Text      = hasFile ? Path.GetFileName(_udKeyboard!) : kbModeName;
        }
        if (KbModeSourceLbl != null)
        {
            KbModeSourceLbl.Text      = sourceLbl;
        }
        if (KbFileRow != null)
        {
            KbFileRow.IsVisible = modeIsFile;
            if (KbFilePath != null) KbFilePath.Text = hasFile ? _udKeyboard! : "(random keyboard file)";
            if (KbFileBtn  != null) KbFileBtn.IsVisible  = true;
            if (KbXBtn     != null) KbXBtn.IsVisible      = hasFile;
        }
        if (KbModeBtnText != null)
        {
            KbModeBtnText.Text      = _kbMode switch { 1 => "Mic", 2 => "File", _ => "Auto" };
            KbModeBtnText.IsVisible  = true;
        }

        // Segment highlighting reuses SetAudioSeg, so the keyboard row shares the audio rows'
        // "Active" class.
        SetAudioSeg(KbSegAuto, _kbMode == 0);
        SetAudioSeg(KbSegMic,  _kbMode == 1);
        SetAudioSeg(KbSegFile, _kbMode == 2);
    }

    /// <summary>
    /// Requires the TextureALabel control. When the source has no iChannel reference, only the type
    /// label is cleared.
    /// </summary>
    private void UpdateTextureASlot(string effective)
    {
        // iChannel7: a buffer slot.
        var taLbl      = this.FindControl<TextBlock>("TextureALabel");
        var taModeType = this.FindControl<TextBlock>("TextureAModeType");
        var taModeSrc  = this.FindControl<TextBlock>("TextureAModeSourceLabel");
        var taFileRow  = this.FindControl<Panel>("TextureAFileRow");

        if (taLbl == null) return;

        if (!_needsChannels)
        {
            if (taModeType != null) taModeType.Text = "";
            return;
        }

        var manual = _textureAManual;
        if (taModeType != null) taModeType.Text = "Buffer";

        if (taModeSrc != null)
        {
            // The "file:" prefix is stripped to a bare file name. For example,
            // "file:/shaders/a.glsl" displays as "Buffer · a.glsl" in Manual mode, while Auto
            // always shows just "Buffer".
            var src = manual ? effective : "default";
            // Strip "file:" prefix for display
            if (src.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                src = Path.GetFileName(src["file:".Length..]);
            taModeSrc.Text      = manual ? $"Buffer · {src}" : "Buffer";
        }

        if (taFileRow != null)
        {
            taFileRow.IsVisible = manual;
            var fp = this.FindControl<TextBox>("taFilePath");
            // The path box shows everything after "file:" verbatim. Any value without that prefix,
            // including an empty one, shows the placeholder.
            var ok = effective.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
            if (fp != null) fp.Text = ok ? effective["file:".Length..] : "(random shader)";
        }

        var modeBtn = this.FindControl<TextBlock>("TextureAModeBtnText");
        if (modeBtn != null)
        {
            modeBtn.Text      = manual ? "Manual" : "Auto";
            modeBtn.IsVisible = true;
        }
    }

    /// <summary>
    /// Tolerates null because FindControl may find no segment. The "Active" class is added or
    /// removed so that styles keyed on it follow the mode.
    /// </summary>
    private static void SetAudioSeg(Border? seg, bool active)
    {
        if (seg == null) return;
        if (active) seg.Classes.Set("Active", true);
        else        seg.Classes.Remove("Active");
    }

    // ─── Image picking ──────────────────────────────────────────────────────

    private async Task PickImage(int slot, string? propName)
    {
        // On cancel, or when no local path is available, nothing changes and no refresh runs.
        var path = await PickFirstLocal(_imageExts);
        if (path == null) return;
        // propName comes from ImageFieldName, which matches one of SetUdFile's cases.
        SetUdFile(propName, path);
        // The refresh goes through the dispatcher so the rebuild runs on the UI thread and the
        // handler resumes after it finishes.
        await DispatcherAwait(RefreshAll);
    }

    private void ClearPick(int slot, string? propName)
    {
        // Passing null clears the override. The refresh task is discarded after ConfigureAwait, so
        // this returns before the refresh completes.
        SetUdFile(propName, null);
        RefreshAll().ConfigureAwait(false);
    }

    private void SetUdFile(string? name, string? value)
    {
        // A string switch keyed by field names. An unknown or null name matches no case and
        // changes nothing.
        switch (name)
        {
            case nameof(_udImage0): _udImage0   = value; break;
            case nameof(_udImage1): _udImage1   = value; break;
            case nameof(_udImage2): _udImage2   = value; break;
            case nameof(_udImage3): _udImage3   = value; break;
            case nameof(_udVideo0): _udVideo0    = value; break;
            case nameof(_udVideo1): _udVideo1    = value; break;
            case nameof(_udVideo2): _udVideo2    = value; break;
            case nameof(_udVideo3): _udVideo3    = value; break;
            case nameof(_udAudio):    _udAudio    = value; break;
            case nameof(_udKeyboard): _udKeyboard = value; break;
        }
    }

    // ─── Video picking ────────────────────────────────────────────────────────

    private static bool CanBindVideo(int slot) =>
        GeneratorState.Instance.IChannel[slot] == ShaderRenderer.ChannelAcceptsVideo;

    /// <summary>
    /// Same flow as PickImage with the video extension list. propName comes from the field name
    /// chosen in UpdateVideoSlot.
    /// </summary>
    private async Task PickVideo(int slot, string propName)
    {
        var path = await PickFirstLocal(_videoExts);
        if (path == null) return;
        SetUdFile(propName, path);
        await DispatcherAwait(RefreshAll);
    }

    // ─── Audio picking ──────────────────────────────────────────────────────

    private async Task PickAudio(int _unused)
    {
        // Both audio rows store their pick into the single _udAudio field.
        var path = await PickFirstLocal(_audioExts);
        if (path == null) return;
        SetUdFile(nameof(_udAudio), path);
        await DispatcherAwait(RefreshAll);
    }

    // ─── Keyboard picking ─────────────────────────────────────────────────

    private async Task PickKeyboard()
    {
        // The keyboard override is chosen with the image extension list.
        var path = await PickFirstLocal(_imageExts);
        if (path == null) return;
        SetUdFile(nameof(_udKeyboard), path);
        await DispatcherAwait(RefreshAll);
    }

    private async Task PickTextureA()
    {
        // Accepts shader source extensions. The result is written to shared state rather than a
        // window field.
        var path = await PickFirstLocal(["hlsl", "glsl", "frag", "vert"]);
        if (path == null) return;
        var state = GeneratorState.Instance;
        // Stored with a "file:" prefix, which the buffer row and summary strip for display.
        state.IChannel7 = $"file:{path}";
        // Announces the change on the shared state so other listeners of GeneratorState see the
        // new iChannel7.
        state.PingChanged(nameof(GeneratorState.IChannel7));
        await DispatcherAwait(RefreshAll);
    }

    /// <summary>
    /// Opens the native OS file picker and returns the LAST selected item's
    /// local path, or null if the user cancels.
    /// </summary>
    private async Task<string?> PickFirstLocal(string[] exts)
    {
        // Returns null when the control is not attached to a top-level, since there is no storage
        // provider to open.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return null;

        // Multiple selection is allowed, but only one path is used. The filter applies the given
        // extensions as globs.
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple  = true,
            FileTypeFilter = [new FilePickerFileType("Files") { Patterns = exts.Select(e => $"*.{e}").ToArray() }],
        });

        // ^1 takes the final item. TryGetLocalPath can return null for items without a local file
        // path, which callers treat like a cancel.
        return files is { Count: > 0 } ? files[^1].TryGetLocalPath() : null;
    }

    // ─── Action buttons ─────────────────────────────────────────────────────

    private async void OnActionButtonClick(object? sender, RoutedEventArgs e)
    {
        // Every click is ignored while IsBusy is set, including picks and toggles.
        if (IsBusy) return;

        // Clicks bubble up to the panel; the button that was clicked is the source
        sender = e.Source;

        // Shared state is used by the reset and iChannel7 branches below.
        var state = GeneratorState.Instance;

        // File and clear buttons of image and video rows carry their action in Tag
        if (sender is Button { Tag: Func<Task> pick }) { await pick(); return; }
        // Delegate-carrying Tags are checked before any Name test, so file and clear buttons of
        // image and video rows never reach the named branches.
        if (sender is Button { Tag: Action clear })    { clear(); return; }

        // Image slot toggles
        if (sender is Button { Name: "Ch0ModeToggle" })
        {
            // Image toggles are not gated on IsSlotBound, unlike the video toggles below.
            _chManual[0] = !_chManual[0];
            await DispatcherAwait(RefreshAll);
            return;
        }
        if (sender is Button { Name: "Ch1ModeToggle" })
        {
            _chManual[1] = !_chManual[1];
            await DispatcherAwait(RefreshAll);
            return;
        }
        if (sender is Button { Name: "Ch2ModeToggle" })
        {
            _chManual[2] = !_chManual[2];
            await DispatcherAwait(RefreshAll);
            return;
        }
        if (sender is Button { Name: "Ch3ModeToggle" })
        {
            _chManual[3] = !_chManual[3];
            await DispatcherAwait(RefreshAll);
            return;
        }

        // Video slot toggles
        if (sender is Button { Name: "Video0ModeToggle" })
        {
            // The toggle does nothing when the slot's channel type does not accept video.
            if (!CanBindVideo(0)) return;
            _videoManual[0] = !_videoManual[0];
            await DispatcherAwait(RefreshAll);
            return;
        }
        if (sender is Button { Name: "Video1ModeToggle" })
        {
            if (!CanBindVideo(1)) return;
            _videoManual[1] = !_videoManual[1];
            await DispatcherAwait(RefreshAll);
            return;
        }
        if (sender is Button { Name: "Video2ModeToggle" })
        {
            if (!CanBindVideo(2)) return;
            _videoManual[2] = !_videoManual[2];
            await DispatcherAwait(RefreshAll);
            return;
        }
        if (sender is Button { Name: "Video3ModeToggle" })
        {
            if (!CanBindVideo(3)) return;
            _videoManual[3] = !_videoManual[3];
            await DispatcherAwait(RefreshAll);
            return;
        }

        // Audio segmented toggle buttons — reset the audio channel on effective mode change
        var oldAudioMode = _audioMode;
        // ResetAudioIChannel runs only when the mode actually changes. For example, clicking
        // AudioSegMic while already in mode 1 only refreshes.
        if (sender is Button { Name: "AudioSegAuto" })
        {
            _audioMode = 0;
            if (_audioMode != oldAudioMode) state.ResetAudioIChannel();
            await DispatcherAwait(RefreshAll);
            return;
        }
        if (sender is Button { Name: "AudioSegMic" })
        {
            _audioMode = 1;
            if (_audioMode != oldAudioMode) state.ResetAudioIChannel();
            await DispatcherAwait(RefreshAll);
            return;
        }
        if (sender is Button { Name: "AudioSegFile" })
        {
            _audioMode = 2;
            if (_audioMode != oldAudioMode) state.ResetAudioIChannel();
            await DispatcherAwait(RefreshAll);
            return;
        }

        // There is no return after the pick, so control falls through the remaining Name tests.
        // None of them match this button, and the later old-mode captures change nothing.
        if (sender is Button { Name: "AudioFileBtn" }) { await PickAudio(4); }
        // Clearing from the first audio row also clears the file shown by Audio 2.
        if (sender is Button { Name: "AudioXBtn" })   { SetUdFile(nameof(_udAudio), null); await DispatcherAwait(RefreshAll); return; }

        // Audio2 segmented toggle buttons — same audio state, independent UI
        var oldAudio2Mode = _audioMode;
        // Captured again just before the Audio2 tests. Nothing has changed _audioMode since the
        // first capture, so it equals oldAudioMode.
        if (sender is Button { Name: "Audio2SegAuto" })
        {
            // Audio 2 segments write the same _audioMode and trigger the same reset as the first
            // audio row.
            _audioMode = 0;
            if (_audioMode != oldAudio2Mode) state.ResetAudioIChannel();
            await DispatcherAwait(RefreshAll);
            return;
        }
        if (sender is Button { Name: "Audio2SegMic" })
        {
            _audioMode = 1;
            if (_audioMode != oldAudio2Mode) state.ResetAudioIChannel();
            await DispatcherAwait(RefreshAll);
            return;
        }
        if (sender is Button { Name: "Audio2SegFile" })
        {
            _audioMode = 2;
            if (_audioMode != oldAudio2Mode) state.ResetAudioIChannel();
            await DispatcherAwait(RefreshAll);
            return;
        }

        // Audio 2 picks land in the same _udAudio as the first row.
        if (sender is Button { Name: "Audio2FileBtn" }) { await PickAudio(5); }
        if (sender is Button { Name: "Audio2XBtn" })   { SetUdFile(nameof(_udAudio), null); await DispatcherAwait(RefreshAll); return; }

        // Keyboard segmented toggle buttons — reset the keyboard channel on effective mode change
        var oldKbMode = _kbMode;
        // Same change-only reset rule as audio, applied to the keyboard channel.
        if (sender is Button { Name: "KeyboardSegAuto" })
        {
            _kbMode = 0;
            if (_kbMode != oldKbMode) state.ResetKeyboardIChannel();
            await DispatcherAwait(RefreshAll);
            return;
        }
        if (sender is Button { Name: "KeyboardSegMic" })
        {
            _kbMode = 1;
            if (_kbMode != oldKbMode) state.ResetKeyboardIChannel();
            await DispatcherAwait(RefreshAll);
            return;
        }
        if (sender is Button { Name: "KeyboardSegFile" })
        {
            _kbMode = 2;
            if (_kbMode != oldKbMode) state.ResetKeyboardIChannel();
            await DispatcherAwait(RefreshAll);
            return;
        }

        // Falls through without a return, like the audio file button; no later branch matches this
        // name.
        if (sender is Button { Name: "KeyboardFileBtn" }) { await PickKeyboard(); }
        if (sender is Button { Name: "KeyboardXBtn" })   { SetUdFile(nameof(_udKeyboard), null); await DispatcherAwait(RefreshAll); return; }
        // Buffer/texture slot toggle
        if (sender is Button { Name: "TextureAModeToggle" })
        {
            // Flips only how iChannel7 is displayed; the stored buffer path is unchanged.
            _textureAManual = !_textureAManual;
            await DispatcherAwait(RefreshAll);
            return;
        }
        // After PickTextureA nothing else matches, so the method then ends.
        if (sender is Button { Name: "TextureAFileBtn" }) { await PickTextureA(); }
        // Clearing empties IChannel7 in shared state and pings the change, just as a pick does.
        if (sender is Button { Name: "TextureAXBtn" })   { GeneratorState.Instance.IChannel7 = ""; GeneratorState.Instance.PingChanged(nameof(GeneratorState.IChannel7)); await DispatcherAwait(RefreshAll); return; }
    }

    // ─── Panels ─────────────────────────────────────────────────────────────

    private void UpdateSummaryPanel()
    {
        // With no shader the summary row is left untouched and no uniform text is written.
        var state = GeneratorState.Instance;
        if (!state.HasShader) return;

        UniformsSummaryRow.IsVisible = true;
        var u = state.Uniforms;
        // "f2" gives two decimals, so Time 1.5 shows as "t=1.50". "f0" in the next lines rounds to
        // whole numbers.
        UpdateUniform("Time", $"t={u.Time:f2}");
        UpdateUniform("Mouse", $"{u.Mouse.X:f0}, {u.Mouse.Y:f0}");
        UpdateUniform("Frame", $"frame={u.Frame}");
        UpdateUniform("Resolution", $"{u.Resolution.X:f0}×{u.Resolution.Y:f0}");
        UpdateUniform("Camera",
            $"cam=({state.Camera.CamPos.X:f1}, {state.Camera.CamPos.Y:f1}, {state.Camera.CamPos.Z:f1})");
        UpdateUniform("Style",
            $"style=({state.Style.StyleParams.X:f2}, {state.Style.StyleParams.Y:f2}, {state.Style.StyleParams.Z:f2}, {state.Style.StyleParams.W:f2})");

        // Channel summaries are written only when the source references iChannel uniforms.
        if (!_needsChannels) return;
        UpdateChSummary(0, _udImage0, state.IChannel0);
        UpdateVideoSummary(0, _udVideo0);
        UpdateChSummary(1, _udImage1, state.IChannel1);
        UpdateVideoSummary(1, _udVideo1);
        UpdateChSummary(2, _udImage2, state.IChannel2);
        UpdateVideoSummary(2, _udVideo2);
        UpdateChSummary(3, _udImage3, state.IChannel3);
        UpdateVideoSummary(3, _udVideo3);
        UpdateAudioSummary(state.IChannel4);
        UpdateAudioSummary2(state.IChannel5);
        UpdateKeyboardSummary(state.IChannel6);
        UpdateTextureASummary(state.IChannel7);
    }

    /// <summary>
    /// Requires a TextBlock named "Uniform" plus the item. The null-forgiving operator lets a
    /// NullReferenceException surface if it is missing.
    /// </summary>
    private void UpdateUniform(string item, string value) =>
        this.FindControl<TextBlock>($"Uniform{item}")!.Text = value;

    /// <summary>
    /// Unbound slots read "No texture". A Manual slot shows the picked file name or, without a
    /// pick, the raw channel value, and Auto reads "Random".
    /// </summary>
    private void UpdateChSummary(int i, string? imagePath, string effective)
    {
        var lbl = this.FindControl<TextBlock>($"ChSummary{i}");
        if (lbl == null) return;
        if (!IsSlotBound(i)) lbl.Text = "■ No texture";
        else
            lbl.Text = _chManual[i]
                ? $"■ iChannel{i}: {(imagePath != null ? Path.GetFileName(imagePath) : effective)}"
                : $"■ iChannel{i}: Random";
    }

    /// <summary>
    /// A Manual slot without a pick falls back to the file name of the channel's raw state value,
    /// via GetVideoPath.
    /// </summary>
    private void UpdateVideoSummary(int i, string? videoPath)
    {
        var lbl = this.FindControl<TextBlock>($"Video{i}Summary");
        if (lbl == null) return;
        if (!CanBindVideo(i)) lbl.Text = "□ No video";
        else
            lbl.Text = _videoManual[i]
                ? $"□ Video{i}: {(videoPath != null ? Path.GetFileName(videoPath) : Path.GetFileName(GetVideoPath(i)))}"
                : "□ No video (unassigned)";
    }

    /// <summary>
    /// Mode 0 always reads "Random", even with a file picked. Other modes show the picked file name
    /// or the effective channel value.
    /// </summary>
    private void UpdateAudioSummary(string effective)
    {
        var lbl = this.FindControl<TextBlock>("AudioSummary");
        if (lbl == null) return;
        if (_audioMode == 0) lbl.Text = "● Audio: Random";
        else                 lbl.Text = $"● Audio: {(_udAudio != null ? Path.GetFileName(_udAudio) : effective)}";
    }

    /// <summary>
    /// Identical to UpdateAudioSummary except for the target control and the channel value passed
    /// in.
    /// </summary>
    private void UpdateAudioSummary2(string effective)
    {
        var lbl = this.FindControl<TextBlock>("Audio2Summary");
        if (lbl == null) return;
        if (_audioMode == 0) lbl.Text = "● Audio: Random";
        else                 lbl.Text = $"● Audio: {(_udAudio != null ? Path.GetFileName(_udAudio) : effective)}";
    }

    /// <summary>
    /// Same rule as the audio summary, driven by _kbMode and _udKeyboard.
    /// </summary>
    private void UpdateKeyboardSummary(string effective)
    {
        var lbl = this.FindControl<TextBlock>("KeyboardSummary");
        if (lbl == null) return;
        if (_kbMode == 0) lbl.Text = "● Keyboard: Random";
        else              lbl.Text = $"● Keyboard: {(_udKeyboard != null ? Path.GetFileName(_udKeyboard) : effective)}";
    }

    /// <summary>
    /// Strips a "file:" prefix to a file name. For example, "file:/b/x.frag" shows "□ Buffer:
    /// x.frag" in Manual mode, while Auto shows "□ Buffer".
    /// </summary>
    private void UpdateTextureASummary(string effective)
    {
        var lbl = this.FindControl<TextBlock>("TextureASummary");
        if (lbl == null) return;
        if (!_needsChannels) { lbl.Text = "□ No iChannel7"; return; }
        var src = effective;
        if (src.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            src = Path.GetFileName(src["file:".Length..]);
        lbl.Text = _textureAManual ? $"□ Buffer: {src}" : "□ Buffer";
    }

    /// <summary>
    /// Returns the raw channel value from shared state, which UpdateVideoSummary passes through
    /// Path.GetFileName.
    /// </summary>
    private string GetVideoPath(int slot) => GeneratorState.Instance.IChannel[slot];

    // ─── Stats ──────────────────────────────────────────────────────────────

    private void UpdateStatsPanel()
    {
        // Stats are written only when a shader exists. Otherwise earlier values remain.
        var state = GeneratorState.Instance;
        if (!state.HasShader) return;

        SetStat("App version", AppVersion.DisplayString);
        SetStat("Renderer", _exportRenderer.RendererSummary);
        SetStat("Shader", state.SelectedFile.Length > 0 ? state.SelectedFile : "(inline)");
        SetStat("Frame", state.Uniforms.Frame.ToString());
        SetStat("Time", $"{state.Uniforms.Time:f2}s");
        SetStat("Resolution",
            $"{state.Uniforms.Resolution.X:f0} × {state.Uniforms.Resolution.Y:f0}");
        SetStat("Camera pos",
            $"({state.Camera.CamPos.X:f1}, {state.Camera.CamPos.Y:f1}, {state.Camera.CamPos.Z:f1})");
    }

    /// <summary>
    /// The control name is "Stat" plus the label verbatim, spaces included, so "App version" looks
    /// up "StatApp version". A missing control throws via the null-forgiving operator.
    /// </summary>
    private void SetStat(string label, string value) => this.FindControl<TextBlock>($"Stat{label}")!.Text = value;

    /// <summary>
    /// Any non-null error blanks the listed Stat controls. The panel shows only for a non-empty
    /// message, and the placeholder takes the opposite visibility. For example, an empty-string
    /// error blanks the stats, sets Message to "", hides the panel and shows the placeholder.
    /// </summary>
    private void UpdateErrors(string? error)
    {
        if (error != null)
            foreach (var item in new[] { "Window", "Renderer", "Shader", "Frame", "Time", "Resolution", "CameraPos" })
                this.FindControl<TextBlock>($"Stat{item}")!.Text = "";
        var panel = this.FindControl<Panel>("Errors")!;
        panel.IsVisible = !string.IsNullOrEmpty(error);
        if (error != null) this.FindControl<TextBlock>("Message")!.Text = error;
        ImagePlaceholder.IsVisible = !panel.IsVisible;
    }

    /// <summary>
    /// Uses the Func&lt;Task&gt; overload, so the awaited task completes only after the refresh's
    /// own task finishes on the UI thread.
    /// </summary>
    private async Task DispatcherAwait(Func<Task> action)
    {
        await Dispatcher.UIThread.InvokeAsync(action);
    }

    // ─── Templates & themes ─────────────────────────────────────────────────

    private static readonly FuncControlTemplate ProgressTrackTemplate = new((_, scope) =>
    {
        // The two Borders are registered under the PART_ names a ProgressBar template looks up.
        // The indicator is left-aligned so its width grows from the left edge. Brushes are dynamic
        // resources, so theme changes recolour them.
        var track = new Border
        {
            Name         = "PART_Track",
            CornerRadius = new CornerRadius(2),
        };
        track.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HairlineBrush"));
        scope.Register("PART_Track", track);

        var indicator = new Border
        {
            Name                = "PART_Indicator",
            CornerRadius        = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        indicator.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentGradientBrush"));
        scope.Register("PART_Indicator", indicator);

        return new Grid { Children = { track, indicator } };
    });

    /// <summary>
    /// Based on the "TextInput" resource; if that is missing or not a ControlTheme, BasedOn is
    /// null. A NaN height lets the box size to its content, and MinHeight 0 removes any inherited
    /// minimum.
    /// </summary>
    private ControlTheme BuildInputTextBoxTheme() => new(typeof(TextBox))
    {
        BasedOn = this.FindResource("TextInput") as ControlTheme,
        Setters =
        {
            new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BackgroundBrush")),
            new Setter(Layoutable.HeightProperty, double.NaN),
            new Setter(Layoutable.MinHeightProperty, 0d),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)),
        },
        Children =
        {
            new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                // Hover keeps the normal background and hairline border, so the field does not
                // change look under the pointer.
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BackgroundBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("HairlineBrush")),
                },
            },
            new Style(x => x.Nesting().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BackgroundBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                },
            },
        },
    };

    /// <summary>
    /// A pill-based button fixed at 32 units high with 12-point text and horizontal padding of 16.
    /// </summary>
    private ControlTheme BuildActionButtonTheme() => new(typeof(Button))
    {
        BasedOn = this.FindResource("PillButton") as ControlTheme,
        Setters =
        {
            new Setter(Layoutable.HeightProperty, 32d),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 0, 16, 0)),
            new Setter(TemplatedControl.FontSizeProperty, 12d),
            new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")),
        },
        Children =
        {
            new Style(x => x.Nesting().Class(":disabled"))
            {
                // Disabled buttons are drawn at 40% opacity instead of using a separate disabled
                // colour.
                Setters = { new Setter(Visual.OpacityProperty, 0.4) },
            },
        },
    };

    // ─── Helpers ────────────────────────────────────────────────────────────


    private static string SlotSourceLabel(bool manual, string effective) =>
        manual ? $"Image: {Path.GetFileName(effective) ?? effective}" : "Random";
}
