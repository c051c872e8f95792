namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Rotoblitter. Resamples the previous frame with a spinning, zooming transform; it is what makes most
/// AVS presets appear to fly towards the viewer.
/// </summary>
[AvsEffect(9)]
public sealed class RotoBlitter(AvsShared shared) : AvsEffect(shared)
{
    private int _blend;
    private int _beatReverse;
    private int _beatReverseSpeed;
    private int _beatZoom;
    private int _zoomScale = 31;
    private int _rotateDirection = 31;
    /// <summary>
    /// Scale settings are centred on 31, which means no zoom; 62 doubles and 0 shrinks to nothing.
    /// </summary>
    private int _beatZoomScale = 31;
    private int _subpixel = 1;
    private int _scalePosition = 31;
    private int _rotateReverse = 1;
    private double _rotateReversePosition = 1.0;
    public override void Load(AvsConfigReader config)
    {
        _zoomScale = config.ReadInt(_zoomScale);
        _rotateDirection = config.ReadInt(_rotateDirection);
        _blend = config.ReadInt(_blend);
        _beatReverse = config.ReadInt(_beatReverse);
        _beatReverseSpeed = config.ReadInt(_beatReverseSpeed);
        _beatZoomScale = config.ReadInt(_beatZoomScale);
        _beatZoom = config.ReadInt(_beatZoom);

        // Older presets end at the beat-zoom flag; newer ones append a subpixel switch.
        _subpixel = config.ReadInt(0);
        _scalePosition = _zoomScale;
    }

    public override void Restart()
    {
        _scalePosition = _zoomScale;
        _rotateReverse = 1;
        _rotateReversePosition = 1.0;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        int width = context.Width;
        int height = context.Height;

        // Reverse eases towards +1 or -1 rather than jumping, so a beat-triggered flip of the spin
        // direction glides into the new rotation instead of snapping.
        if (context.IsBeat && _beatReverse != 0)
        {
            _rotateReverse = -_rotateReverse;
        }


        // With beat reversal off, the direction is forced back to forward so a leftover reversal
        // doesn't persist.
        if (_beatReverse == 0)
        {
            _rotateReverse = 1;
        }

        // Each frame closes 1/(1+4*speed) of the gap: speed 0 jumps at once, speed 1 closes a
        // fifth.
        _rotateReversePosition += (1.0 / (1 + (_beatReverseSpeed * 4))) * (_rotateReverse - _rotateReversePosition);
        if (_rotateReversePosition > _rotateReverse && _rotateReverse > 0)
        {
            _rotateReversePosition = _rotateReverse;
        }


        if (_rotateReversePosition < _rotateReverse && _rotateReverse < 0)
        {
            _rotateReversePosition = _rotateReverse;
        }


        if (context.IsBeat && _beatZoom != 0)
        {
            _scalePosition = _beatZoomScale;
        }

        // The zoom relaxes towards whichever scale the preset is settling on, so a beat flash decays back
        // out rather than remaining at the beat-zoom level for the rest of the preset.
        int newZoomScale;
        if (_zoomScale < _beatZoomScale)
        {
            newZoomScale = Math.Max(_scalePosition, _zoomScale);
            if (_scalePosition > _zoomScale)
            {
                _scalePosition -= 3;
            }
        }
        else
        {
            newZoomScale = Math.Min(_scalePosition, _zoomScale);
            if (_scalePosition < _zoomScale)
            {
                _scalePosition += 3;
            }
        }

        double scale = 1.0 + ((newZoomScale - 31) / 31.0);
        // Direction 32 means no spin; each step away turns one degree per frame.
        double rotation = (_rotateDirection - 32) * _rotateReversePosition;
        double cosine = Math.Cos(rotation * Math.PI / 180.0) * scale;
        double sine = Math.Sin(rotation * Math.PI / 180.0) * scale;

        // The steps are 16.16 fixed point. A step as wide as the frame itself can't be resampled, so the
        // frame is then passed through unchanged.
        int dsDx = (int)(cosine * 65536.0);
        int dtDy = (int)(cosine * 65536.0);
        int dsDy = (int)(-sine * 65536.0);
        int dtDx = (int)(sine * 65536.0);
        int s = (width - 1) << 16;
        int t = (height - 1) << 16;
        if (dsDx <= -s || dsDx >= s || dtDx <= -t || dtDx >= t)
        {
            Array.Copy(framebuffer, fbout, width * height);
            return 1;
        }

        // The source starts rotated about the centre of the frame.
        long sStart = -((long)((width - 1) / 2) * dsDx) - ((long)((height - 1) / 2) * dsDy) + ((width - 1) * 1081344L);
        long tStart = -((long)((width - 1) / 2) * dtDx) - ((long)((height - 1) / 2) * dtDy) + ((height - 1) * 1081344L);
        bool subpixel = _subpixel != 0;
        bool blend = _blend != 0;

        context.ForEachRow(row =>
        {
            // The starting coordinate is wrapped into the frame, so each row begins inside the
            // source.
            int sx = (int)((sStart + (row * (long)dsDy)) % (long)s);
            int sy = (int)((tStart + (row * (long)dtDy)) % (long)t);
            if (sx < 0)
            {
                sx += s;
            }

            if (sy < 0)
            {
                sy += t;
            }

            int destination = row * width;
            for (int end = destination + width; destination < end; destination++)
            {
                // The coordinates wrap around the frame, one span to either side.
                if (sy < 0)
                {
                    sy += t;
                }
                else if (sy >= t)
                {
                    sy -= t;
                }

                if (sx < 0)
                {
                    sx += s;
                }
                else if (sx >= s)
                {
                    sx -= s;
                }

                int index = (sx >> 16) + ((sy >> 16) * width);
                int pixel = subpixel ? AvsBlend.Bilinear16(framebuffer, index, width, sx, sy)
                    : framebuffer[index];
                fbout[destination] = blend ? AvsBlend.Average(framebuffer[destination], pixel) : pixel;
                sx += dsDx;
                // Moving along a row steps s by the cosine and t by the sine, turning the sampling
                // grid.
                sy += dtDx;
            }
        });
        return 1;
    }
}
