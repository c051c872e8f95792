/*
 * Keeps six ring buffers of frames for each AvsShared, shared by every MultiDelay built with it.
 * Each instance either records the frame into its chosen buffer or replaces the picture with that
 * buffer's delayed frame. Instances count themselves at construction. On each frame, the first
 * instance to render runs SharedState.Update, which tracks beat spacing, sizes each buffer to its
 * delay within a memory cap and keeps stored frames across resizes; the last instance to render
 * advances every buffer's read and write positions. This relies on every instance rendering once
 * per frame.
 */
using System.Runtime.CompilerServices;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Multi Delay: six delay buffers that either store the video frame (mode 1) or
/// replace the picture with a frame stored seconds or beats earlier (mode 2). The
/// buffers are shared by all instances with the same shared state.
/// </summary>
[AvsEffect("Vireo05: Multi Delay")]
public sealed class MultiDelay : AvsEffect
{
    /// <summary>
    /// Keyed weakly on AvsShared, so a state lasts as long as its AvsShared is reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<AvsShared, SharedState> States = new();

    private readonly SharedState _state;
    /// <summary>
    /// 1 records into the active buffer, 2 plays it back, and 0 does neither.
    /// </summary>
    private int _mode;
    private int _activeBuffer;

    public MultiDelay(AvsShared shared)
        : base(shared)
    {
        _state = States.GetValue(shared, _ => new SharedState());
        _state.Instances++;
    }

    public override void Load(AvsConfigReader config)
    {
        SharedState state = _state;

        _mode = config.ReadInt(_mode);
        _activeBuffer = config.ReadInt(_activeBuffer);

        // Configs that stop after the first two values leave the shared delays as they are.
        if (!config.HasInt)
        {
            return;
        }

        for (int i = 0; i < SharedState.BufferCount; i++)
        {
            if (config.HasInt)
            {
                state.UseBeats[i] = config.ReadInt(0) == 1;
            }

            if (config.HasInt)
            {
                // Negative delays count as 0. FrameDelay adds one, so a delay of 0 gives 1, which
                // Render and Update treat as off.
                state.Delay[i] = Math.Max(0, config.ReadInt(0));
                state.FrameDelay[i] = (state.UseBeats[i] ? state.FramesPerBeat : state.Delay[i]) + 1;
            }
        }
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        SharedState state = _state;
        int frameSize = context.Width * context.Height;

        // RenderId runs from 1 to Instances within a frame and wraps at the start of the next
        // frame.
        if (state.RenderId >= state.Instances)
        {
            state.RenderId = 0;
        }

        state.RenderId++;

        if (state.RenderId == 1)
        {
            state.Update(this, context.IsBeat, frameSize);
        }

        int active = Math.Clamp(_activeBuffer, 0, SharedState.BufferCount - 1);

        if (_mode != 0 && state.FrameDelay[active] > 1)
        {
            if (_mode == 2)
            {
                // The read position lags the write position by FrameDelay-1 slots. FrameDelay 11
                // starts with InPosition 10 and OutPosition 0, so a frame written at slot 10 is
                // read ten frames later.
                state.Frames[active].CopyOut(state.OutPosition[active], framebuffer, frameSize);
            }
            else
            {
                state.Frames[active].CopyIn(state.InPosition[active], framebuffer, frameSize);
            }
        }

        // Only the last instance advances the positions, so every instance in a frame sees the
        // same slots.
        if (state.RenderId == state.Instances)
        {
            for (int i = 0; i < SharedState.BufferCount; i++)
            {
                if (++state.InPosition[i] >= state.VirtualSize[i])
                {
                    state.InPosition[i] = 0;
                }

                if (++state.OutPosition[i] >= state.VirtualSize[i])
                {
                    state.OutPosition[i] = 0;
                }
            }
        }

        return 0;
    }

    private sealed class SharedState
    {
        public const int BufferCount = 6;

        // The delays are measured in frames of the rendered size, which makes
        // enormous buffers at large sizes, so the memory they use is capped.
        private const long BudgetBytes = 512L * 1024 * 1024;

        /// <summary>
        /// Count of instances sharing this state, and which of them is rendering now.
        /// </summary>
        public int Instances;
        public int RenderId;

