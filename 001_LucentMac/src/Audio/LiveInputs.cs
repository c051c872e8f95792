using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Lucent.Mac.Interop;
using Lucent.Settings;
using static Lucent.Mac.Interop.CoreAudio;

namespace Lucent.Mac.Audio;

/// <summary>
/// Something that can record: its unique ID and the name to show for it.
/// </summary>
public sealed record RecordingInput(string Id, string Name)
{
    /// <summary>What CoreAudio calls the device.</summary>
    internal uint ObjectId { get; init; }
}

/// <summary>
/// The channels of a recording input, the rates it can be asked to run at and, when it offers
/// no choice, its own rate.
/// </summary>
public sealed record InputDetails(int Channels, IReadOnlyList<int> SampleRates, int? NativeRate);

/// <summary>
/// Lists the audio inputs that can record, finds the chosen one and says what it offers.
/// </summary>
public static class LiveInputs
{
    /// <summary>
    /// The recordable inputs: every device with input channels, by name.
    /// </summary>
    public static unsafe IReadOnlyList<RecordingInput> List()
    {
        try
        {
            AudioObjectPropertyAddress address = new(CoreAudio.DevicesProperty, CoreAudio.ScopeGlobal);
            CoreAudio.Check(CoreAudio.AudioObjectGetPropertyDataSize(CoreAudio.SystemObject, &address, 0, null, out uint bytes),
                "list the sound devices");
            // Device IDs are 4-byte values, so 40 bytes means 10 devices.
            uint[] devices = new uint[bytes / 4];
            if (devices.Length > 0)
            {
                fixed (uint* buffer = devices)
                {
                    CoreAudio.Check(CoreAudio.AudioObjectGetPropertyData(CoreAudio.SystemObject, &address, 0, null, ref bytes, buffer),
                        "list the sound devices");
                }
            }
            // The device list can shrink between the size query and the read, so only the count of
            // IDs actually written is taken.
            return devices.Take((int)(bytes / 4))
                .Where(device => InputChannels(device) > 0)
                .Select(Describe)
                .OfType<RecordingInput>()
                .OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception e)
        {
            // Any failure while listing gives an empty list rather than an exception.
            ErrorLog.Write("Audio inputs", e);
            return [];
        }
    }

    public static IReadOnlyList<RecordingInput> ListForVisuals() => List();

    /// <summary>
    /// The input named in settings when it's still there, else the default input, else the first.
    /// </summary>
    public static unsafe RecordingInput? Find(string? id, IReadOnlyList<RecordingInput> inputs)
    {
        if (id != null)
        {
            RecordingInput? wanted = inputs.FirstOrDefault(input => input.Id == id);
            if (wanted != null)
            {
                return wanted;
            }
        }
        // A saved ID that no longer matches falls through to the system default input.
        AudioObjectPropertyAddress address = new(CoreAudio.DefaultInputDeviceProperty, CoreAudio.ScopeGlobal);
        uint device = CoreAudio.UnknownObject;
        uint size = 4;
        if (CoreAudio.AudioObjectGetPropertyData(CoreAudio.SystemObject, &address, 0, null, ref size, &device) == CoreAudio.NoError
            && device != CoreAudio.UnknownObject)
        {
            uint found = device;
            // The default device can lack input channels or a UID and so be missing from the list;
            // the first input is then used instead.
            return inputs.FirstOrDefault(input => input.ObjectId == found) ?? inputs.FirstOrDefault();
        }
        return inputs.FirstOrDefault();
    }

    /// <summary>What to write beside the named input.</summary>
    public static InputDetails Describe(RecordingInput input)
    {
        IReadOnlyList<AudioValueRange> ranges = ExclusiveDevice.AvailableRates(input.ObjectId);
        // Only rates from RecordingSettings.SampleRates are offered, and only those within a range
        // of the device, with 1 Hz slack on each end.
        List<int> rates = [.. RecordingSettings.SampleRates.Where(rate =>
            ranges.Any(range => rate >= range.Minimum - 1 && rate <= range.Maximum + 1))];
        int native = (int)Math.Round(ExclusiveDevice.ReadRate(input.ObjectId));
        // When no listed rate fits but the device reports its own rate, that rate is the single
        // choice.
        if (rates.Count == 0 && native > 0)
        {
            rates.Add(native);
        }
        // Channels are at least 1 even when none could be read. NativeRate is set only when there
        // is at most one choice and a rate was read.
        return new InputDetails(Math.Max(1, InputChannels(input.ObjectId)), rates,
            rates.Count > 1 || native <= 0 ? null : native);
    }

    /// <summary>Whether macOS lets a recording begin; false only when access is restricted or denied.</summary>
    public static bool IsAllowed()
    {
        try
        {
            nint type = AVFoundation.Constant("AVMediaTypeAudio");
            long status = ObjC.Send(ObjC.Class("AVCaptureDevice"), "authorizationStatusForMediaType:", type);
            // AVAuthorizationStatus 1 is restricted and 2 is denied; not-determined and authorized
            // both let recording start.
            return status is not (1 or 2);                      // restricted / denied → no
        }
        catch (Exception)
        {
            // When the status can't be asked for, recording is allowed to start and fail later.
            return true;
        }
    }

    internal static unsafe int InputChannels(uint device)
    {
        AudioObjectPropertyAddress address = new(
            CoreAudio.StreamConfigurationProperty, CoreAudio.ScopeInput);
        if (CoreAudio.AudioObjectGetPropertyDataSize(device, &address, 0, null, out uint size) != CoreAudio.NoError
            || size < 8)
        {
            return 0;
        }
        IntPtr buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (CoreAudio.AudioObjectGetPropertyData(device, &address, 0, null, ref size, (void*)buffer) != CoreAudio.NoError)
            {
                return 0;
            }
            // The AudioBufferList header is a 4-byte buffer count padded to 8 bytes; each
            // AudioBuffer then starts with its channel count.
            uint buffers = (uint)Marshal.ReadInt32(buffer);
            int channels = 0;
            // The loop stops at the reported count or the bytes actually returned, whichever ends
            // first.
            for (int i = 0; i < buffers && 8 + (i + 1) * sizeof(AudioBuffer) <= size; i++)
            {
                channels += Marshal.ReadInt32(buffer, 8 + i * sizeof(AudioBuffer));
            }
            return channels;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static RecordingInput? Describe(uint device)
    {
        string? uid = ReadText(device, CoreAudio.DeviceUidProperty);
        if (string.IsNullOrEmpty(uid))
        {
            return null;
        }
        string? name = ReadText(device, CoreAudio.NameProperty);
        // An empty or unreadable name falls back to the UID, so every listed input shows some
        // text.
        return new RecordingInput(uid, name is { Length: > 0 } ? name : uid) { ObjectId = device };
    }

    private static unsafe string? ReadText(uint device, uint property)
    {
        AudioObjectPropertyAddress address = new(property, CoreAudio.ScopeGlobal);
        nint text = nint.Zero;
        uint size = (uint)sizeof(nint);
        if (CoreAudio.AudioObjectGetPropertyData(device, &address, 0, null, ref size, &text) != CoreAudio.NoError
            || text == nint.Zero)
        {
            return null;
        }
        try
        {
            return CoreAudio.ReadString(text);
        }
        finally
        {
            // The CFString comes back retained by the property getter, so it is released after
            // copying, even when ReadString throws.
            CoreAudio.CFRelease(text);
        }
    }
}
