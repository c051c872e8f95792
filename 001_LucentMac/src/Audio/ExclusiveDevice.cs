/*
 * Claims an output device for this process through CoreAudio's hog-mode property and lets the
 * caller change its nominal sample rate while it is held. Take records the rate it found, and
 * Dispose writes that rate back and gives up ownership. The static helpers are also used on the
 * input side; on a CoreAudio error they return -1, 0, an empty list or false rather than throwing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lucent.Mac.Interop;
using static Lucent.Mac.Interop.CoreAudio;

namespace Lucent.Mac.Audio;

/// <summary>
/// One output device and the right over its sample rate, taken hard for the length of a visualiser.
/// Disposing hands back the rate it was found at and releases the device.
/// </summary>
public sealed class ExclusiveDevice : System.IDisposable
{
    /// <summary>
    /// Rate read at Take, or 0 when it couldn't be read, in which case Dispose writes no rate back.
    /// </summary>
    private readonly double _previousRate;
    private bool _released;

    private ExclusiveDevice(OutputDevice device, double previousRate)
    {
        Device = device;
        _previousRate = previousRate;
    }

    public OutputDevice Device { get; }
    public double SampleRate => ReadRate(Device.ObjectId);

    /// <summary>Takes the device for this process and records where it stood.</summary>
    public static unsafe ExclusiveDevice Take(OutputDevice device)
    {
        int owner = ReadOwner(device.ObjectId);
        // ReadOwner gives -1 both for a free device and for a failed read, so only another
        // process's ID stops the take; an owner equal to this process is accepted as it is.
        if (owner != -1 && owner != System.Environment.ProcessId)
        {
            throw new IOException($"Another app (process {owner}) has {device.Name} to itself.");
        }
        if (owner == -1)
        {
            AudioObjectPropertyAddress address = new(CoreAudio.HogModeProperty, CoreAudio.ScopeGlobal);
            int pid = System.Environment.ProcessId;
            CoreAudio.Check(CoreAudio.AudioObjectSetPropertyData(device.ObjectId, &address, 0, null, 4, &pid),
                "take " + device.Name + " for Lucent alone");
            // Re-reading the owner confirms the claim: if the device names any other owner
            // afterwards, the take fails even though the set call returned no error.
            if (ReadOwner(device.ObjectId) != System.Environment.ProcessId)
            {
                throw new IOException(device.Name + " wouldn't let Lucent have it to itself.");
            }
        }
        return new ExclusiveDevice(device, ReadRate(device.ObjectId));
    }

    /// <summary>
    /// The rate the visualiser asks for, when the device offers it. False when no range of the
    /// device holds it, or when the device hasn't settled on it within a second.
    /// </summary>
    public bool TrySetSampleRate(int sampleRate)
    {
        // Rates compare within half a hertz, so a reported 47999.7 counts as 48000 and nothing is
        // written.
        if (System.Math.Abs(SampleRate - sampleRate) < 0.5)
        {
            return true;
        }
        IReadOnlyList<AudioValueRange> ranges = AvailableRates(Device.ObjectId);
        // The ends of each range get the same half-hertz slack: 48000 passes a range of 44100 to
        // 96000, and also a fixed range of 48000 to 48000.
        if (!ranges.Any(range => sampleRate >= range.Minimum - 0.5 && sampleRate <= range.Maximum + 0.5))
        {
            return false;
        }
        if (!WriteRate(Device.ObjectId, sampleRate))
        {
            return false;
        }
        // A successful write is not taken as applied: the reported rate is polled every 20 ms
        // until it matches or RateChangeWait, one second, runs out.
        Stopwatch wait = Stopwatch.StartNew();
        while (wait.Elapsed < RateChangeWait)
        {
            if (System.Math.Abs(SampleRate - sampleRate) < 0.5)
            {
                return true;
            }
            System.Threading.Thread.Sleep(20);
        }
        return false;
    }

    /// <summary>
    /// Hands the rate straight back and releases the device. Safe to call more than once.
    /// </summary>
    public unsafe void Dispose()
    {
        if (_released)
        {
            return;
        }
        // Set before any work, so a throw below can't lead to a second attempt; errors are logged,
        // not thrown.
        _released = true;
        try
        {
            if (_previousRate > 0 && System.Math.Abs(SampleRate - _previousRate) >= 0.5)
            {
                WriteRate(Device.ObjectId, _previousRate);
            }
            // Ownership is cleared only while the device still names this process; writing -1
            // marks it free.
            if (ReadOwner(Device.ObjectId) == System.Environment.ProcessId)
            {
                AudioObjectPropertyAddress address = new(CoreAudio.HogModeProperty, CoreAudio.ScopeGlobal);
                int released = -1;
                CoreAudio.AudioObjectSetPropertyData(Device.ObjectId, &address, 0, null, 4, &released);
            }
        }
        catch (System.Exception e)
        {
            ErrorLog.Write("Exclusive output", e);
        }
    }

    internal static unsafe int ReadOwner(uint device)
    {
        AudioObjectPropertyAddress address = new(CoreAudio.HogModeProperty, CoreAudio.ScopeGlobal);
        int owner = -1;
        uint size = 4;
        return CoreAudio.AudioObjectGetPropertyData(device, &address, 0, null, ref size, &owner) == CoreAudio.NoError
            ? owner : -1;
    }

    internal static unsafe double ReadRate(uint device)
    {
        AudioObjectPropertyAddress address = new(CoreAudio.NominalSampleRateProperty, CoreAudio.ScopeGlobal);
        double rate = 0;
        uint size = 8;
        return CoreAudio.AudioObjectGetPropertyData(device, &address, 0, null, ref size, &rate) == CoreAudio.NoError
            ? rate : 0;
    }

    internal static unsafe IReadOnlyList<AudioValueRange> AvailableRates(uint device)
    {
        AudioObjectPropertyAddress address = new(CoreAudio.AvailableSampleRatesProperty, CoreAudio.ScopeGlobal);
        if (CoreAudio.AudioObjectGetPropertyDataSize(device, &address, 0, null, out uint size) != CoreAudio.NoError
            || size < (uint)sizeof(AudioValueRange))
        {
            return [];
        }
        AudioValueRange[] ranges = new AudioValueRange[size / (uint)sizeof(AudioValueRange)];
        fixed (AudioValueRange* buffer = ranges)
        {
            if (CoreAudio.AudioObjectGetPropertyData(device, &address, 0, null, ref size, buffer) != CoreAudio.NoError)
            {
                return [];
            }
        }
        // The data call can report fewer bytes than the size query did, so the list is cut to what
        // it returned; 48 bytes of two-double ranges gives three entries.
        return new List<AudioValueRange>(ranges[..(int)(size / sizeof(AudioValueRange))]);
    }

    internal static unsafe bool WriteRate(uint device, double rate)
    {
        AudioObjectPropertyAddress address = new(CoreAudio.NominalSampleRateProperty, CoreAudio.ScopeGlobal);
        return CoreAudio.AudioObjectSetPropertyData(device, &address, 0, null, 8, &rate) == CoreAudio.NoError;
    }

    private static readonly System.TimeSpan RateChangeWait = System.TimeSpan.FromSeconds(1);
}
