/*
 * Loads an effect list from its config bytes, builds the effects it holds, and draws them each
 * frame. Entries splits the config into (id, description, block) entries after the header that
 * ReadHeader measures. Load reads the mode and the extended settings, takes out the list's own
 * code entry, and creates the other effects through AvsEffects. Render can first run the list's
 * init and frame code, then either draws straight onto the frame or draws into the list's own
 * picture. That picture is blended in from the frame and blended back out afterwards. RunEffects
 * moves the current picture between the two buffers as each effect reports where it drew.
 */
using System;
using System.Collections.Generic;
using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs;

/// <summary>
/// The root effect list, and the effect lists nested inside it. It runs its effects in order, can run its own
/// <c>init</c> and <c>frame</c> code, and blends the result into the frame with the mode, the in and out blends,
/// the in and out buffers, and the two invert switches that the preset set on it.
/// </summary>
public sealed class AvsEffectList : AvsEffect
{
    private const string CodeSignature = "AVS 2.8+ Effect List Config"; // the entry a list keeps its own code in
    private const int MaxDepth = 64; // how deep effect lists may be nested before the deeper ones are left out
    /// <summary>
    /// The numbers the in and out blend fields hold; any other number, 0 included, falls to the
    /// default case in Blend, which leaves the target as it was.
    /// </summary>
    private const int BlendReplace = 1;
    private const int BlendAverage = 2;
    private const int BlendMaximum = 3;
    private const int BlendAdditive = 4;
    private const int BlendSubtract1 = 5;
    private const int BlendSubtract2 = 6;
    private const int BlendEveryOtherLine = 7;
    private const int BlendEveryOtherPixel = 8;
    private const int BlendXor = 9;
    private const int BlendAdjustable = 10;
    private const int BlendMultiply = 11;
    private const int BlendBuffer = 12;
    private const int BlendMinimum = 13;
    /// <summary>
    /// A root list ignores the enabled switch, the blends and its own code, and always draws
    /// straight onto the frame buffer.
    /// </summary>
    private readonly bool _isRoot;
    /// <summary>
    /// How many lists this one sits inside; a list created from here gets one more.
    /// </summary>
    private readonly int _depth;
    private readonly List<AvsEffect> _effects = [];
    /// <summary>
    /// Bit 0 is the clear switch, bit 1 switches the list off, bits 8 to 12 are the in blend, bits
    /// 16 to 20 the out blend, and the top byte says how many extended bytes follow.
    /// </summary>
    private int _mode;
    /// <summary>
    /// Strengths from 0 to 255, used by the adjustable blend; the list's code sees them divided by
    /// 255.
    /// </summary>
    private int _inBlendValue = 128;
    private int _outBlendValue = 128;
    /// <summary>
    /// Which shared buffer the buffer blend reads its mask from, on the way in and on the way out.
    /// </summary>
    private int _bufferIn;
    private int _bufferOut;
    private int _inInvert;
    private int _outInvert;
    /// <summary>
    /// When _beatRender is non-zero, a beat keeps the list switched on for _beatRenderFrames frames
    /// through _fakeEnabled.
    /// </summary>
    private int _beatRender;
    private int _beatRenderFrames = 1;
    /// <summary>
    /// Counts down once per frame the list draws; while above zero the list counts as enabled even
    /// with bit 1 of the mode set.
    /// </summary>
    private int _fakeEnabled;
    private bool _useCode;
    private string _initCode = string.Empty;
    private string _frameCode = string.Empty;
    private int[]? _picture; // the picture this list and everything it holds is drawing, where it needs one
    /// <summary>
    /// Built on the first frame that runs the list's code, then kept until the list is rebuilt.
    /// </summary>
    private CodeState? _code;
    private HashSet<AvsEffect>? _broken; // the ones that have gone wrong and are being left out

    public AvsEffectList(AvsShared shared, bool isRoot, int depth = 0) : base(shared)
    {
        _isRoot = isRoot;
        _depth = depth;
    }

    public IReadOnlyList<AvsEffect> Effects => _effects;

    /// <summary>
    /// Bit 0 of the mode: clear the list's picture before each frame.
    /// </summary>
    private bool ClearsEveryFrame => (_mode & 1) != 0;
    /// <summary>
    /// Bits 8 to 12; for example a mode of 0x0300 gives 3, the maximum blend.
    /// </summary>
    private int BlendIn => (_mode >> 8) & 0x1F;
    /// <summary>
    /// For example, a stored 0 reads as 1 (replace), and a stored 1 reads as 0, which Blend
    /// ignores.
    /// </summary>
    private int BlendOut => ((_mode >> 16) & 0x1F) ^ 1; // the out blend is stored with its lowest bit flipped