        public readonly bool[] UseBeats = new bool[BufferCount];
        public readonly int[] Delay = new int[BufferCount];
        /// <summary>
        /// Delay plus one, in frames; beat-timed buffers take frames per beat plus one instead.
        /// </summary>
        public readonly int[] FrameDelay = new int[BufferCount];
        /// <summary>
        /// Ring length in use, at most the memory cap; OldVirtualSize holds the length before this
        /// frame's update.
        /// </summary>
        public readonly int[] VirtualSize = new int[BufferCount];
        public readonly int[] OldVirtualSize = new int[BufferCount];

        public readonly MiscDelayFrames[] Frames = Enumerable.Range(0, BufferCount).Select(_ => new MiscDelayFrames()).ToArray();
        public readonly int[] InPosition = new int[BufferCount];
        public readonly int[] OutPosition = new int[BufferCount];

        /// <summary>
        /// Counted by Update and reset on beats; FramesPerBeat keeps the last complete count.
        /// </summary>
        public int FramesSinceBeat;
        public int FramesPerBeat;
        public int OldFrameSize;

        public void Update(MultiDelay effect, bool isBeat, int frameSize)
        {
            if (isBeat)
            {
                FramesPerBeat = FramesSinceBeat;

                for (int i = 0; i < BufferCount; i++)
                {
                    if (UseBeats[i])
                    {
                        FrameDelay[i] = FramesPerBeat + 1;
                    }
                }

                FramesSinceBeat = 0;
            }

            FramesSinceBeat++;

            // cap is the largest number of frames of this size that fit in BudgetBytes.
            int cap = MiscDelayFrames.MaxFrames(frameSize, BudgetBytes);
            bool frameSizeChanged = frameSize != OldFrameSize;

            for (int i = 0; i < BufferCount; i++)
            {
                if (FrameDelay[i] <= 1)
                {
                    continue;
                }

                if (FrameDelay[i] > cap)
                {
                    effect.Warn($"Multi Delay's delays were shortened to {cap} frames to keep the memory they use reasonable.");
                }

                int size = Math.Min(FrameDelay[i], cap);
                VirtualSize[i] = size;

                MiscDelayFrames frames = Frames[i];

                if (frameSizeChanged)
                {
                    // A new frame size: everything starts again.
                    frames.Reset(UseBeats[i] ? 2 * size : size);
                    // Beat-timed buffers get twice the capacity, so a longer beat can grow them
                    // without a reset.
                    OutPosition[i] = 0;
                    InPosition[i] = size - 1;
                    OldVirtualSize[i] = size;
                    OldFrameSize = frameSize;
                    continue;
                }

                int oldSize = OldVirtualSize[i];

                if (size != oldSize)
                {
                    // The same frames at the new capacity, moved wholesale.
                    if (size > oldSize)
                    {
                        // Growing past the allocated capacity starts the buffer afresh.
                        if (size > frames.Count)
                        {
                            frames.Reset(UseBeats[i] ? 2 * size : size);
                            OutPosition[i] = 0;
                            InPosition[i] = size - 1;
                        }
                        else
                        {
                            // Keep the frame being displayed now at the front, and
                            // start new frames where that one was.
                            int displayed = oldSize - OutPosition[i];
                            // For example, oldSize 10, size 14 and OutPosition 3 give displayed 7
                            // and move 7.
                            int move = size - displayed;
                            frames.Move(OutPosition[i], move, displayed);
                            frames.Fill(OutPosition[i], move, move);
                        }
                    }
                    else
                    {
                        // When shrinking, an OutPosition equal to size moves nothing. For example,
                        // oldSize 20, size 8 and OutPosition 3 call Move(15, 3, 5).
                        int displayed = OutPosition[i];

                        if (displayed > size)
                        {
                            // The displayed frame falls within the cut part.
                            frames.Move(displayed - size, 0, size);
                            // For example, oldSize 20, size 8 and OutPosition 12 call Move(4, 0,
                            // 8); the ring then restarts with reading at slot 0.
                            InPosition[i] = size - 1;
                            OutPosition[i] = 0;
                        }
                        else if (displayed < size)
                        {
                            // The part being cut off sits between the two positions.
                            frames.Move(oldSize + displayed - size, displayed, size - displayed);
                        }
                    }

                    OldVirtualSize[i] = size;
                }

                OldFrameSize = frameSize;
            }
        }
    }
}
