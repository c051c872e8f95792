using Lucent.Editor.Effects;

namespace Lucent.Editor;

/// <summary>
/// The state of an open file — its audio, its waveform cache, its splits, its markers, its fades and
/// the audio hidden beyond clip edges — and the only way to change it, so that every change goes
/// through undo.
/// <para>
/// The audio is immutable, so a <see cref="Change"/> is stored as the audio it replaced: undo puts
/// that back and remembers what just went, redo puts that back. Nothing is copied beyond the ranges
/// that actually changed. Apart from the changes, only the waveform cache is rebuilt after a change.
/// Everything else — inserting, pasting, trimming, silencing — reuses the one change record, so there
/// is nothing new to go wrong.
/// </para>
/// </summary>
public sealed class EditSession
{
    private long _savedStepId;
    private long _baseStepId;

    /// <summary>The curve a crossfade between two clips uses unless it is given another.</summary>
    public const FadeShape CrossfadeShape = FadeShape.EqualPower;

    private readonly List<HistoryStep> _undo = new();
    private readonly List<HistoryStep> _redo = new();
    private List<int> _splits = new();
    private List<Marker> _markers = new();
    private List<HiddenAudio> _hidden = new();
    private List<ClipFade> _fades = new();
    private long _nextStepId = 1;

    // The earliest state still on the undo stack. It changes when old steps are dropped to keep
    // memory down, at which point whatever it described first happens again and is labelled as such.
    private string _baseDescription = "Opened";
    private DateTime _baseTime = DateTime.Now;

    public EditSession(AudioBuffer audio)
    {
        Audio = audio;
        Peaks = PeakCache.Build(audio);

        // Undo and redo can, between them, hold far more than the file itself, so the most the
        // changes may use at once is capped against the memory there is.
        var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // Budget is an eighth of the memory the runtime reports as available, held between 256 MiB
        // and 1.5 GiB. With 8 GiB available that gives 1 GiB; with 1 GiB it gives the 256 MiB
        // floor, and with 16 GiB or more the 1.5 GiB ceiling.
        HistoryBudgetBytes = Math.Clamp(memory / 8, 256L << 20, 1536L << 20);
    }

    public AudioBuffer Audio { get; private set; }
    public PeakCache Peaks { get; private set; }

    /// <summary>The most the undo and redo stacks may use between them.</summary>
    public long HistoryBudgetBytes { get; }

    /// <summary>
    /// How long, in frames, the blend is that stitches the audio either side of a deletion or a paste,
    /// so the join itself cannot click. Zero (the default) cuts exactly.
    /// </summary>
    public int JoinFrames { get; set; }

    /// <summary>
    /// Where the file is divided into clips, as the frame each clip starts at. Neither end is
    /// included: clip zero starts at frame 0 and there is no marker for the end of the file —
    /// <c>Audio.Frames</c> serves. So an undivided file is simply an empty list.
    /// </summary>
    public IReadOnlyList<int> Splits => _splits;

    public IReadOnlyList<Marker> Markers => _markers;

    /// <summary>Each clip in order, with its starting frame and its length.</summary>
    public IReadOnlyList<FrameRange> Clips
    {
        get
        {
            var clips = new List<FrameRange>(_splits.Count + 1);
            var start = 0;

            foreach (var end in _splits.Append(Audio.Frames))
            {
                clips.Add(new FrameRange(start, end - start));
                start = end;
            }

            return clips;
        }
    }