    /// <summary>
    /// Bit 1 of the mode switches the list off: a mode of 2 gives (2 ^ 2) = 0, so the list is off
    /// unless a beat has set _fakeEnabled above zero.
    /// </summary>
    private bool Enabled => ((_mode & 2) ^ 2) != 0 || _fakeEnabled > 0;

    /// <summary>The entries an effect list's config holds, read without loading them.</summary>
    public static IEnumerable<AvsEffectEntry> Entries(AvsConfigReader list)
    {
        // The entries start right after the header, wherever its extended settings end.
        int pos = ReadHeader(list, out _, out int extendedEnd);
        var entries = new List<AvsEffectEntry>();
        // Each entry needs at least its 4-byte id; a truncated entry ends the list quietly,
        // keeping the entries read before it.
        while (pos + 4 <= list.Length)
        {
            list.Position = pos;
            int id = list.ReadInt();
            string? ape = null;
            // Any id from ApeId upward means a 32-byte plugin description follows, and the id is
            // then stored as ApeId itself.
            if (id >= AvsEffects.ApeId)
            {
                if (list.Remaining < 32)
                {
                    break;
                }

                ape = list.ReadFixedString(32);
                id = AvsEffects.ApeId;
            }

            if (!list.HasInt)
            {
                break;
            }

            int size = list.ReadInt();
            // A negative size, or one running past the data, ends the list rather than reading
            // outside it.
            if (size < 0 || size > list.Remaining)
            {
                break;
            }

            entries.Add(new AvsEffectEntry(id, ape, list.Slice(list.Position, size)));
            // The next entry starts right after this one's block, whatever the effect read from
            // it.
            pos = list.Position + size;
        }

        return entries;
    }

    /// <summary>
    /// Works out where the entries begin. For example, a top mode byte of 36 gives extendedEnd 41.
    /// Six fields then take the position from 5 to 29, and two more take it to 37 while it stays
    /// below 37.
    /// </summary>
    private static int ReadHeader(AvsConfigReader list, out int mode, out int extendedEnd)
    {
        list.Position = 0;
        mode = list.ReadByte();
        if ((mode & 0x80) != 0) // the high bit says a whole int of mode follows
        {
            mode = (mode & unchecked((int)0xFFFFFF7F)) | list.ReadInt();
        }

        // Only a mode read as a whole int can have a non-zero top byte, so a one-byte mode always
        // gives 5 and no extended settings.
        extendedEnd = ((mode >> 24) & 0xFF) + 5;
        if (extendedEnd > 5)
        {
            int endPos = list.Position;
            int field = 0;
            for (; field < 6 && endPos < extendedEnd; field++)
            {
                endPos += 4; // the blends, the buffers and the inverts
            }

            // The two beat render fields need four bytes more room than the others, hence the
            // bound of extendedEnd - 4.
            for (; field < 8 && endPos < extendedEnd - 4; field++)
            {
                endPos += 4; // the beat render settings
            }

            return endPos;
        }

        return list.Position;
    }

