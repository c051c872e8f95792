/*
 * Keeps a ring of past frames; each render writes the frame stored a delay ago into fbout, then
 * stores the current frame in its slot. The delay is either a fixed frame count or, in beat mode,
 * the frames between the last two beats times a multiplier, capped so the ring stays within a
 * memory budget. When the delay changes, the ring is regrown or its frames shifted to keep
 * existing history where possible, and a change of frame size starts the ring again.
 */
using System;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Video Delay (<c>r_delay</c>) — shows a frame from a fixed (or beat-tempoed)
/// number of frames ago.
/// </summary>
[AvsEffect("Plugin04: Video Delay")]
public sealed class VideoDelay : AvsEffect
{
    // 1 GiB: the most memory the delayed frames may use.
    private const long BudgetBytes = 1L << 30;

    private bool _enabled = true;
    private bool _useBeats;
    private int _delay = 10;
    private readonly MiscDelayFrames _frames = new();

    private int _frameDelay = 10;
    private int _framesSinceBeat;
    private int _virtualSize;
    private int _oldVirtualSize;
    private int _oldFrameSize;
    private int _position;

    public VideoDelay(AvsShared shared) : base(shared) { }

    public override void Load(AvsConfigReader config)
    {
        if (config.HasInt) _enabled = config.ReadInt(0) == 1;
        if (config.HasInt) _useBeats = config.ReadInt(0) == 1;
        // _useBeats is read first because it sets the cap: 16 beats or 200 frames.
        if (config.HasInt) _delay = Math.Min(config.ReadInt(0), _useBeats ? 16 : 200);
    }

    public override void Restart()
    {
        _frames.Reset(0);
        _frameDelay = 10;
        _framesSinceBeat = 0;
        _virtualSize = 0;
        _oldVirtualSize = 0;
        _oldFrameSize = 0;
        _position = 0;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        int frameSize = context.Width * context.Height;

        if (_useBeats)
        {
            if (context.IsBeat)
            {
                // Frames since the previous beat times the multiplier, capped at 400, e.g. 20
                // frames and a delay of 2 give 40; the counter restarts at 1 on the beat frame
                // itself.
                _frameDelay = Math.Min(_framesSinceBeat * _delay, 400);
                _framesSinceBeat = 0;
            }
            _framesSinceBeat++;
        }
        else
        {
            _frameDelay = _delay;
        }

        // Disabled or a zero delay returns 0 without writing fbout.
        if (!_enabled || _frameDelay <= 0) return 0;

        int maxFrames = MiscDelayFrames.MaxFrames(frameSize, BudgetBytes);
        // The warning is issued on every render whose delay exceeds the budget.
        if (_frameDelay > maxFrames) Warn($"Video Delay's delay was shortened to {maxFrames} frames to keep the memory it uses reasonable.");
        _virtualSize = Math.Min(_frameDelay, maxFrames);

        if (frameSize == _oldFrameSize)
        {
            if (_virtualSize != _oldVirtualSize)
            {
                if (_virtualSize > _oldVirtualSize)
                {
                    if (_virtualSize > _frames.Count)
                    {
                        // In beat mode the ring gets up to twice the needed slots, capped at 400,
                        // so later growth can take the branch below instead.
                        _frames.Reset((_useBeats ? Math.Min(2 * _virtualSize, 400) : _virtualSize));
                        _position = 0;
                    }
                    else
                    {
                        // Slide the existing frames back and clear the gap the new
                        // frames go into.
                        int moved = _oldVirtualSize - _position;
                        // moved counts slots from _position to the old end, and gap + moved equals
                        // the new size, e.g. old size 10, position 4 and new size 15 give moved 6
                        // and gap 9.
                        int gap = _virtualSize - moved;
                        _frames.Move(_position, gap, moved);
                        _frames.Fill(_position, gap, gap);
                    }
                }
                else
                {
                    // When shrinking past the slot after _position, the position ends on the new
                    // last slot, e.g. old 10, position 7, new 5 moves 5 frames from slot 3 and
                    // sets position 4; if next equals the new size nothing moves.
                    int next = _position + 1;
                    if (next > _virtualSize)
                    {
                        _frames.Move(next - _virtualSize, 0, _virtualSize);
                        _position = _virtualSize - 1;
                    }
                    else if (next < _virtualSize)
                    {
                        _frames.Move(_oldVirtualSize + next - _virtualSize, _position + 1, _virtualSize - next);
                    }
                }

                _oldVirtualSize = _virtualSize;
            }
        }
        else
        {
            _frames.Reset(_useBeats ? 2 * _virtualSize : _virtualSize);
            _position = 0;
            _oldVirtualSize = _virtualSize;
        }

        _oldFrameSize = frameSize;

        // The slot at _position holds the oldest frame, written _virtualSize renders ago; it is
        // read out before the current frame overwrites it.
        _frames.CopyOut(_position, fbout, frameSize);
        _frames.CopyIn(_position, framebuffer, frameSize);

        _position++;
        if (_position >= _virtualSize) _position = 0;
        return 1;
    }
}
