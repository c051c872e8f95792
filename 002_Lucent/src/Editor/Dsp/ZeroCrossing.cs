/*
 * Snaps an edit frame to a nearby zero of the channel sum, searching within ±10 ms. A sign change
 * closest to the requested frame is preferred; if none exists, the frame with the smallest
 * absolute sum nearest the request is used.
 */
namespace Lucent.Editor.Dsp;

/// <summary>
/// Adjusts offline edit boundaries to the local zero line of the mixed signal.
/// </summary>
public static class ZeroCrossing
{
    public const double SearchSeconds = 0.01;

    public static int Nearest(AudioBuffer audio, int frame)
    {
        // Frames at or outside the ends, or buffers under two frames, are clamped and returned
        // without searching.
        if (frame <= 0 || frame >= audio.Frames || audio.Frames < 2)
            return Math.Clamp(frame, 0, audio.Frames);

        // At 48 kHz the search radius is 480 frames each way.
        int radius = Math.Max(1, (int)(SearchSeconds * audio.SampleRate));
        // Starting at 1 or later makes the read of start − 1 valid.
        int start = Math.Max(1, frame - radius);
        int end = Math.Min(audio.Frames - 1, frame + radius);
        int bestCrossing = -1, bestDistance = int.MaxValue;
        int bestZero = frame;
        double bestMagnitude = double.MaxValue;
        double previous = Sum(audio, start - 1);

        for (int f = start; f <= end; f++)
        {
            double value = Sum(audio, f);
            double magnitude = Math.Abs(value);
            if (magnitude < bestMagnitude || (magnitude == bestMagnitude && Math.Abs(f - frame) < Math.Abs(bestZero - frame)))
            {
                bestZero = f;
                bestMagnitude = magnitude;
            }

            // Touching zero counts as a crossing, so each frame in a run of zeros qualifies.
            if ((previous <= 0 && value >= 0) || (previous >= 0 && value <= 0))
            {
                // Picks whichever side of the crossing is nearer zero.
                int candidate = Math.Abs(previous) < magnitude ? f - 1 : f;
                int distance = Math.Abs(candidate - frame);
                // The strict comparison keeps the earlier candidate when two are equally distant.
                if (distance < bestDistance)
                {
                    bestCrossing = candidate;
                    bestDistance = distance;
                }
            }

            previous = value;
        }

        return bestCrossing < 0 ? bestZero : bestCrossing;
    }

    private static double Sum(AudioBuffer audio, int frame)
    {
        double sum = 0;
        foreach (float[] channel in audio.Channels)
            sum += channel[frame];
        return sum;
    }
}
