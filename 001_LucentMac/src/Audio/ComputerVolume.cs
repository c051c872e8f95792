/*
 * Reads, sets and lowers the level of the system's default output device through Core Audio object
 * properties, keeping no state between calls. Each public method first resolves the device with
 * DefaultOutput, then works through Get and Put, which turn any nonzero Core Audio status into
 * null or false. Level reads and writes try the virtual main volume, then the scalar on element 0,
 * then the per-channel scalars on elements 1 and 2. Every public method catches exceptions and
 * falls back to null, no change or false, so callers never see an error.
 */
using Lucent.Mac.Interop;

namespace Lucent.Mac.Audio;

// The default output device's own level and mute, through Core Audio's
// property API.
internal static class ComputerVolume
{
    const uint VirtualMainVolumeProperty = 1986885219; // 'vmvc'
    const uint VolumeScalarProperty = 1987013741;      // 'volm'
    const uint MuteProperty = 1836414053;              // 'mute'
    const uint DecibelsProperty = 1986880610;          // 'vddb'
    const uint DecibelRangeProperty = 1986290211;      // 'vdbr'
    const uint DefaultOutputDeviceProperty = 1682929012; // 'dOut'
    const uint OutputScope = 1869968496;               // 'outp'
    const uint GlobalScope = 1735159650;               // 'glob'

    // The present level and its mute state, or null when the output has no
    // driveable level.
    public static unsafe (double Level, bool Muted)? Read()
    {
        try
        {
            // DefaultOutput gives null when the query fails; folding that to 0 lets one check
            // cover both a failed query and a zero device id.
            uint device = DefaultOutput() ?? 0;
            if (device is 0) return null;
            float? level = Get(device, VirtualMainVolumeProperty, 0)
                ?? Get(device, VolumeScalarProperty, 0);
            // Per-channel fallback: left 0.4 and right 0.7 read as 0.7, and a left with no right
            // reads as left alone. If left fails, right is never tried and the method returns
            // null.
            if (level is null)
            {
                // Per-channel levels read as the louder channel.
                if (Get(device, VolumeScalarProperty, 1) is { } left)
                    level = Get(device, VolumeScalarProperty, 2) is { } right
                        ? Math.Max(left, right) : left;
            }
            if (level is null) return null;
            var mute = new CoreAudio.AudioObjectPropertyAddress(MuteProperty,
                OutputScope);
            uint muted = 0, size = sizeof(uint);
            // A failed mute read counts as unmuted rather than failing the whole read.
            bool isMuted = CoreAudio.AudioObjectGetPropertyData(device, &mute, 0, null,
                ref size, &muted) == 0 && muted != 0;
            // The reported level is clamped to 0..1 before widening to double.
            return ((double)Math.Clamp(level.Value, 0f, 1f), isMuted);
        }
        catch (Exception) { return null; }
    }

    public static unsafe void Set(double level)
    {
        try
        {
            uint device = DefaultOutput() ?? 0;
            if (device is 0) return;
            // Out-of-range input is clamped, so 1.5 writes 1 and -0.2 writes 0.
            float value = (float)Math.Clamp(level, 0, 1);
            // Virtual main volume where the device has one, then the main scalar,
            // else both channels.
            if (!Put(device, VirtualMainVolumeProperty, 0, value) &&
                !Put(device, VolumeScalarProperty, 0, value))
            {
                // Per-channel write results are ignored, so a device that takes neither still
                // returns without complaint.
                Put(device, VolumeScalarProperty, 1, value);
                Put(device, VolumeScalarProperty, 2, value);
            }
            // Choosing a level is choosing to sound.
            if (value > 0)
            {
                var mute = new CoreAudio.AudioObjectPropertyAddress(MuteProperty,
                    OutputScope);
                // Writing 0 to the mute property clears mute; at level 0 the mute state is left as
                // it was.
                uint unmuted = 0;
                CoreAudio.AudioObjectSetPropertyData(device, &mute, 0, null, sizeof(uint),
                    &unmuted);
            }
        }
        catch (Exception) { }
    }

    // Lowers the output by the given decibels, within the device's range; true
    // when any channel took the change.
    public static unsafe bool TurnDown(double decibels)
    {
        try
        {
            uint device = DefaultOutput() ?? 0;
            if (device is 0) return false;
            bool taken = false;
            // A readable decibel level on element 0 means one control for the whole output;
            // otherwise channels 1 and 2 are lowered separately.
            foreach (uint element in Get(device, DecibelsProperty, 0) is not null
                ? new uint[] { 0 } : new uint[] { 1, 2 })
            {
                if (Get(device, DecibelsProperty, element) is not { } level) continue;
                // For a level of -10 dB and decibels of 6 this gives -16; with a range of -64..0
                // that stands, while a channel at -60 would give -66 and be clamped to -64.
                double wanted = level - decibels;
                var range = new CoreAudio.AudioObjectPropertyAddress(DecibelRangeProperty,
                    OutputScope) { Element = element };
                CoreAudio.AudioValueRange limits = default;
                uint size = (uint)sizeof(CoreAudio.AudioValueRange);
                // If the range can't be read, the unclamped value is written as is.
                if (CoreAudio.AudioObjectGetPropertyData(device, &range, 0, null, ref size,
                        &limits) == 0)
                    wanted = Math.Clamp(wanted, limits.Minimum, limits.Maximum);
                // One accepted element is enough for the method to return true.
                taken |= Put(device, DecibelsProperty, element, (float)wanted);
            }
            return taken;
        }
        catch (Exception) { return false; }
    }

    static unsafe uint? DefaultOutput()
    {
        var address = new CoreAudio.AudioObjectPropertyAddress(
            DefaultOutputDeviceProperty, GlobalScope);
        uint device = 0, size = sizeof(uint);
        return CoreAudio.AudioObjectGetPropertyData(CoreAudio.SystemObject, &address, 0, null, ref size, &device)
               == 0 && device != 0 ? device : null;
    }

    static unsafe float? Get(uint device, uint selector, uint element)
    {
        var address = new CoreAudio.AudioObjectPropertyAddress(selector,
            OutputScope) { Element = element };
        float value = 0;
        uint size = sizeof(float);
        return CoreAudio.AudioObjectGetPropertyData(device, &address, 0, null, ref size,
            &value) == 0 ? value : null;
    }

    static unsafe bool Put(uint device, uint selector, uint element, float value)
    {
        var address = new CoreAudio.AudioObjectPropertyAddress(selector,
            OutputScope) { Element = element };
        return CoreAudio.AudioObjectSetPropertyData(device, &address, 0, null,
            sizeof(float), &value) == 0;
    }
}