    public override void Load(AvsConfigReader config)
    {
        // ReadHeader only fills _mode here; the position is set again so the extended settings can
        // be read field by field.
        _ = ReadHeader(config, out _mode, out int extendedEnd);
        config.Position = (config[0] & 0x80) != 0 ? 5 : 1;
        if (extendedEnd > 5)
        {
            if (config.Position < extendedEnd)
            {
                _inBlendValue = config.ReadInt(_inBlendValue);
            }

            if (config.Position < extendedEnd)
            {
                _outBlendValue = config.ReadInt(_outBlendValue);
            }

            if (config.Position < extendedEnd)
            {
                _bufferIn = config.ReadInt();
            }

            if (config.Position < extendedEnd)
            {
                _bufferOut = config.ReadInt();
            }

            if (config.Position < extendedEnd)
            {
                _inInvert = config.ReadInt();
            }

            if (config.Position < extendedEnd)
            {
                _outInvert = config.ReadInt();
            }

            // These bounds match the ones ReadHeader counts with, so Load reads the same fields
            // that ReadHeader skips over.
            if (config.Position < extendedEnd - 4)
            {
                _beatRender = config.ReadInt();
            }

            if (config.Position < extendedEnd - 4)
            {
                _beatRenderFrames = config.ReadInt(1);
            }
        }

        // Entries reads the header again itself, so the position left by the reads above doesn't
        // matter.
        foreach (AvsEffectEntry entry in Entries(config))
        {
            // The list's own code is only taken from an entry with this description when the
            // header has extended settings; otherwise the entry is handed to AvsEffects like any
            // other.
            if (extendedEnd > 5 && entry.Id == AvsEffects.ApeId && entry.Ape == CodeSignature)
            {
                AvsConfigReader sections = entry.Config;
                if (sections.HasInt)
                {
                    _useCode = sections.ReadInt() != 0;
                    _initCode = sections.ReadString();
                    _frameCode = sections.ReadString();
                }

                continue;
            }

            // A nested list past MaxDepth is left out with a warning, together with everything
            // inside it.
            if (entry.Id == AvsEffects.ListId && _depth >= MaxDepth)
            {
                Warn("Effect lists nested too deep were left out.");
                continue;
            }

            // Passing _depth + 1 lets a nested list know its own depth for the check above.
            var effect = AvsEffects.Create(entry.Id, entry.Ape, Shared, _depth + 1);
            if (effect is null)
            {
                Warn($"{AvsEffects.NameOf(entry.Id, entry.Ape)} isn't available in Lucent, so it's left out.");
                continue;
            }

            // The effect is only kept after Load returns, so an effect whose Load throws is never
            // added.
            effect.Load(entry.Config);
            _effects.Add(effect);
        }
    }