    /// <summary>
    /// Which clip a frame falls in. A frame exactly on a split belongs to the clip it starts, so a
    /// clip ends where the next begins.
    /// </summary>
    public int ClipAt(int frame)
    {
        var at = _splits.BinarySearch(frame);
        return at < 0 ? ~at : at + 1;
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoDescription => _undo.Count > 0 ? _undo[^1].Description : null;
    public string? RedoDescription => _redo.Count > 0 ? _redo[^1].Description : null;

    /// <summary>Every step the undo history remembers, oldest first, for the History panel.</summary>
    public IReadOnlyList<HistoryEntry> History
    {
        get
        {
            var entries = new List<HistoryEntry>(_undo.Count + _redo.Count + 1)
            {
                new(_baseDescription, Details: null, _baseTime, IsUndone: false),
            };

            entries.AddRange(_undo.Select(step => new HistoryEntry(step.Description, step.Details, step.Time, IsUndone: false)));
            entries.AddRange(_redo.Reverse<HistoryStep>().Select(step => new HistoryEntry(step.Description, step.Details, step.Time, IsUndone: true)));
            return entries;
        }
    }

    /// <summary>How many steps have been done so far — the position to put back after jumping around.</summary>
    public int HistoryPosition => _undo.Count;

    /// <summary>
    /// Undoes or redoes one step at a time until <paramref name="position"/> is how many steps are
    /// done, which is how the history list jumps: picking a row just moves the history there.
    /// </summary>
    public FrameRange? JumpTo(int position)
    {
        // The target is clamped to the steps that exist, then turned into a signed count: negative
        // means undo, positive means redo.
        var steps = Math.Clamp(position, 0, _undo.Count + _redo.Count) - _undo.Count;
        FrameRange? selection = null;

        while (steps < 0)
        {
            if (CanUndo)
            {
                // A step that touched no audio returns null, so the last non-null range is kept as
                // the one to select.
                selection = Undo() ?? selection;
            }

            steps++;
        }

        while (steps > 0 && CanRedo)
        {
            selection = Redo() ?? selection;
            steps--;
        }

        return selection;
    }

    /// <summary>True once anything has been undone past or edited since the last save.</summary>
    public bool IsModified => CurrentStepId != _savedStepId;

    /// <summary>The id of the step the file is at now.</summary>
    private long CurrentStepId => _undo.Count > 0 ? _undo[^1].Id : _baseStepId;

    /// <summary>Identifies the exact current state of the audio, clips and markers.</summary>
    public long StateId => CurrentStepId;

    public void MarkSaved() => _savedStepId = CurrentStepId;

    // ---- Editing ------------------------------------------------------------

    /// <summary>
    /// Runs an effect over a range of the audio and makes the result the new audio, as one undoable
    /// step. Works whether the range is everything or one clip, since it cuts the range out, processes
    /// it on its own, and puts the result back. An empty range means the whole file. Returns what the
    /// effect said about what it did, for the editor to show once the edit has gone through.
    /// </summary>
    /// <param name="channel">
    /// 0 = left, 1 = right: the effect is processed over that channel alone. An effect that changes
    /// the length can't work this way, since the two channels stay in step — so it is refused.
    /// </param>
    public (FrameRange Range, string Note) Apply(IAudioEffect effect, FrameRange range, IProgress<double> progress, CancellationToken cancellation, int? channel = null)
    {
        if (range.IsEmpty)
        {
            range = new FrameRange(0, Audio.Frames);
        }

        // Out of range falls back to both channels — the editor's panel only offers the ones there are.
        if (channel is { } on && (on < 0 || on >= Audio.ChannelCount))
        {
            channel = null;
        }

        var context = new EffectContext(progress, cancellation);
        var processed = effect.Process(Audio.Slice(range.Start, range.Length), context);

        if (processed.ChannelCount != Audio.ChannelCount || processed.SampleRate != Audio.SampleRate)
        {
            throw new InvalidOperationException($"{effect.Description} changed the channels or sample rate.");
        }

        if (channel is int chosen)
        {
            if (processed.Frames != range.Length)
            {
                throw new EditException($"{effect.Description} changes the length, so it can't be used on one channel alone. Select both channels to use it.");
            }

            for (var channelIndex = 0; channelIndex < Audio.ChannelCount; channelIndex++)
            {
                if (channelIndex != chosen)
                {
                    // For one channel, every other channel of the result is overwritten with the
                    // untouched input. The step then changes only the chosen channel, even though
                    // the effect processed them all.
                    Array.Copy(Audio.Channels[channelIndex], range.Start, processed.Channels[channelIndex], 0, range.Length);
                }
            }
        }

        // The check comes after processing so an effect that ignored cancellation still aborts
        // before anything is committed.
        cancellation.ThrowIfCancellationRequested();

        var description = channel is { } single && Audio.ChannelCount >= 2
            ? $"{effect.Description} ({(single == 0 ? "left" : "right")})"
            : effect.Description;

        Commit(description,
            [new Change(range.Start, range.Length, processed)],
            details: effect.Details);

        // The returned range has the processed length, which can differ from the input's when the
        // effect changes length.
        return (new FrameRange(range.Start, processed.Frames), context.Note);
    }

    /// <summary>Removes a range entirely, in one step.</summary>
    public void Delete(FrameRange range, string description = "Delete")
    {
        if (range.IsEmpty)
        {
            return;
        }

        var change = new Edit(range.Start, range.Length, 0);

        Commit(description,
            [JoinedSplice(range.Start, range.End, null)],
            Remapped(_splits, change, keepInside: false),
            [change]);
    }

    /// <summary>Copies a range to the clipboard. Nothing is lost — there is nothing to put back.</summary>
    public ClipAudio Copy(FrameRange range) => ClipAudio.From(Audio, range);

    /// <summary>
    /// Puts a clip in at a range. An empty range is a caret insertion: the range shifts to cover what
    /// went in. A range with something in it is edited over, as in any other editor. Returns the range
    /// the clip occupies, which is the natural thing to select next.
    /// </summary>
    public FrameRange Paste(FrameRange range, ClipAudio clip)
    {
        if (clip.Audio.ChannelCount != Audio.ChannelCount || clip.Audio.SampleRate != Audio.SampleRate)
        {
            throw new ArgumentException("Convert the clip to this audio's format first.", nameof(clip));
        }

        // The range is clamped to the file, so an out-of-range paste goes in at the nearest end.
        var start = Math.Clamp(range.Start, 0, Audio.Frames);
        var end = Math.Clamp(range.End, start, Audio.Frames);

        // An empty clip commits nothing, so it leaves no history entry.
        if (clip.Frames == 0)
        {
            return new FrameRange(start, 0); // nothing to put in
        }

        var change = new Edit(start, end - start, clip.Frames);

        Commit(range.IsEmpty ? "Paste" : "Paste over selection",
            [JoinedSplice(start, end, clip)],
            Remapped(_splits, change, keepInside: false),
            [change]);

        return new FrameRange(start, clip.Frames);
    }

    /// <summary>Keeps only a range: what lies before and after it goes, as one step.</summary>
    public void TrimTo(FrameRange range)
    {
        if (range.IsEmpty)
        {
            return;
        }

        // Last first, so the earlier cut's frames are still valid when it is made.
        var edits = new List<Change>();

        if (range.End < Audio.Frames)
        {
            edits.Add(Removal(new FrameRange(range.End, Audio.Frames - range.End)));
        }

        if (range.Start > 0)
        {
            edits.Add(Removal(new FrameRange(0, range.Start)));
        }

        if (edits.Count > 0)
        {
            Commit("Trim", edits);
        }
    }

    /// <summary>Divides the file at these frames, as one step. Returns false where none of them makes a new division.</summary>
    public bool Split(IEnumerable<int> frames)
    {
        // Normalized drops any new frame already in the list, or at either end of the file, so an
        // unchanged count means nothing new would be divided.
        var splits = Normalized(_splits.Concat(frames));

        if (splits.Count == _splits.Count)
        {
            return false;
        }

        Commit("Split", [], splits);
        return true;
    }

    /// <summary>Takes away the division at a frame, joining the clips on either side.</summary>
    public void Join(int split)
    {
        if (_splits.Contains(split))
        {
            Commit("Join clips", [], _splits.Where(s => s != split).ToList());
        }
    }

    /// <summary>
    /// Moves a clip to another place in the order of clips, as one step: it is cut out and pasted back
    /// in at <paramref name="toIndex"/>. Markers inside it go with it. Returns where it ended up.
    /// </summary>
    public FrameRange MoveClip(int clipIndex, int toIndex)
    {
        var clips = Clips;
        var clip = clips[clipIndex];
        toIndex = Math.Clamp(toIndex, 0, clips.Count - 1);

        if (toIndex == clipIndex)
        {
            return clip;
        }

        var order = clips.ToList();
        order.RemoveAt(clipIndex);
        // The destination is summed from the clips left after this one is taken out, since the
        // insertion happens after the removal.
        var destination = order.Take(toIndex).Sum(piece => piece.Length);
        order.Insert(toIndex, clip);
        var copy = Copy(clip);

        var splits = new List<int>();
        var position = 0;

        foreach (var piece in order)
        {
            position += piece.Length;
            splits.Add(position);
        }

        var removal = new Edit(clip.Start, clip.Length, 0);
        var insertion = new Edit(destination, 0, clip.Length);

        // Markers outside the clip move through the removal and then the insertion. Markers inside
        // move rigidly by the clip's displacement.
        var markers = _markers.Select(m => m.Frame < clip.Start || m.Frame >= clip.End
            ? m with { Frame = Remap(Remap(m.Frame, removal, keepInside: true), insertion, keepInside: true) }
            : m with { Frame = destination + m.Frame - clip.Start }).OrderBy(m => m.Frame).ToList();

        Commit("Move clip", Changes(), Normalized(splits), markersAfter: markers);

        return new FrameRange(destination, clip.Length);

        // The insertion is worked out only once the removal has gone through.
        IEnumerable<Change> Changes()
        {
            yield return JoinedSplice(clip.Start, clip.End, null);
            // The insert gets its blend context from where it was copied, through the ClipAudio
            // taken before the removal.
            yield return JoinedSplice(destination, destination, copy);
        }
    }

    /// <summary>
    /// Each clip with what the editor draws at its edges: whether it is silent, how much audio is
    /// hidden beyond each edge, its fades and their curves, and the crossfades it takes part in.
    /// </summary>
    public IReadOnlyList<ClipEdges> ClipEdgeDetails
    {
        get
        {
            var clips = Clips;
            var details = new List<ClipEdges>(clips.Count);

            foreach (var clip in clips)
            {
                var head = FadeAt(clip.Start, fadeIn: true);
                var tail = FadeAt(clip.End, fadeIn: false);
                var crossIn = CrossfadeInto(clip.Start);
                var crossOut = tail is { Crossfade: true } ? tail : null;

                details.Add(new ClipEdges(
                    clip,
                    IsSilent(clip),
                    HiddenAt(clip.Start, before: true)?.Frames ?? 0,
                    HiddenAt(clip.End, before: false)?.Frames ?? 0,
                    head?.Length ?? 0,
                    crossOut is null ? tail?.Length ?? 0 : 0,
                    crossIn?.Shape ?? head?.Shape ?? FadeShape.SCurve,
                    tail?.Shape ?? FadeShape.SCurve,
                    crossIn?.Length ?? 0,
                    crossOut?.Length ?? 0));
            }

            return details;
        }
    }

    /// <summary>
    /// Moves one edge of a clip to a frame, as far as the audio hidden beyond it and the silence beside
    /// it allow, keeping its fades. Returns where the clip now is.
    /// </summary>
    public FrameRange MoveClipEdge(int clipIndex, bool start, int frame)
    {
        var clip = Clips[clipIndex];
        var fadeIn = FadeAt(clip.Start, fadeIn: true)?.Length ?? 0;
        var fadeOut = FadeAt(clip.End, fadeIn: false)?.Length ?? 0;

        // Whether the edge moves outward or inward decides the label: outward is an extend, inward
        // a trim.
        return start
            ? RenderClip(frame < clip.Start ? "Extend clip" : "Trim clip", clipIndex, newStart: frame, clip.End, fadeIn, fadeOut, keepEnd: true)
            : RenderClip(frame > clip.End ? "Extend clip" : "Trim clip", clipIndex, clip.Start, newEnd: frame, fadeIn, fadeOut, keepEnd: false);
    }

    /// <summary>
    /// Gives a clip a fade at one edge, or changes the one it already has: 0 takes the fade off. A
    /// silent clip gets none, and an edge held by a crossfade keeps it: a fade in there is refused,
    /// and a fade out stays as long as the crossfade. Returns the length in place afterwards, which is
    /// less than asked where the clip isn't that long beside its other fade.
    /// </summary>
    public int SetClipFade(int clipIndex, bool fadeIn, int frames)
    {
        var clip = Clips[clipIndex];

        // A silent clip and a head under a crossfade both report 0 and commit nothing.
        if (IsSilent(clip) || (fadeIn && CrossfadeInto(clip.Start) is not null))
        {
            return 0;
        }

        if (!fadeIn && FadeAt(clip.End, fadeIn: false) is { Crossfade: true } existing)
        {
            return existing.Length;
        }

        var currentIn = FadeAt(clip.Start, fadeIn: true)?.Length ?? 0;
        var currentOut = FadeAt(clip.End, fadeIn: false)?.Length ?? 0;
        // The requested fade is clamped so both fades fit. In a 1000-frame clip with a 300-frame
        // fade out, a fade in can be at most 700 frames.
        frames = Math.Clamp(frames, 0, clip.Length - (fadeIn ? currentOut : currentIn)); // the other fade keeps its frames

        // An unchanged length commits nothing.
        if (frames == (fadeIn ? currentIn : currentOut))
        {
            return frames;
        }

        var description = frames == 0
            ? fadeIn ? "Remove fade in" : "Remove fade out"
            : fadeIn ? "Fade in" : "Fade out";

        RenderClip(description, clipIndex, clip.Start, clip.End, fadeIn ? frames : currentIn, fadeIn ? currentOut : frames, keepEnd: fadeIn);
        return frames;
    }

    /// <summary>
    /// Changes the curve of a clip's fade at one edge, redrawing it from the audio it was laid over.
    /// A fade in that is really a crossfade from the clip before is changed there, as that clip's fade
    /// out. Returns false where the edge has no fade.
    /// </summary>
    public bool SetFadeShape(int clipIndex, bool fadeIn, FadeShape shape)
    {
        var clip = Clips[clipIndex];

        // The crossfade is recorded as the previous clip's fade out, so its shape is changed
        // there.
        if (fadeIn && CrossfadeInto(clip.Start) is not null && clipIndex > 0)
        {
            return SetFadeShape(clipIndex - 1, fadeIn: false, shape);
        }

        var fade = FadeAt(fadeIn ? clip.Start : clip.End, fadeIn);

        if (fade is null)
        {
            return false;
        }

        if (fade.Shape != shape)
        {
            var headLength = FadeAt(clip.Start, fadeIn: true)?.Length ?? 0;
            var tailLength = FadeAt(clip.End, fadeIn: false)?.Length ?? 0;

            RenderClip(
                fade.Crossfade ? "Crossfade shape" : "Fade shape",
                clipIndex, clip.Start, clip.End,
                headLength,
                tailLength,
                keepEnd: !fadeIn,
                inShape: fadeIn ? shape : FadeAt(clip.Start, fadeIn: true)?.Shape,
                outShape: fadeIn ? FadeAt(clip.End, fadeIn: false)?.Shape : shape);
        }

        return true;
    }

    /// <summary>
    /// Drags the cut between two clips (<paramref name="split"/> is the frame it is at now) to another
    /// frame, clamped so neither clip gets empty. A cut under a crossfade stays put; what was hidden or
    /// faded at the cut is let go.
    /// </summary>
    public void MoveSplit(int split, int frame)
    {
        var index = _splits.IndexOf(split);

        if (index < 0 || CrossfadeInto(split) is not null)
        {
            return;
        }

        var before = index > 0 ? _splits[index - 1] : 0;
        var after = index < _splits.Count - 1 ? _splits[index + 1] : Audio.Frames;

        // Clamping keeps at least one frame in each neighbour, so the move never empties a clip.
        frame = Math.Clamp(frame, before + 1, after - 1);

        if (frame != split)
        {
            var moved = _splits.ToList();
            moved[index] = frame;

            // Hidden audio and fades at the old split are dropped, since they belong to an edge
            // that no longer exists.
            Commit("Move clip edge", [], moved, hiddenAfter: _hidden.Where(h => h.Frame != split).ToList(), fadesAfter: _fades.Where(f => f.Frame != split).ToList());
        }
    }

    /// <summary>
    /// Redraws one clip with new edges and fades, from its audio as it was before any fade and from
    /// what was hidden beyond its edges. An edge can grow as far as that hidden audio and the silence
    /// beside the clip allow. <paramref name="keepEnd"/> says the fade out keeps its length first when
    /// both fades don't fit.
    /// </summary>
    private FrameRange RenderClip(string description, int clipIndex, int newStart, int newEnd, int fadeIn, int fadeOut, bool keepEnd,
        FadeShape? inShape = null, FadeShape? outShape = null)
    {
        var clips = Clips;
        var clip = clips[clipIndex];
        var headBuffer = HiddenAt(clip.Start, before: true);
        var tailBuffer = HiddenAt(clip.End, before: false);
        var oldHead = FadeAt(clip.Start, fadeIn: true);
        var oldTail = FadeAt(clip.End, fadeIn: false);
        var crossfade = oldTail is { Crossfade: true } ? oldTail : null;
        var crossfadeAudio = crossfade is not null ? HiddenAt(clip.End, before: true) : null;
        var headLength = headBuffer?.Frames ?? 0;
        var tailLength = tailBuffer?.Frames ?? 0;

        var headShape = inShape ?? oldHead?.Shape ?? FadeShape.SCurve;
        var tailShape = outShape ?? oldTail?.Shape ?? FadeShape.SCurve;

        // An edge under a crossfade stays where it is and takes no fade of its own; the crossfade out
        // keeps its length.
        if (CrossfadeInto(clip.Start) is not null)
        {
            newStart = clip.Start;
            fadeIn = 0;
        }

        if (crossfade is not null)
        {
            newEnd = clip.End;
            fadeOut = crossfade.Length;
        }

        // The start can move back over hidden audio only while silence lies before the clip. It
        // must leave at least one frame, or the crossfade's frames, before the end.
        newStart = Math.Clamp(newStart, clip.Start - Math.Min(headLength, SilenceBefore(clipIndex)), clip.End - (crossfade is null ? 1 : fadeOut));
        // The end extends similarly into hidden audio bounded by the silence after. It stays at
        // least one frame past the start.
        newEnd = Math.Clamp(newEnd, newStart + 1, clip.End + Math.Min(tailLength, SilenceAfter(clipIndex)));

        var length = newEnd - newStart;

        if (crossfade is not null)
        {
            // The crossfade owns this end, so the fade in gets what is left.
            fadeIn = Math.Clamp(fadeIn, 0, length - fadeOut);
        }
        else if (keepEnd)
        {
            fadeOut = Math.Clamp(fadeOut, 0, length);
            fadeIn = Math.Clamp(fadeIn, 0, length - fadeOut);
        }
        else
        {
            fadeIn = Math.Clamp(fadeIn, 0, length);
            fadeOut = Math.Clamp(fadeOut, 0, length - fadeIn);
        }

        if (newStart == clip.Start && newEnd == clip.End && fadeIn == (oldHead?.Length ?? 0) && fadeOut == (oldTail?.Length ?? 0) &&
            (fadeIn == 0 || oldHead?.Shape == headShape) && (fadeOut == 0 || oldTail?.Shape == tailShape))
        {
            return clip; // nothing would change
        }

        // Source index = frame − offset. For a clip at 1000 with 200 hidden frames before it,
        // offset is 800, and source[200] is frame 1000.
        var offset = clip.Start - headLength; // the frame source[0] stands for
        // Rendering covers the union of the old and new spans. Frames that were part of the clip
        // and are now left out become silence, since the render array starts zeroed.
        var renderStart = Math.Min(clip.Start, newStart);
        var renderEnd = Math.Max(clip.End, newEnd);
        var channels = Audio.ChannelCount;
        var edit = new float[channels][];
        var edgeIn = new float[channels][]; // what is left hidden before the new start
        var edgeOut = new float[channels][]; // and after the new end
        var headOriginal = new float[channels][]; // the audio under each new fade
        var tailOriginal = new float[channels][];

        for (var channelIndex = 0; channelIndex < channels; channelIndex++)
        {
            // The clip as it was before any fade, with what was hidden at either end around it.
            var source = new float[headLength + clip.Length + tailLength];

            if (headBuffer is not null)
            {
                Array.Copy(headBuffer.Channels[channelIndex], 0, source, 0, headLength);
            }

            Array.Copy(Audio.Channels[channelIndex], clip.Start, source, headLength, clip.Length);

            // Faded frames are replaced by the audio each fade was laid over, so fades are redrawn
            // from unfaded audio rather than stacked.
            if (oldHead is not null)
            {
                Array.Copy(oldHead.Original.Channels[channelIndex], 0, source, headLength, oldHead.Length);
            }

            if (oldTail is not null)
            {
                Array.Copy(oldTail.Original.Channels[channelIndex], 0, source, headLength + clip.Length - oldTail.Length, oldTail.Length);
            }

            if (tailBuffer is not null)
            {
                Array.Copy(tailBuffer.Channels[channelIndex], 0, source, headLength + clip.Length, tailLength);
            }

            var render = new float[renderEnd - renderStart];

            Array.Copy(source, newStart - offset, render, newStart - renderStart, length);

            headOriginal[channelIndex] = render.AsSpan(newStart - renderStart, fadeIn).ToArray();
            tailOriginal[channelIndex] = render.AsSpan(newEnd - renderStart - fadeOut, fadeOut).ToArray();

            for (var i = 0; i < fadeIn; i++)
            {
                render[newStart - renderStart + i] *= FadeGain(i, fadeIn, rising: true, headShape);
            }

            for (var i = 0; i < fadeOut; i++)
            {
                render[newEnd - renderStart - fadeOut + i] *= FadeGain(i, fadeOut, rising: false, tailShape);
            }

            // A crossfade out adds the start of the next clip, hidden under it, fading in over the
            // same frames.
            if (crossfadeAudio is not null)
            {
                var crossTail = crossfadeAudio.Channels[channelIndex];

                for (var i = 0; i < fadeOut; i++)
                {
                    // The next clip's lead comes from the end of the hidden audio before the next
                    // clip's start. Its last fadeOut frames line up under this clip's fade out.
                    render[newEnd - renderStart - fadeOut + i] += crossTail[crossTail.Length - fadeOut + i] * FadeGain(i, fadeOut, rising: true, tailShape);
                }
            }

            edit[channelIndex] = render;
            // Whatever of the source lies outside the new edges becomes the new hidden audio, so a
            // later drag can reveal it again.
            edgeIn[channelIndex] = source.AsSpan(0, newStart - offset).ToArray();
            edgeOut[channelIndex] = source.AsSpan(newEnd - offset).ToArray();
        }

        var rate = Audio.SampleRate;
        // Hidden audio and fades recorded at this clip's old edges are replaced; those of other
        // clips stay.
        var hidden = _hidden.Where(h => (h.Frame != clip.Start || !h.Before) && (h.Frame != clip.End || h.Before)).ToList();

        if (edgeIn[0].Length > 0)
        {
            hidden.Add(new HiddenAudio(newStart, true, new AudioBuffer(edgeIn, rate)));
        }

        if (edgeOut[0].Length > 0)
        {
            hidden.Add(new HiddenAudio(newEnd, false, new AudioBuffer(edgeOut, rate)));
        }

        var fades = _fades.Where(f => (f.Frame != clip.Start || !f.In) && (f.Frame != clip.End || f.In)).ToList();

        if (fadeIn > 0)
        {
            fades.Add(new ClipFade(newStart, In: true, new AudioBuffer(headOriginal, rate), headShape));
        }

        if (fadeOut > 0)
        {
            fades.Add(new ClipFade(newEnd, In: false, new AudioBuffer(tailOriginal, rate), tailShape, Crossfade: crossfade is not null));
        }

        // Any split inside the new span is dropped, so a clip grown over silence absorbs the
        // silent clips it covers.
        var splitList = _splits.Where(s => s != clip.Start && s != clip.End && (s < newStart || s > newEnd)).Append(newStart).Append(newEnd).ToList();

        // The old edge is kept as a cut only where the neighbour there is loud. Shrinking toward
        // silence just makes the silent clip larger.
        if (newStart > clip.Start && clipIndex > 0 && !IsSilent(clips[clipIndex - 1]))
        {
            splitList.Add(clip.Start); // the old head edge is now a cut against a real clip
        }

        if (newEnd < clip.End && clipIndex < clips.Count - 1 && !IsSilent(clips[clipIndex + 1]))
        {
            splitList.Add(clip.End);
        }

        Commit(description,
            [new Change(renderStart, renderEnd - renderStart, new AudioBuffer(edit, rate))],
            Normalized(splitList),
            hiddenAfter: hidden,
            fadesAfter: fades);

        return new FrameRange(newStart, length);
    }

    /// <summary>
    /// The hidden audio once a range inside one clip has been silenced: what was there is kept at
    /// each new edge that meets real audio — joined to what was already hidden beyond the clip's own
    /// edge — so that dragging the edge back reveals it again.
    /// </summary>
    private List<HiddenAudio> HiddenAfterCut(int start, int end)
    {
        // Hidden records at the range's edges or inside it are dropped before new ones are added.
        var hidden = _hidden.Where(h => !h.TouchedBy(start, end - start)).ToList();
        var pieces = Clips;
        var index = ClipAt(start);
        var clip = pieces[index];

        // A range that crosses into the next clip, or that is silent already, keeps nothing new.
        if (end > clip.End || IsSilent(new FrameRange(start, end - start)))
        {
            return hidden;
        }

        var removed = Audio.Slice(start, end - start);

        // Kept after the part of the clip before the range, and before the part after it, wherever
        // that part or the clip beside it is real audio.
        if (start > clip.Start || (index > 0 && !IsSilent(pieces[index - 1])))
        {
            hidden.RemoveAll(h => h.Frame == start && !h.Before);
            // Silencing up to the clip's end joins the removed audio ahead of what was already
            // hidden after that end, keeping the hidden audio continuous.
            hidden.Add(new HiddenAudio(start, Before: false, end == clip.End && HiddenAt(clip.End, before: false) is { } after ? Joined(removed, after) : removed));
        }

        if (end < clip.End || (index < pieces.Count - 1 && !IsSilent(pieces[index + 1])))
        {
            hidden.RemoveAll(h => h.Frame == end && h.Before);
            // Symmetrically, silencing from the clip's start puts what was already hidden before
            // the start ahead of the removed audio.
            hidden.Add(new HiddenAudio(end, Before: true, start == clip.Start && HiddenAt(clip.Start, before: true) is { } before ? Joined(before, removed) : removed));
        }

        return hidden;
    }

    private AudioBuffer? HiddenAt(int frame, bool before) => _hidden.FirstOrDefault(h => h.Frame == frame && h.Before == before)?.Audio;

    /// <summary>The fade recorded at an edge, in or out.</summary>
    private ClipFade? FadeAt(int frame, bool fadeIn) => _fades.FirstOrDefault(f => f.Frame == frame && f.In == fadeIn);

    /// <summary>The crossfade laid over the cut at this frame, recorded as the fade out of the clip before it.</summary>
    private ClipFade? CrossfadeInto(int frame) => _fades.FirstOrDefault(f => f.Frame == frame && f is { In: false, Crossfade: true });

    /// <summary>
    /// Keeps the records of hidden audio and fades to what still fits the clips: each must sit on the
    /// edge of a loud clip and match the channels, a fade must fit its clip beside the clip's other
    /// fade, a crossfade needs a loud clip after it and the hidden audio it fades in, and a fade in
    /// gives way to a crossfade at the same edge.
    /// </summary>
    private (List<HiddenAudio> Hidden, List<ClipFade> Fades) OnClipEdges(List<HiddenAudio> hidden, List<ClipFade> fades)
    {
        if (hidden.Count == 0 && fades.Count == 0)
        {
            return (hidden, fades);
        }

        var clips = Clips;
        // Silence is cached by clip start, since many records may test the same clip and IsSilent
        // scans every sample.
        var silent = new Dictionary<int, bool>(); // a clip's silence, measured once however many records test it

        bool Loud(FrameRange clip)
        {
            if (!silent.TryGetValue(clip.Start, out var quiet))
            {
                silent[clip.Start] = quiet = IsSilent(clip);
            }

            return !quiet;
        }

        // The clip that starts at an edge, and the clip that ends there.
        FrameRange? Owner(int frame) => ClipAt(frame) is var owner && owner < clips.Count && clips[owner].Start == frame ? clips[owner] : null;
        FrameRange? Before(int frame) => frame > 0 && ClipAt(frame - 1) is var owner && clips[owner].End == frame ? clips[owner] : null;

        var keptHidden = hidden.Where(h =>
        {
            if (h.Audio.ChannelCount != Audio.ChannelCount || h.Audio.Frames <= 0 || (h.Before ? Owner(h.Frame) : Before(h.Frame)) is not { } clip)
            {
                return false;
            }

            return Loud(clip);
        }).ToList();

        var keptFades = fades.Where(f =>
        {
            if (f.Original.ChannelCount != Audio.ChannelCount || (f.In ? Owner(f.Frame) : Before(f.Frame)) is not { } clip || !Loud(clip))
            {
                return false;
            }

            return f.Length <= clip.Length;
        }).ToList();

        // A fade out that no longer fits beside its clip's fade in goes.
        keptFades.RemoveAll(f => !f.In && Before(f.Frame) is { } clip && keptFades.Any(g => g.In && g.Frame == clip.Start && g.Length + f.Length > clip.Length));

        // So does a crossfade without a loud clip after it, or without the hidden audio it fades in.
        keptFades.RemoveAll(f => f.Crossfade && !(Owner(f.Frame) is { } inner && Loud(inner) && keptHidden.Any(h => h.Before && h.Frame == f.Frame && h.Audio.Frames >= f.Length)));

        // And a fade in where a crossfade is laid over the same edge.
        keptFades.RemoveAll(f => f.In && keptFades.Any(g => g.Crossfade && g.Frame == f.Frame));

        return (keptHidden, keptFades);
    }

    /// <summary>One clip's audio followed by the other's.</summary>
    private static AudioBuffer Joined(AudioBuffer first, AudioBuffer second)
    {
        var channels = new float[first.ChannelCount][];

        for (var channel = 0; channel < channels.Length; channel++)
        {
            channels[channel] = first.Channels[channel].Concat(second.Channels[channel]).ToArray();
        }

        return new AudioBuffer(channels, first.SampleRate);
    }

    // ---- What a fade is -----------------------------------------------------

    /// <summary>The gain through the <paramref name="i"/>-th of <paramref name="length"/> frames of a fade, which reaches the end of its length at full gain or at silence.</summary>
    public static float FadeGain(int i, int length, bool rising, FadeShape shape = FadeShape.SCurve) =>
        (float)FadeShapes.Gain(length < 2 ? 1 : (double)i / (length - 1), rising, shape);

    // ---- Clips and silence --------------------------------------------------

    /// <summary>
    /// Where sliding a clip by an offset would put it, clamped so it runs no further into the loud
    /// clips on either side than they leave room for.
    /// </summary>
    public SlidePlan PlanSlide(int clipIndex, int offset) => Plan(SetUpSlide(clipIndex), offset);

    /// <summary>
    /// Slides a clip along the file, over the silence beside it and into its loud neighbours as far
    /// as they allow, crossfading where it overlaps one. Returns where the clip ended up.
    /// </summary>
    public FrameRange SlideClip(int clipIndex, int offset)
    {
        var setup = SetUpSlide(clipIndex);
        var plan = Plan(setup, offset);
        var clip = setup.Clip;
        offset = plan.Offset;

        if (offset == 0)
        {
            return clip;
        }

        var clips = Clips;
        var previous = setup.Previous is { } p ? clips[p] : (FrameRange?)null;
        var next = setup.Next is { } n ? clips[n] : (FrameRange?)null;

        var placedStart = plan.Placed.Start;
        var placedEnd = plan.Placed.End;
        var overlapIn = plan.OverlapBefore;
        var overlapOut = plan.OverlapAfter;

        var joinIn = setup.CrossfadeIn?.Shape ?? FadeShape.EqualPower;
        var joinOut = setup.CrossfadeOut?.Shape ?? FadeShape.EqualPower;
        var oldHead = FadeAt(clip.Start, fadeIn: true);
        var oldTail = FadeAt(clip.End, fadeIn: false);
        var overlapEnd = placedStart + overlapIn;

        // A crossfade at an edge takes the place of the clip's own fade there. The fade out keeps its
        // length first; the fade in gets what is left.
        var fadeOut = overlapOut > 0 || setup.CrossfadeOut is not null ? 0 : Math.Min(oldTail?.Length ?? 0, placedEnd - overlapEnd);
        // The fade in gets what is left after the fade out or outgoing overlap, and is never below
        // zero.
        var fadeIn = overlapIn > 0 || setup.CrossfadeIn is not null ? 0 : Math.Max(0, Math.Min(oldHead?.Length ?? 0, placedEnd - overlapEnd - Math.Max(fadeOut, overlapOut)));

        var unfaded = UnfadedSource(clip, out var headLength);
        // Index into unfaded = frame − offsetInSource, for frames in the clip's new position.
        var offsetInSource = clip.Start - headLength + offset; // the frame `unfaded` starts at once moved

        var previousTail = previous is { } earlier ? FadeAt(earlier.End, fadeIn: false) : null;
        var nextHead = next is { } later && setup.CrossfadeOut is null ? FadeAt(later.Start, fadeIn: true) : null;
        var nextHidden = next is { } upcoming ? HiddenAt(upcoming.Start, before: true) : null;

        var crossfadeLength = setup.CrossfadeOut?.Length ?? 0;
        // The redrawn region starts under the previous clip's fade out or the new overlap,
        // whichever reaches further back, so both can be redrawn from unfaded audio.
        var joinFrom = previous is { } prev ? prev.End - Math.Max(previousTail?.Length ?? 0, overlapIn) : 0;
        // It ends past the next clip's fade in, or past the new outgoing overlap, and never before
        // the next clip's start.
        var joinTo = next is { } nxt ? Math.Max(Math.Max(nxt.Start + (nextHead?.Length ?? 0), setup.NextPlacedStart + overlapOut), nxt.Start) : Audio.Frames;
        // Without a next clip the region can extend past the end of the file; the extra frames
        // make the file longer.
        var grown = next is null ? Math.Max(0, placedEnd - joinTo) : 0; // a slide off the end makes the file longer

        var channels = Audio.ChannelCount;
        var rate = Audio.SampleRate;
        var edit = new float[channels][];
        var beforeOut = new float[channels][]; // the end of the clip before, where this one overlaps it
        var joinNext = new float[channels][]; // the start of the clip after, where this one overlaps it

        for (var channelIndex = 0; channelIndex < channels; channelIndex++)
        {
            var render = edit[channelIndex] = new float[joinTo + grown - joinFrom];
            var source = Audio.Channels[channelIndex];

            if (previous is { } beforeClip)
            {
                beforeOut[channelIndex] = new float[overlapIn];

                for (var i = joinFrom; i < beforeClip.End; i++)
                {
                    // The clip before is redrawn from under its own fade out, then faded again: into
                    // this clip where they overlap, or with that fade where they don't.
                    var previousSample = previousTail is not null && i >= beforeClip.End - previousTail.Length
                        ? previousTail.Original.Channels[channelIndex][i - (beforeClip.End - previousTail.Length)]
                        : source[i];

                    var gain = 1f;

                    if (overlapIn > 0)
                    {
                        if (i >= beforeClip.End - overlapIn)
                        {
                            beforeOut[channelIndex][i - (beforeClip.End - overlapIn)] = previousSample;
                            gain = FadeGain(i - (beforeClip.End - overlapIn), overlapIn, rising: false, joinIn);
                        }
                    }
                    else if (previousTail is not null && !previousTail.Crossfade && i >= beforeClip.End - previousTail.Length)
                    {
                        gain = FadeGain(i - (beforeClip.End - previousTail.Length), previousTail.Length, rising: false, previousTail.Shape);
                    }

                    render[i - joinFrom] = previousSample * gain;
                }
            }

            // The clip itself, from its unfaded audio: crossfaded in and out where it overlaps a
            // neighbour, and faded with its own fades elsewhere.
            for (var frame = placedStart; frame < placedEnd; frame++)
            {
                float gain;

                if (frame < overlapEnd)
                {
                    gain = FadeGain(frame - placedStart, overlapIn, rising: true, joinIn);
                }
                else
                {
                    gain = frame < overlapEnd + fadeIn ? FadeGain(frame - overlapEnd, fadeIn, rising: true, oldHead!.Shape) : 1;

                    if (overlapOut > 0 && frame >= placedEnd - overlapOut)
                    {
                        gain *= FadeGain(frame - (placedEnd - overlapOut), overlapOut, rising: false, joinOut);
                    }
                    else if (fadeOut > 0 && frame >= placedEnd - fadeOut)
                    {
                        gain *= FadeGain(frame - (placedEnd - fadeOut), fadeOut, rising: false, oldTail!.Shape);
                    }
                }

                // Added rather than assigned, so overlapping frames sum this clip with the
                // neighbour already drawn there.
                render[frame - joinFrom] += unfaded[channelIndex][frame - offsetInSource] * gain;
            }

            if (next is { } afterClip)
            {
                joinNext[channelIndex] = new float[overlapOut];

                for (var i = setup.NextPlacedStart; i < joinTo; i++)
                {
                    // Before its start, the next clip's hidden lead; under its fade in, what that fade
                    // was laid over; after that, the clip as it is.
                    var nextSample = i < afterClip.Start
                        ? nextHidden!.Channels[channelIndex][nextHidden.Frames - (afterClip.Start - i)]
                        : nextHead is not null && i < afterClip.Start + nextHead.Length
                            ? nextHead.Original.Channels[channelIndex][i - afterClip.Start]
                            : source[i];

                    var gain = 1f;

                    if (overlapOut > 0)
                    {
                        if (i < setup.NextPlacedStart + overlapOut)
                        {
                            joinNext[channelIndex][i - setup.NextPlacedStart] = nextSample;
                            gain = FadeGain(i - setup.NextPlacedStart, overlapOut, rising: true, joinOut);
                        }
                    }
                    else if (nextHead is not null && i >= afterClip.Start && i < afterClip.Start + nextHead.Length)
                    {
                        gain = FadeGain(i - afterClip.Start, nextHead.Length, rising: true, nextHead.Shape);
                    }

                    render[i - joinFrom] += nextSample * gain;
                }
            }
        }

        var hidden = _hidden.Where(h => (h.Frame != clip.Start || !h.Before) && (h.Frame != clip.End || h.Before) && (next is null || !h.Before || h.Frame != next.Value.Start)).ToList();

        // The part of this clip's unfaded source before its audible start stays hidden there,
        // including any part now under a crossfade.
        if (overlapEnd - offsetInSource > 0)
        {
            hidden.Add(new HiddenAudio(overlapEnd, Before: true, Slice(unfaded, 0, overlapEnd - offsetInSource)));
        }

        if (HiddenAt(clip.End, before: false) is { } tail)
        {
            hidden.Add(new HiddenAudio(placedEnd, Before: false, tail));
        }

        var nextPlacedStart = setup.NextPlacedStart + overlapOut;

        // The next clip's lead, and what of it this clip now lies over, stays hidden before its new start.
        if (next is not null)
        {
            // The crossfade's frames at the end of the old lead are dropped, then the frames this
            // clip now overlaps are appended. This rebuilds the lead before the next clip's new
            // start.
            var leadFrames = (nextHidden?.Frames ?? 0) - crossfadeLength;
            var lead = new float[channels][];

            for (var channelIndex = 0; channelIndex < channels; channelIndex++)
            {
                lead[channelIndex] = (nextHidden is null ? Array.Empty<float>() : nextHidden.Channels[channelIndex].AsSpan(0, leadFrames).ToArray())
                                     .Concat(joinNext[channelIndex]).ToArray();
            }

            if (lead[0].Length > 0)
            {
                hidden.Add(new HiddenAudio(nextPlacedStart, Before: true, new AudioBuffer(lead, rate)));
            }
        }

        var fades = _fades.Where(f => (f.Frame != clip.Start || !f.In) && (f.Frame != clip.End || f.In)
            && (previous is null || f.In || f.Frame != previous.Value.End)
            && (next is null || !f.In || f.Frame != next.Value.Start)).ToList();

        if (previous is { } outgoing)
        {
            if (overlapIn > 0)
            {
                fades.Add(new ClipFade(outgoing.End, In: false, new AudioBuffer(beforeOut, rate), joinIn, Crossfade: true));
            }
            else if (previousTail is { Crossfade: false })
            {
                fades.Add(previousTail);
            }
        }

        if (fadeIn > 0)
        {
            fades.Add(new ClipFade(overlapEnd, In: true, Slice(unfaded, overlapEnd - offsetInSource, fadeIn), oldHead!.Shape));
        }

        if (overlapOut > 0)
        {
            fades.Add(new ClipFade(placedEnd, In: false, Slice(unfaded, placedEnd - overlapOut - offsetInSource, overlapOut), joinOut, Crossfade: true));
        }
        else if (fadeOut > 0)
        {
            fades.Add(new ClipFade(placedEnd, In: false, Slice(unfaded, placedEnd - fadeOut - offsetInSource, fadeOut), oldTail!.Shape));
        }

        if (overlapOut == 0 && nextHead is not null)
        {
            fades.Add(nextHead); // the next clip keeps its fade in where nothing overlaps it
        }

        // Only the splits between the neighbours are redrawn; those outside stay where they are.
        var regionStart = previous?.End ?? 0;
        var regionEnd = next?.Start ?? Audio.Frames;
        // Splits strictly outside the neighbour span are kept; those inside are replaced by the
        // new edges.
        bool BetweenClips(int s) => s < regionStart || s > regionEnd;

        var splitList = _splits.Where(BetweenClips).Append(overlapEnd).Append(placedEnd).ToList();

        if (previous is { } left)
        {
            splitList.Add(left.End);
        }

        if (next is not null)
        {
            splitList.Add(nextPlacedStart);
        }

        // Markers inside the clip go with it; ones past the end move on by what the file grew.
        var newMarkers = _markers.Select(m => m.Frame < clip.Start || m.Frame >= clip.End
            ? (next is not null || m.Frame < joinTo ? m : m with { Frame = m.Frame + grown })
            : m with { Frame = m.Frame + offset }).OrderBy(m => m.Frame).ToList();

        Commit(overlapIn + overlapOut > 0 ? "Overlap clips" : "Move clip",
            [new Change(joinFrom, joinTo - joinFrom, new AudioBuffer(edit, rate))],
            Normalized(splitList, frames: Audio.Frames + grown),
            markersAfter: newMarkers,
            hiddenAfter: hidden,
            fadesAfter: fades);

        return new FrameRange(overlapEnd, placedEnd - overlapEnd);

        AudioBuffer Slice(float[][] audio, int start, int count) =>
            new(audio.Select(samples => samples.AsSpan(start, count).ToArray()).ToArray(), rate);
    }

    private static SlidePlan Plan(SlideSetup slide, int offset)
    {
        offset = Math.Clamp(offset, slide.MinOffset, slide.MaxOffset);

        var start = slide.PlacedStart + offset;
        var end = slide.Clip.End + offset;
        var overlapBefore = slide.PreviousEnd is { } pe ? Math.Max(0, pe - start) : 0;
        var overlapAfter = slide.Next is not null ? Math.Max(0, end - slide.NextPlacedStart) : 0;

        return new SlidePlan(offset, new FrameRange(start, end - start), overlapBefore, overlapAfter);
    }

    /// <summary>
    /// Everything a slide of this clip needs that doesn't move with it: its nearest loud neighbours,
    /// its crossfades, where it and the next clip are placed from, and how far it may go either way.
    /// </summary>
    private SlideSetup SetUpSlide(int clipIndex)
    {
        var clips = Clips;
        var clip = clips[clipIndex];
        var loud = !IsSilent(clip);
        int? previous = null; int? next = null;

        for (var i = clipIndex - 1; i >= 0 && previous is null; i--) { if (!IsSilent(clips[i])) { previous = i; } }
        for (var i = clipIndex + 1; i < clips.Count && next is null; i++) { if (!IsSilent(clips[i])) { next = i; } }

        // A crossfade in places the clip from where that crossfade starts; a crossfade out does the
        // same for the next clip.
        var crossIn = CrossfadeInto(clip.Start);
        var crossOut = FadeAt(clip.End, fadeIn: false) is { Crossfade: true } f ? f : null;

        // A crossfade in extends the clip back by its length, so the slide moves that shared
        // region with it.
        var placedStart = clip.Start - (crossIn?.Length ?? 0);
        var placedLength = clip.End - placedStart;

        var minOffset = -placedStart; // as far as the start of the file
        int? previousEnd = null;

        if (previous is { } p)
        {
            var clipBefore = clips[p];
            previousEnd = clipBefore.End;

            // The slide may run into the previous loud clip by at most one frame less than that
            // clip's length after its fade in, or than this clip's placed length. This leaves each
            // at least one frame of its own.
            var fadeLength = loud ? Math.Min(clipBefore.Length - (FadeAt(clipBefore.Start, fadeIn: true)?.Length ?? 0), placedLength) - 1 : 0;
            minOffset = Math.Min(0, clipBefore.End - Math.Max(0, fadeLength) - placedStart);
        }

        // Half of int.MaxValue leaves headroom, so adding the offset to frame positions can't
        // overflow.
        var maxOffset = int.MaxValue / 2;
        var nextStart = Audio.Frames;

        if (next is { } n)
        {
            var clipAfter = clips[n];
            nextStart = clipAfter.Start - (crossOut?.Length ?? 0);
            // The mirror limit for the next loud clip, measured from where it is placed with any
            // crossfade out.
            var fadeLength = loud ? Math.Min(clipAfter.End - nextStart - (FadeAt(clipAfter.End, fadeIn: false)?.Length ?? 0), placedLength) - 1 : 0;
            maxOffset = Math.Max(0, nextStart + Math.Max(0, fadeLength) - clip.End);
        }

        return new SlideSetup(clip, previous, previousEnd, next, crossIn, crossOut, placedStart, nextStart, minOffset, maxOffset);
    }

    /// <summary>The clip's audio as it was before any of its fades were applied, with the audio hidden beyond its edges around it.</summary>
    private float[][] UnfadedSource(FrameRange clip, out int headLength)
    {
        var headBuffer = HiddenAt(clip.Start, before: true);
        var tailBuffer = HiddenAt(clip.End, before: false);
        var head = FadeAt(clip.Start, fadeIn: true);
        var tail = FadeAt(clip.End, fadeIn: false);

        headLength = headBuffer?.Frames ?? 0;
        var tailLength = tailBuffer?.Frames ?? 0;
        var channels = new float[Audio.ChannelCount][];

        for (var channelIndex = 0; channelIndex < channels.Length; channelIndex++)
        {
            var source = channels[channelIndex] = new float[headLength + clip.Length + tailLength];

            if (headBuffer is not null)
            {
                Array.Copy(headBuffer.Channels[channelIndex], 0, source, 0, headLength);
            }

            Array.Copy(Audio.Channels[channelIndex], clip.Start, source, headLength, clip.Length);

            if (head is not null)
            {
                Array.Copy(head.Original.Channels[channelIndex], 0, source, headLength, head.Length);
            }

            if (tail is not null)
            {
                Array.Copy(tail.Original.Channels[channelIndex], 0, source, headLength + clip.Length - tail.Length, tail.Length);
            }

            if (tailBuffer is not null)
            {
                Array.Copy(tailBuffer.Channels[channelIndex], 0, source, headLength + clip.Length, tailLength);
            }
        }

        return channels;
    }

    // ---- Silence ------------------------------------------------------------

    /// <summary>Frames of silence in the clips just before this one — how far its start may be dragged out.</summary>
    public int SilenceBefore(int clipIndex)
    {
        var clips = Clips;
        var frames = 0;

        // Only silent clips directly adjacent count; the first loud clip stops the count.
        for (var i = clipIndex - 1; i >= 0 && IsSilent(clips[i]); i--)
        {
            frames += clips[i].Length;
        }

        return frames;
    }

    /// <summary>Frames of silence in the clips just after this one — how far its end may be dragged out.</summary>
    public int SilenceAfter(int clipIndex)
    {
        var clips = Clips;
        var frames = 0;

        for (var i = clipIndex + 1; i < clips.Count && IsSilent(clips[i]); i++)
        {
            frames += clips[i].Length;
        }

        return frames;
    }

    private bool IsSilent(FrameRange range)
    {
        foreach (var channel in Audio.Channels)
        {
            for (var frame = range.Start; frame < range.End; frame++)
            {
                if (channel[frame] != 0)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>Replaces a range with silence, keeping the length and both ends marked.</summary>
    public void SilenceRange(FrameRange range, string description)
    {
        var start = Math.Clamp(range.Start, 0, Audio.Frames);
        var end = Math.Clamp(range.End, start, Audio.Frames);

        if (end == start)
        {
            return;
        }

        // Splits strictly inside the range are dropped, and both ends become splits, so the
        // silence stands as its own clip.
        var splitList = _splits.Where(s => s <= start || s >= end).Append(start).Append(end);
        var change = new Change(start, end - start, AudioBuffer.Silent(Audio.ChannelCount, end - start, Audio.SampleRate));

        // What the silence overwrites is kept at its edges, so dragging them back can reveal it again.
        var hidden = HiddenAfterCut(start, end);

        Commit(description, [change], Normalized(splitList), hiddenAfter: hidden);
    }

    /// <summary>Puts silence in at a frame, shifting the rest along. Returns the new silent range.</summary>
    public FrameRange InsertSilence(int at, int frames)
    {
        at = Math.Clamp(at, 0, Audio.Frames);

        if (frames <= 0)
        {
            return new FrameRange(at, 0);
        }

        // The new silence is a clip of its own: the divisions on either side sit at its ends.
        var splitList = _splits.Select(s => s >= at ? s + frames : s).Append(at).Append(at + frames);
        var change = new Change(at, 0, AudioBuffer.Silent(Audio.ChannelCount, frames, Audio.SampleRate));

        Commit("Add silence", [change], Normalized(splitList, frames: Audio.Frames + frames));

        return new FrameRange(at, frames);
    }

    /// <summary>Averages the channels, then keeps that as mono or duplicates it into stereo, as one step.</summary>
    public bool ConvertChannels(int channels)
    {
        if (channels is < 1 or > 2 || channels == Audio.ChannelCount)
        {
            return false;
        }

        var frames = Audio.Frames;
        var mono = new float[frames];

        foreach (var channel in Audio.Channels)
        {
            for (var i = 0; i < frames; i++)
            {
                // Each channel contributes its sample divided by the count, so the mix keeps the
                // average level rather than the sum.
                mono[i] += channel[i] / Audio.ChannelCount;
            }
        }

        var converted = channels == 1 ? new[] { mono } : new[] { mono, (float[])mono.Clone() };

        Commit(channels == 1 ? "Convert to mono" : "Convert to stereo", [new Change(0, frames, new AudioBuffer(converted, Audio.SampleRate))]);

        return true;
    }

    // ---- Markers ------------------------------------------------------------

    public int AddMarker(int frame, string name)
    {
        var marker = new Marker(Math.Clamp(frame, 0, Audio.Frames), name);
        var markers = _markers.Append(marker).OrderBy(m => m.Frame).ToList();
        Commit("Add marker", [], markersAfter: markers);
        // The index is found after Commit has replaced the list, so it is the marker's position in
        // the sorted order.
        return _markers.IndexOf(marker);
    }

    public void RenameMarker(int index, string name)
    {
        if (index < 0 || index >= _markers.Count || _markers[index].Name == name)
        {
            return;
        }

        var markers = _markers.ToList();
        markers[index] = markers[index] with { Name = name };
        Commit("Rename marker", [], markersAfter: markers);
    }

    public void MoveMarker(int index, int frame)
    {
        if (index < 0 || index >= _markers.Count || _markers[index].Frame == frame)
        {
            return;
        }

        var markers = _markers.ToList();
        markers[index] = markers[index] with { Frame = Math.Clamp(frame, 0, Audio.Frames) };
        // The list is re-sorted, so the marker's index can change after the move.
        Commit("Move marker", [], markersAfter: markers.OrderBy(m => m.Frame).ToList());
    }

    public void RemoveMarker(int index)
    {
        if (index >= 0 && index < _markers.Count)
        {
            Commit("Delete marker", [], markersAfter: _markers.Where((_, i) => i != index).ToList());
        }
    }

    /// <summary>Adds several markers as one step, so they undo together rather than one at a time.</summary>
    public int AddMarkers(IEnumerable<(int Frame, string Name)> markers, string description)
    {
        var additions = markers.Select(m => new Marker(Math.Clamp(m.Frame, 0, Audio.Frames), m.Name)).ToList();

        if (additions.Count > 0)
        {
            Commit(description, [], markersAfter: _markers.Concat(additions).OrderBy(m => m.Frame).ToList());
        }

        return additions.Count;
    }

    /// <summary>Removes markers matching <paramref name="which"/> as one step, returning how many were removed.</summary>
    public int RemoveMarkers(Func<Marker, bool> which, string description)
    {
        var kept = _markers.Where(m => !which(m)).ToList();
        var removed = _markers.Count - kept.Count;

        if (removed > 0)
        {
            Commit(description, [], markersAfter: kept);
        }

        return removed;
    }

    // ---- Undo and history ---------------------------------------------------

    /// <summary>Undoes the last step and returns the range it changed, to select it again where it happened.</summary>
    public FrameRange? Undo() => Swap(from: _undo, to: _redo);

    /// <summary>Redoes the last undone step.</summary>
    public FrameRange? Redo() => Swap(from: _redo, to: _undo);

    /// <summary>
    /// A zero-frame replacement deletes the range with no blend.
    /// </summary>
    private Change Removal(FrameRange range) =>
        new(range.Start, range.Length, AudioBuffer.Silent(Audio.ChannelCount, 0, Audio.SampleRate));

    /// <summary>
    /// The change that takes out <paramref name="start"/>..<paramref name="end"/> and puts
    /// <paramref name="insert"/> in its place. With <see cref="JoinFrames"/> set, each join is a short
    /// blend between the audio on either side — for an insert, the audio it was copied from around it —
    /// so it cannot click; without it, the cut is exact.
    /// </summary>
    private Change JoinedSplice(int start, int end, ClipAudio? insert)
    {
        var buffer = Audio;
        var frames = buffer.Frames;
        var channels = buffer.ChannelCount;
        var join = Math.Max(0, JoinFrames);
        var insertLength = insert?.Frames ?? 0;

        if (insert is null || insertLength == 0)
        {
            // A deletion blends only as far as there is audio on both sides. A cut at frame 0 or
            // at the end of the file is exact, whatever JoinFrames is.
            var blend = Math.Min(join, Math.Min(start, frames - end));

            if (blend <= 0)
            {
                return Removal(new FrameRange(start, end - start));
            }

            var spliced = new float[channels][];

            for (var channel = 0; channel < channels; channel++)
            {
                var source = buffer.Channels[channel];
                var result = new float[2 * blend];

                for (var i = 0; i < result.Length; i++)
                {
                    var amount = Rising(i, result.Length);
                    // Audio before the cut crossfades into audio after it over 2·blend frames,
                    // centred on the join. With a blend of 10 and a deletion of 100..200, frames
                    // 90..210 become 20 blended frames.
                    result[i] = source[start - blend + i] * (1 - amount) + source[end - blend + i] * amount;
                }

                spliced[channel] = result;
            }

            // The change covers the blended margins as well, so its Length exceeds the deleted
            // span by 2·blend. The Edit passed alongside keeps markers remapped by the deleted
            // span alone.
            return new Change(start - blend, end - start + 2 * blend, new AudioBuffer(spliced, buffer.SampleRate));
        }

        // The blend at each end of an insert reads past the clip into the audio copied around it.
        // It is capped by the shorter of Before and After, so neither is ever read out of bounds.
        var room = Math.Min(insert.Before.Frames, insert.After.Frames);
        // The blend at each end is at most half the insert, so lead + tail never exceed the insert
        // and middle is never negative.
        var lead = Math.Min(Math.Min(join, room), Math.Min(Math.Min(start, frames - start), insertLength / 2));
        var tail = Math.Min(Math.Min(join, room), Math.Min(Math.Min(end, frames - end), insertLength / 2));
        var middle = insertLength - lead - tail;

        var splicedChannels = new float[channels][];

        for (var channel = 0; channel < channels; channel++)
        {
            var source = buffer.Channels[channel];
            var clip = insert.Audio.Channels[channel];
            var before = insert.Before.Channels[channel];
            var after = insert.After.Channels[channel];

            // The inserted audio, running on into what was around it where it was copied from.
            float Clip(int at) => at >= 0 ? (at < insertLength ? clip[at] : after[at - insertLength]) : before[before.Length + at];

            var spliced = new float[insertLength + lead + tail];

            for (var i = 0; i < 2 * lead; i++)
            {
                var amount = Rising(i, 2 * lead);
                spliced[i] = source[start - lead + i] * (1 - amount) + Clip(i - lead) * amount;
            }

            // The first lead frames of the clip are already inside the front blend, so the copy of
            // the rest begins there.
            Array.Copy(clip, lead, spliced, 2 * lead, middle);

            var backStart = 2 * lead + middle;

            for (var i = 0; i < 2 * tail; i++)
            {
                var amount = Rising(i, 2 * tail);
                // The back blend runs from the clip's last tail frames on into After, while the
                // original audio rises in from tail frames before the end of the replaced range.
                spliced[backStart + i] = Clip(insertLength - tail + i) * (1 - amount) + source[end - tail + i] * amount;
            }

            splicedChannels[channel] = spliced;
        }

        return new Change(start - lead, end - start + lead + tail, new AudioBuffer(splicedChannels, buffer.SampleRate));
    }

    /// <summary>
    /// A raised cosine from just above 0 to just below 1, sampled at frame centres. With length 2
    /// it gives about 0.146 and 0.854, so each blended frame mixes both sides.
    /// </summary>
    private static float Rising(int i, int length) => (float)(0.5 - 0.5 * Math.Cos(Math.PI * (i + 0.5) / length));

    /// <summary>
    /// Applies a change (or a set of them), rebuilds the derived data, and records the step so that it
    /// can be undone. Markers move to stay with their frames; splits are remapped through the changes
    /// if they aren't supplied.
    /// </summary>
    private void Commit(string description, IEnumerable<Change> changes, List<int>? splitsAfter = null, IReadOnlyList<Edit>? edits = null,
        List<Marker>? markersAfter = null, string? details = null, List<HiddenAudio>? hiddenAfter = null, List<ClipFade>? fadesAfter = null)
    {
        var splitsBefore = _splits;
        var markersBefore = _markers;
        var hiddenBefore = _hidden;
        var fadesBefore = _fades;

        var splits = _splits;
        var markers = _markers;
        var hidden = _hidden;
        var fades = _fades;
        var applied = new List<Change>();

        foreach (var change in changes)
        {
            var moved = new Edit(change.Start, change.Length, change.Replacement.Frames);
            // Hidden audio and fades are shifted through each change in turn, since each change's
            // frames refer to the audio as the previous change left it. Records the change touches
            // are dropped, and so is anything remapped to -1.
            hidden = hidden.Where(h => !h.TouchedBy(change.Start, change.Length)).Select(h => h with { Frame = Remap(h.Frame, moved, false) }).Where(h => h.Frame >= 0).ToList();
            fades = fades.Where(f => !f.Overlaps(change.Start, change.Length)).Select(f => f with { Frame = Remap(f.Frame, moved, false) }).Where(f => f.Frame >= 0).ToList();

            // When explicit edits are given, splits and markers are left alone here and moved
            // through those edits afterwards instead. The changes may hold join blends wider than
            // the edit, and remapping through them would pull markers into the blend.
            if (edits is null)
            {
                var edit = new Edit(change.Start, change.Length, change.Replacement.Frames);
                splits = Remapped(splits, edit, keepInside: false);
                markers = [.. markers.Select(m => m with { Frame = Remap(m.Frame, edit, keepInside: true) })];
            }

            applied.Add(ApplyChange(change));
        }

        if (edits is not null)
        {
            foreach (var edit in edits)
            {
                markers = [.. markers.Select(m => m with { Frame = Remap(m.Frame, edit, keepInside: true) })];
            }
        }

        _splits = splitsAfter ?? Normalized(splits);
        _markers = markersAfter ?? markers;
        (_hidden, _fades) = OnClipEdges(hiddenAfter ?? hidden, fadesAfter ?? fades);

        // Applied changes are reversed so that replaying their inverses undoes the last change
        // first. Each inverse's frames are only valid against the audio as that later change left
        // it.
        applied.Reverse();

        // A step that changes only splits, markers, hidden audio or fades leaves the audio as it
        // was, so it takes the current id instead of a new one. Undoing or redoing it alone
        // therefore never changes IsModified.
        var stepId = applied.Count > 0 ? _nextStepId++ : CurrentStepId;
        _undo.Add(new HistoryStep(stepId, description, details, DateTime.Now, applied, splitsBefore, markersBefore, hiddenBefore, fadesBefore));
        _redo.Clear();

        TrimHistory();

        if (applied.Count > 0)
        {
            Peaks = PeakCache.Build(Audio);
        }
    }

    /// <summary>
    /// Where a position goes through an edit that starts at <paramref name="edit"/>.Start and
    /// removes <paramref name="edit"/>.Length frames, replacing them with <paramref name="edit"/>.NewLength.
    /// Positions inside a range replaced by something are scaled into the replacement; inside a range
    /// removed outright they move to its start when <paramref name="keepInside"/> is true, and are
    /// dropped (-1) otherwise.
    /// </summary>
    private static int Remap(int frame, Edit edit, bool keepInside)
    {
        var end = edit.Start + edit.Length;

        // A position exactly at the edit's start stays where it is. A split at the start of a
        // deleted range therefore survives as the join.
        if (frame <= edit.Start)
        {
            return frame;
        }

        if (frame >= end)
        {
            return frame + edit.NewLength - edit.Length;
        }

        // An edit of the same length is an overwrite, which includes effects that keep the length.
        // Everything under it stays at its own frame.
        if (edit.NewLength == edit.Length)
        {
            return frame; // overwriting in place keeps everything under it
        }

        if (edit.NewLength > 0)
        {
            // Positions are scaled in long arithmetic so frame offsets times lengths can't
            // overflow int. For example, frame 150 in a 100-frame edit at 100 replaced by 50
            // frames maps to 100 + 50·50/100 = 125.
            return edit.Start + (int)((long)(frame - edit.Start) * edit.NewLength / edit.Length);
        }

        return keepInside ? edit.Start : -1;
    }

    private List<int> Remapped(List<int> splits, Edit edit, bool keepInside) =>
        Normalized(splits.Select(s => Remap(s, edit, keepInside)).Where(s => s >= 0), Audio.Frames + edit.NewLength - edit.Length);

    private List<int> Normalized(IEnumerable<int> splits, int? frames = null)
    {
        var length = frames ?? Audio.Frames;
        // Splits at 0 or at the end of the file, and duplicates, are dropped. Clip zero always
        // starts at 0, and the end is Audio.Frames, so neither is stored. The frames argument lets
        // callers normalise against a length the audio will only have once the change is applied.
        return splits.Where(s => s > 0 && s < length).Distinct().Order().ToList();
    }

    /// <summary>Applies the most recent step of one stack and moves it to the other, holding what is needed to go back.</summary>
    private FrameRange? Swap(List<HistoryStep> from, List<HistoryStep> to)
    {
        if (from.Count == 0)
        {
            return null;
        }

        var step = from[^1];
        from.RemoveAt(from.Count - 1);

        var applied = new List<Change>();
        var touchedStart = int.MaxValue;
        var touchedEnd = 0;

        foreach (var change in step.Changes)
        {
            applied.Add(ApplyChange(change));
            touchedStart = Math.Min(touchedStart, change.Start);
            // The range reported back spans from the earliest change start to the latest end of
            // what was put in. For a trim undone, that covers both restored ends and everything
            // between them.
            touchedEnd = Math.Max(touchedEnd, change.Start + change.Replacement.Frames);
        }

        applied.Reverse();

        // The stacks are swapped by putting the current splits, markers, hidden audio and fades
        // into the step before restoring the ones it held. The same step can then be swapped back
        // the other way.
        to.Add(step with { Changes = applied, Splits = _splits, Markers = _markers, Hidden = _hidden, Fades = _fades });
        _splits = step.Splits;
        _markers = step.Markers;
        _hidden = step.Hidden;
        _fades = step.Fades;
        TrimHistory();

        if (step.Changes.Count > 0)
        {
            Peaks = PeakCache.Build(Audio);
        }

        // A step with no audio changes returns null, so JumpTo keeps whatever selection an earlier
        // step gave it.
        return touchedStart == int.MaxValue ? null : new FrameRange(touchedStart, Math.Max(0, touchedEnd - touchedStart));
    }

    /// <summary>Applies one change, returning its inverse. A change whose replacement has a different channel count replaces everything.</summary>
    private Change ApplyChange(Change change)
    {
        // A replacement with a different channel count, as from ConvertChannels, swaps the whole
        // buffer. Its inverse covers the full new length and puts the old buffer back whole.
        if (change.Replacement.ChannelCount != Audio.ChannelCount)
        {
            var replaced = Audio;
            Audio = change.Replacement;
            return new Change(0, change.Replacement.Frames, replaced);
        }

        var removed = Audio.Slice(change.Start, change.Length);
        Audio = Audio.Splice(change.Start, change.Length, change.Replacement);
        return new Change(change.Start, change.Replacement.Frames, removed);
    }

    /// <summary>
    /// Drops the oldest steps once the memory they hold gets past the budget — undo first, then redo.
    /// The state left at the bottom of the undo stack is labelled as the earlier steps that were let go.
    /// </summary>
    private void TrimHistory()
    {
        static long Size(IEnumerable<HistoryStep> steps) => steps.Sum(s => s.SizeInBytes);

        // At least one undo step always survives, so the step just made can be undone even when it
        // alone is over the budget. The base id moves to the dropped step's id so that IsModified
        // still compares against the revision the oldest kept state really is.
        while (_undo.Count > 1 && Size(_undo) + Size(_redo) > HistoryBudgetBytes)
        {
            _baseStepId = _undo[0].Id;
            _baseDescription = "Earlier steps (let go to save memory)";
            _baseTime = _undo[0].Time;
            _undo.RemoveAt(0);
        }

        // Redo is trimmed only once undo is down to one step, and one redo step is kept too. Both
        // stacks together can therefore still go over the budget by up to two steps.
        while (_redo.Count > 1 && Size(_undo) + Size(_redo) > HistoryBudgetBytes)
        {
            _redo.RemoveAt(0);
        }
    }

    private sealed record Change(int Start, int Length, AudioBuffer Replacement);
    private readonly record struct Edit(int Start, int Length, int NewLength);

    /// <param name="Id">The revision the file is at after this step, to tell whether it is saved.</param>
    private sealed record HistoryStep(long Id, string Description, string? Details, DateTime Time, IReadOnlyList<Change> Changes, List<int> Splits, List<Marker> Markers, List<HiddenAudio> Hidden, List<ClipFade> Fades)
    {
        /// <summary>The audio these changes put back, which is what an undo stack loses room to when it has to be trimmed.</summary>
        public long SizeInBytes => Changes.Sum(c => c.Replacement.SizeInBytes);
    }

    /// <summary>
    /// Audio beyond a clip's edge that is no longer heard — what a trim, a silence or a slide left out —
    /// kept so that dragging the edge back can reveal it. <c>Before</c> means it lies just before the
    /// edge at <c>Frame</c>; otherwise just after it.
    /// </summary>
    private sealed record HiddenAudio(int Frame, bool Before, AudioBuffer Audio)
    {
        public bool TouchedBy(int start, int length)
        {
            if (Before)
            {
                // Hidden audio before an edge is touched by a change starting at or before the
                // edge and reaching past it. An empty change counts as one frame, so an insertion
                // at the edge touches it.
                return start <= Frame && Frame < start + Math.Max(1, length);
            }

            return start < Frame && Frame <= start + length;
        }
    }

    /// <summary>
    /// A fade at a clip's edge: the audio it was laid over, so it can be redrawn or taken off, the curve
    /// it uses, and whether it is a crossfade into the next clip.
    /// </summary>
    private sealed record ClipFade(int Frame, bool In, AudioBuffer Original, FadeShape Shape = FadeShape.SCurve, bool Crossfade = false)
    {
        public int Length => Original.Frames;

        /// <summary>Whether a change of <paramref name="length"/> frames at <paramref name="start"/> reaches this fade, which hugs the edge from either side of it.</summary>
        public bool Overlaps(int start, int length)
        {
            var begin = In ? Frame : Frame - Length;
            var end = begin + Length;

            // A zero-length insertion reaches the fade only strictly inside it. An insertion at
            // the fade's edge leaves it alone.
            return length == 0 ? begin < start && start < end : start < end && begin < start + length;
        }
    }

    /// <summary>
    /// What a slide of one clip needs that doesn't move with it: the clip, its nearest loud neighbours,
    /// the crossfades at its edges, where it and the next clip are placed from, and the offsets it may
    /// take.
    /// </summary>
    private sealed record SlideSetup(FrameRange Clip, int? Previous, int? PreviousEnd, int? Next, ClipFade? CrossfadeIn, ClipFade? CrossfadeOut, int PlacedStart, int NextPlacedStart, int MinOffset, int MaxOffset);
}
