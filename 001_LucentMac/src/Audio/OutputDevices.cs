using Lucent.Mac.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using static Lucent.Mac.Interop.CoreAudio;

namespace Lucent.Mac.Audio;

/// <summary>
/// One sound output, as the menu shows it: what to call it and which id to keep.
/// </summary>
public sealed record OutputDevice(string Id, string Name)
{
    /// <summary>Core Audio's id for the device.</summary>
    internal uint ObjectId { get; init; }
}

/// <summary>
/// The machine's sound outputs, and the one the system is using right now.
/// </summary>
public static class OutputDevices
{
    /// <summary>
    /// kAudioObjectSystemObject: the Core Audio object that owns the device list and the default
    /// output.
    /// </summary>
    private const uint SystemObject = 1;

    // 'dev#'
    private const uint DevicesProperty = 0x64657623;

    // 'dOut'
    private const uint DefaultOutputProperty = 0x644F7574;

    // 'stm#'
    private const uint StreamsProperty = 0x73746D23;

    // 'uid '
    private const uint DeviceUidProperty = 0x75696420;

    // 'lnam'
    private const uint DeviceNameProperty = 0x6C6E616D;

    // 'glob'
    private const uint GlobalScope = 0x676C6F62;

    // 'outp'
    private const uint OutputScope = 0x6F757470;

    /// <summary>
    /// Every output, and never failing — a failure is logged and gives an empty list.
    /// </summary>
    public static IReadOnlyList<OutputDevice> List()
    {
        try
        {
            return Enumerate();
        }
        catch (Exception failure)
        {
            ErrorLog.Write("Audio outputs", failure);
            return [];
        }
    }

    /// <summary>
    /// Every device that can play, sorted by the name the Sound menu shows them by.
    /// </summary>
    public static unsafe IReadOnlyList<OutputDevice> Enumerate()
    {
        var devices = new AudioObjectPropertyAddress(
            DevicesProperty, GlobalScope);

        CoreAudio.Check(
            CoreAudio.AudioObjectGetPropertyDataSize(
                SystemObject, &devices, 0, null, out var size),
            "list the sound devices");

        // Size is in bytes, and each device id is a 4-byte uint.
        var found = new uint[size / sizeof(uint)];
        if (found.Length > 0)
        {
            fixed (uint* ids = found)
            {
                CoreAudio.Check(
                    CoreAudio.AudioObjectGetPropertyData(
                        SystemObject, &devices, 0, null, ref size, ids),
                    "list the sound devices");
            }
        }

        // The second call may report fewer bytes than the first, for example when a device is
        // unplugged in between; only that many ids are used.
        return found.Take((int)(size / sizeof(uint)))
            .Where(HasOutput)
            .Select(Describe)
            .OfType<OutputDevice>()
            .OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The device with this id — or, when it is not there, the system's default output.
    /// </summary>
    public static unsafe OutputDevice Open(string id)
    {
        // A saved id that is no longer present, such as an unplugged headset, falls back to the
        // default output.
        if (id is not null &&
            List().FirstOrDefault(device => device.Id == id) is { } device)
        {
            return device;
        }

        try
        {
            var address = new AudioObjectPropertyAddress(
                DefaultOutputProperty, GlobalScope);
            uint identifier = 0;
            var size = (uint)sizeof(uint);
            return CoreAudio.AudioObjectGetPropertyData(
                       SystemObject, &address, 0, null, ref size, &identifier) == 0
                   && identifier != 0
                ? Describe(identifier)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static unsafe bool HasOutput(uint device)
    {
        var address = new AudioObjectPropertyAddress(
            StreamsProperty, OutputScope);

        // A device with no output streams, such as a microphone, gets no entry.
        return CoreAudio.AudioObjectGetPropertyDataSize(
                   device, &address, 0, null, out var size) == 0 &&
            size > 0;
    }

    private static OutputDevice Describe(uint device)
    {
        var identifier = ReadText(device, DeviceUidProperty);
        // Devices without a UID are dropped: the UID is the id that gets saved, and the name may
        // not be unique.
        if (string.IsNullOrEmpty(identifier))
        {
            return null;
        }

        var named = ReadText(device, DeviceNameProperty);
        return new OutputDevice(
            identifier, named is { Length: > 0 } ? named : identifier)
        {
            ObjectId = device,
        };
    }

    private static unsafe string ReadText(uint device, uint property)
    {
        var address = new AudioObjectPropertyAddress(property, GlobalScope);
        nint text = 0;
        var size = (uint)sizeof(nint);
        var got = CoreAudio.AudioObjectGetPropertyData(
            device, &address, 0, null, ref size, &text);

        if (got != 0 || text == 0)
        {
            return null;
        }

        try
        {
            return CoreAudio.ReadString(text);
        }
        finally
        {
            // The UID and name come back as CFStrings the caller owns, so each is released after
            // copying.
            CoreAudio.CFRelease(text);
        }
    }
}