    /// <summary>
    /// Gives this list's warnings first, then each effect's in order, going down into nested lists.
    /// </summary>
    public IEnumerable<string> AllWarnings()
    {
        foreach (string warning in Warnings)
        {
            yield return warning;
        }

        foreach (AvsEffect effect in _effects)
        {
            switch (effect)
            {
                case AvsEffectList list:
                    foreach (string warning in list.AllWarnings())
                    {
                        yield return warning;
                    }

                    break;

                default:
                    foreach (string warning in effect.Warnings)
                    {
                        yield return warning;
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Drops the picture and the beat countdown, and makes the init code run again on the next
    /// frame, for this list and every effect in it.
    /// </summary>
    public override void Restart()
    {
        _picture = null;
        _fakeEnabled = 0;
        if (_code != null)
        {
            _code.Initialised = false;
        }

        foreach (AvsEffect effect in _effects)
        {
            effect.Restart();
        }
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        int width = context.Width;
        int height = context.Height;
        // On a beat, the countdown starts again at _beatRenderFrames; with 3, the list is on for
        // the beat frame and the two after it.
        if (context.IsBeat && _beatRender != 0)
        {
            _fakeEnabled = _beatRenderFrames;
        }

        bool enabled = Enabled;
        int inBlend = _inBlendValue;
        int outBlend = _outBlendValue;
        bool clear = ClearsEveryFrame;
        // The code can change beat, enabled, clear and both alphas, so they are written in before
        // it runs and read back afterwards; w and h are only written.
        if (!_isRoot && _useCode)
        {
            CodeState code = _code ??= new CodeState(this);
            double[] values = code.Values;
            values[code.Beat] = context.IsBeat ? 1 : 0;
            values[code.Enabled] = enabled ? 1 : 0;
            values[code.W] = width;
            values[code.H] = height;
            values[code.Clear] = clear ? 1 : 0;
            // For example, a blend value of 128 is 0.502 in the code, and 0.5 coming back becomes
            // (int)127.5 = 127.
            values[code.AlphaIn] = inBlend / 255d;
            values[code.AlphaOut] = outBlend / 255d;
            // The init code runs on the first frame after creation or Restart, before that frame's
            // frame code.
            if (!code.Initialised)
            {
                code.Init.Run();
                code.Initialised = true;
            }

            code.Frame.Run();

            context.IsBeat = Truth(values[code.Beat]);
            inBlend = Math.Clamp((int)(values[code.AlphaIn] * 255), 0, 255);
            outBlend = Math.Clamp((int)(values[code.AlphaOut] * 255), 0, 255);
            enabled = Truth(values[code.Enabled]);
            clear = Truth(values[code.Clear]);
        }

        // The root list, and an enabled list that replaces the frame both on the way in and on the way out, draw
        // straight onto the frame buffer.
        if (_isRoot || (enabled && BlendIn == BlendReplace && BlendOut == BlendReplace))
        {
            _picture = null;
            // Inside this branch a non-root list always has BlendIn equal to replace, so only the
            // root clears here.
            if (clear && (_isRoot || BlendIn != BlendReplace))
            {
                Array.Clear(framebuffer, 0, width * height);
            }

            bool drawn = RunEffects(context, framebuffer, fbout);
            // The countdown is only lowered when the list draws; a disabled list returns early
            // without lowering it.
            _fakeEnabled--;
            return drawn ? 1 : 0;
        }

        if (!enabled)
        {
            _picture = null;
            return 0;
        }

        _fakeEnabled--;
        // A new or resized picture starts out zeroed; otherwise the picture keeps last frame's
        // contents unless clear is on.
        if (_picture is null || _picture.Length != width * height)
        {
            _picture = new int[width * height];
        }
        else if (clear)
        {
            Array.Clear(_picture);
        }

        int[] picture = _picture;
        int blendIn = BlendIn == BlendAdjustable && inBlend >= 255 ? BlendReplace : BlendIn; // an adjustable blend at full strength is a replace
        // The frame is blended into the list's picture before the effects run, so they start from
        // it.
        Blend(context, blendIn, picture, framebuffer, inBlend, _bufferIn, _inInvert);
        bool drew = RunEffects(context, picture, fbout);
        if (drew)
        {
            Array.Copy(fbout, picture, width * height); // what it drew goes back into the picture, for the blend out to read
        }

        // As with the in blend, an adjustable out blend at 255 or more is done as a plain copy.
        int blendOut = BlendOut == BlendAdjustable && outBlend >= 255 ? BlendReplace : BlendOut;
        if (blendOut == BlendReplace & drew)
        {
            return 1; // what it drew is already in fbout, which takes the frame's place
        }

        // Puts the picture back onto the frame buffer; the return of 0 says the result is in the
        // frame buffer.
        Blend(context, blendOut, framebuffer, picture, outBlend, _bufferOut, _outInvert);
        return 0;
    }

    /// <summary>
    /// Runs the effects in order, swapping the two buffers over after each one that drew into the other, and says
    /// whether the result ended up in <paramref name="fbout"/>.
    /// </summary>
    private bool RunEffects(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        // Saved here and put back at the end, so a line blend set by effects in this list doesn't
        // carry past it.
        int lineBlend = Shared.LineBlendMode;
        Shared.LineBlendMode = 0; // each list starts its effects off with the default line blend
        bool toOther = false; // whether the current picture is in fbout
        foreach (AvsEffect effect in _effects)
        {
            if (_broken?.Contains(effect) == true)
            {
                continue; // one that threw on a frame is left out afterwards rather than being tried every frame
            }

            int result;
            try
            {
                // The effect reads the current picture and gets the other buffer to draw into if
                // it swaps.
                result = effect.Render(context, toOther ? fbout : framebuffer, toOther ? framebuffer : fbout);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException && effect is not AvsEffectList)
            {
                // Nested lists and OutOfMemoryException are not caught here, so they pass on to
                // the caller; any other exception leaves the effect out from then on.
                _broken ??= [];
                _ = _broken.Add(effect);
                Warn($"{effect.GetType().Name} went wrong while drawing, so it's left out: {ex.Message}");
                continue;
            }

            if ((result & Swapped) != 0)
            {
                toOther = !toOther; // the effect drew into the other buffer
            }

            if ((result & SetBeat) != 0)
            {
                context.IsBeat = true;
            }

            if ((result & ClearBeat) != 0)
            {
                context.IsBeat = false;
            }
        }

        // After the loop toOther says which buffer holds the finished picture.
        Shared.LineBlendMode = lineBlend;
        return toOther;
    }

    /// <summary>Puts one picture onto another with a blend mode.</summary>
    private void Blend(AvsRenderContext context, int mode, int[] target, int[] source, int amount, int buffer, int invert)
    {
        int width = context.Width;
        int height = context.Height;
        int area = width * height;
        switch (mode)
        {
            // Unknown blend numbers leave the target untouched.
            default:
                return;

            case BlendReplace:
                Array.Copy(source, target, area);
                break;

            case BlendAverage:
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Average(s, t), 0);
                break;

            case BlendMaximum:
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Max(t, s), 0);
                break;

            case BlendAdditive:
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Add(s, t), 0);
                break;

            case BlendSubtract1:
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Subtract(t, s), 0);
                break;

            case BlendSubtract2:
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Subtract(s, t), 0);
                break;

            case BlendEveryOtherLine:
                // Copies rows 0, 2, 4 and so on; with a height of 5 the limit is 4, so rows 0 and
                // 2 are copied and row 4 is not.
                for (int y = 0; y < (height / 2) * 2; y += 2)
                {
                    Array.Copy(source, y * width, target, y * width, width);
                }

                break;

            case BlendEveryOtherPixel:
                for (int y = 0; y < height; y++)
                {
                    int row = y * width;
                    // The starting column alternates with the row, giving a checkerboard; with a
                    // width of 5, even rows copy columns 0 and 2, odd rows columns 1 and 3.
                    int offset = y & 1;
                    for (int x = 0; x < width / 2; x++)
                    {
                        target[row + offset] = source[row + offset];
                        offset += 2;
                    }
                }

                break;

            case BlendXor:
                PerPixel(context, target, source, static (t, s, _) => s ^ t, 0);
                break;

            case BlendAdjustable:
                PerPixel(context, target, source, static (t, s, a) => AvsBlend.Adjust(s, t, a), amount);
                break;

            case BlendMultiply:
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Multiply(s, t), 0);
                break;

            case BlendBuffer:
                // The shared buffer acts as a mask: each pixel's strongest channel sets how much
                // of the source shows, and a missing buffer leaves the target as it is.
                int[]? mixBuffer = Shared.Buffer(buffer, width, height, false);
                if (mixBuffer is not null)
                {
                    bool inverted = invert != 0;
                    context.ForEachRow(y =>
                    {
                        int i = y * width, end = i + width;
                        for (; i < end; i++)
                        {
                            int b = mixBuffer[i];
                            // For example, a mask pixel 0x204080 gives max(0x80, 0x40, 0x20) =
                            // 128, about half of the source; inverted it gives 127.
                            int bright = Math.Max(Math.Max(b & 0xFF, (b >> 8) & 0xFF), (b >> 16) & 0xFF);
                            target[i] = AvsBlend.Adjust(source[i], target[i], inverted ? 255 - bright : bright);
                        }
                    });
                }

                break;

            case BlendMinimum:
                PerPixel(context, target, source, static (t, s, _) => AvsBlend.Min(t, s), 0);
                break;
        }
    }

    /// <summary>
    /// Runs the blend over every pixel, row by row through ForEachRow; the amount is passed in so
    /// the blends can be static lambdas.
    /// </summary>
    private static void PerPixel(AvsRenderContext context, int[] target, int[] source, Func<int, int, int, int> blend, int amount)
    {
        int width = context.Width;
        context.ForEachRow(y =>
        {
            int i = y * width, end = i + width;
            for (; i < end; i++)
            {
                target[i] = blend(target[i], source[i], amount);
            }
        });
    }

    /// <summary>
    /// Treats anything further than 0.1 from zero as true; 0.05 is false, -0.2 is true.
    /// </summary>
    private static bool Truth(double value) => value > 0.1 || value < -0.1;

    /// <summary>The list's init and frame code, with the variables it shares with the list.</summary>
    private sealed class CodeState
    {
        /// <summary>
        /// Looks up each shared variable's slot once, and compiles both code sections into the same
        /// context so they share their variables.
        /// </summary>
        public CodeState(AvsEffectList list)
        {
            EelContext eel = AvsScript.NewContext(list.Shared);
            _context = eel;
            Beat = eel.Index("beat");
            AlphaIn = eel.Index("alphain");
            AlphaOut = eel.Index("alphaout");
            Enabled = eel.Index("enabled");
            Clear = eel.Index("clear");
            W = eel.Index("w");
            H = eel.Index("h");
            Init = list.Compile(eel, list._initCode, "The effect list's init code");
            Frame = list.Compile(eel, list._frameCode, "The effect list's frame code");
        }

        /// <summary>
        /// The context's own array, so values written in Render are what the code reads, and what
        /// it sets is read back from here.
        /// </summary>
        public double[] Values => _context.Values;

        public int Beat { get; }
        public int AlphaIn { get; }
        public int AlphaOut { get; }
        public int Enabled { get; }
        public int Clear { get; }
        public int W { get; }
        public int H { get; }

        public EelCode Init { get; }
        public EelCode Frame { get; }

        /// <summary>
        /// Set after the init code runs; Restart clears it so the init code runs again.
        /// </summary>
        public bool Initialised { get; set; }

        private readonly EelContext _context;
    }
}
