using System.Runtime.InteropServices;
using System.Text;

namespace Lucent.Mac.Interop;

/// <summary>
/// The slice of Core Audio that playback and output devices need, bound
/// directly. Apple ships the framework with every supported release, which
/// makes it the one Mac API there is no version of that is missing.
/// </summary>
internal static partial class CoreAudio
{
    private const string AudioToolbox = "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";
    private const string CoreAudioFramework = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// Field order and widths follow Core Audio's native stream description, which is passed by
    /// pointer, so fields must not be reordered or retyped.
    /// </summary>
    public struct AudioStreamBasicDescription
    {
        public double SampleRate;
        public uint FormatId;
        public uint FormatFlags;
        public uint BytesPerPacket;
        public uint FramesPerPacket;
        public uint BytesPerFrame;
        public uint ChannelsPerFrame;
        public uint BitsPerChannel;
        public uint Reserved;

        /// <summary>
        /// Native-endian 32-bit floats, the layout the playback path decodes
        /// into. Four bytes per sample and one packet per frame throughout.
        /// </summary>
        public static AudioStreamBasicDescription Float(double sampleRate, int channels) =>
            new()
            {
                SampleRate = sampleRate,
                FormatId = LinearPcm,
                FormatFlags = FloatPackedFlags,
                BytesPerPacket = 4u * (uint)channels,
                FramesPerPacket = 1u,
                BytesPerFrame = 4u * (uint)channels,
                ChannelsPerFrame = (uint)channels,
                BitsPerChannel = 32,
            };
    }
    /// <summary>
    /// Four-character codes are packed big-endian into a uint: the first character is the most
    /// significant byte.
    /// </summary>
    public const uint LinearPcm = 1819304813; // 'lpcm'
    /// <summary>
    /// Bit 0 marks float samples and bit 3 marks packed samples; the Float layout sets exactly
    /// these two.
    /// </summary>
    public const uint FloatPackedFlags = 1u << 0 | 1u << 3;

    public const uint FileDataFormatProperty = 1717988724; // 'ffmt'
    public const uint ClientDataFormatProperty = 1667657076; // 'cfmt'
    public const uint FileLengthFramesProperty = 593916525; // '#frm'

    /// <summary>
    /// The output device an audio queue plays to.
    /// </summary>
    public const uint QueueCurrentDeviceProperty = 1634820964; // 'aqcd'

    /// <summary>
    /// The system object is the root that device lists and the default devices are read from.
    /// </summary>
    public const uint SystemObject = 1;

    /// <summary>
    /// The id that stands for no object, as a default device reads when there is none.
    /// </summary>
    public const uint UnknownObject = 0;

    /// <summary>
    /// The status every Core Audio call returns on success.
    /// </summary>
    public const int NoError = 0;

    public const uint ScopeGlobal = 1735159650; // 'glob'
    public const uint ScopeOutput = 1869968496; // 'outp'
    public const uint ScopeInput = 1768845428; // 'inpt'
    public const uint ElementMain = 0;

    public const uint DevicesProperty = 1684370979; // 'dev#'
    public const uint DefaultOutputDeviceProperty = 1682929012; // 'dOut'
    public const uint DefaultInputDeviceProperty = 1682533920; // 'dIn '
    public const uint StreamConfigurationProperty = 1936482681; // 'slay'
    public const uint NameProperty = 1819173229; // 'lnam'
    public const uint DeviceUidProperty = 1969841184; // 'uid '
    public const uint StreamsProperty = 1937009955; // 'stm#'
    public const uint HogModeProperty = 1869180523; // 'oink'
    public const uint NominalSampleRateProperty = 1853059700; // 'nsrt'
    public const uint AvailableSampleRatesProperty = 1853059619; // 'nsr#'

    /// <summary>
    /// A range of values, as a driver advertises its available sample rates:
    /// a range rather than a list of separate values, delivered as one record.
    /// </summary>
    public struct AudioValueRange
    {
        public double Minimum;
        public double Maximum;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AudioObjectPropertyAddress
    {
        public uint Selector;
        public uint Scope;
        public uint Element;

        /// <summary>
        /// Every address built here targets the main element; only the selector and scope vary.
        /// </summary>
        public AudioObjectPropertyAddress(uint selector, uint scope = ScopeGlobal)
        {
            Selector = selector;
            Scope = scope;
            Element = ElementMain;
        }
    }

    /// <summary>
    /// Returns the byte size to allocate before AudioObjectGetPropertyData fills it; a zero status
    /// means success, and Check turns any other status into an exception.
    /// </summary>
    [LibraryImport(CoreAudioFramework)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int AudioObjectGetPropertyDataSize(
        uint objectId,
        AudioObjectPropertyAddress* address,
        uint qualifierSize, void* qualifier,
        out uint size);

    /// <summary>
    /// size carries the buffer's capacity in and the bytes written out, so it must be reset before
    /// each call that reuses the variable.
    /// </summary>
    [LibraryImport(CoreAudioFramework)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int AudioObjectGetPropertyData(
        uint objectId,
        AudioObjectPropertyAddress* address,
        uint qualifierSize, void* qualifier,
        ref uint size,
        void* data);

    /// <summary>
    /// Takes a byte path with an explicit length, so the bytes need no terminator; the returned URL
    /// is owned by the caller and must go to CFRelease.
    /// </summary>
    [LibraryImport(CoreFoundation)]
    public static unsafe partial IntPtr CFURLCreateFromFileSystemRepresentation(IntPtr allocator, byte* buffer, IntPtr length, byte isDirectory);

    [LibraryImport(CoreFoundation)]
    public static partial void CFRelease(IntPtr item);

    [LibraryImport(CoreFoundation)]
    public static partial nint CFStringGetLength(nint text);

    [LibraryImport(CoreFoundation)]
    public static unsafe partial void CFStringGetCharacters(nint text, CFRange range, ushort* buffer);

    [LibraryImport(CoreFoundation)]
    public static unsafe partial nint CFStringCreateWithCharacters(nint allocator, ushort* characters, nint length);

    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static partial int ExtAudioFileOpenURL(IntPtr url, out IntPtr file);

    [LibraryImport(AudioToolbox)] public static partial int ExtAudioFileDispose(IntPtr file);

    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int ExtAudioFileGetProperty(IntPtr file, uint propertyId, ref uint size, void* data);

    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int ExtAudioFileSetProperty(IntPtr file, uint propertyId, uint size, void* data);

    /// <summary>
    /// frames is the requested count on entry and the count actually read on return; zero on return
    /// means the end of the file.
    /// </summary>
    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int ExtAudioFileRead(IntPtr file, ref uint frames, AudioBufferList* data);

    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static partial int ExtAudioFileSeek(IntPtr file, long frame);

    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static partial int ExtAudioFileTell(IntPtr file, out long frame);

    [StructLayout(LayoutKind.Sequential)]
    public struct AudioBuffer
    {
        public uint NumberChannels;
        public uint DataByteSize;
        public unsafe void* Data;
    }

    /// <summary>
    /// Declares room for one buffer only, so NumberBuffers above 1 would make the native side read
    /// past this struct; interleaved data fits in the single buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AudioBufferList
    {
        public uint NumberBuffers;
        public AudioBuffer Buffer;
    }

    /// <summary>
    /// A nonzero immediate stops or disposes at once, without waiting for buffers already enqueued
    /// to play.
    /// </summary>
    /// <summary>
    /// Makes a queue that plays the given format and hands each played buffer back to callback,
    /// on a thread of the queue's own when no run loop is given.
    /// </summary>
    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int AudioQueueNewOutput(AudioStreamBasicDescription* format, IntPtr callback, IntPtr userData, IntPtr runLoop, IntPtr runLoopMode, uint flags, out IntPtr queue);
    /// <summary>
    /// The recording counterpart: each buffer the queue fills comes to callback with its start
    /// time and packet descriptions.
    /// </summary>
    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int AudioQueueNewInput(AudioStreamBasicDescription* format, IntPtr callback, IntPtr userData, IntPtr runLoop, IntPtr runLoopMode, uint flags, out IntPtr queue);
    [LibraryImport(AudioToolbox)] public static partial int AudioQueueDispose(IntPtr queue, byte immediate);
    [LibraryImport(AudioToolbox)] public static partial int AudioQueueStop(IntPtr queue, byte immediate);
    [LibraryImport(AudioToolbox)] public static partial int AudioQueueFlush(IntPtr queue);
    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static partial int AudioQueueStart(IntPtr queue, IntPtr startTime);
    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static partial int AudioQueuePause(IntPtr queue);
    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int AudioQueueAllocateBuffer(IntPtr queue, uint byteSize, out AudioQueueBuffer* buffer);

    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int AudioQueueSetProperty(IntPtr queue, uint propertyId, void* data, uint size);
    [LibraryImport(AudioToolbox)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int AudioQueueEnqueueBuffer(IntPtr queue, AudioQueueBuffer* buffer, uint packetDescriptions, IntPtr descriptions);

    /// <summary>
    /// listener is called with the object, the count of changed addresses, the addresses and
    /// clientData; removing takes the same three.
    /// </summary>
    [LibraryImport(CoreAudioFramework)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int AudioObjectAddPropertyListener(uint objectId, AudioObjectPropertyAddress* address, IntPtr listener, IntPtr clientData);

    [LibraryImport(CoreAudioFramework)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int AudioObjectRemovePropertyListener(uint objectId, AudioObjectPropertyAddress* address, IntPtr listener, IntPtr clientData);

    [LibraryImport(CoreAudioFramework)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int AudioObjectSetPropertyData(uint objectId, AudioObjectPropertyAddress* address, uint qualifierSize, void* qualifier, uint size, void* data);

    /// <summary>
    /// Mirrors the native queue buffer header; queue calls hand out pointers to it, so its layout
    /// must match the native one field for field.
    /// </summary>
    public struct AudioQueueBuffer
    {
        public uint AudioDataBytesCapacity;
        public unsafe void* AudioData;
        public uint AudioDataByteSize;
        public unsafe void* UserData;
        public uint PacketDescriptionCapacity;
        public unsafe void* PacketDescriptions;
        public uint PacketDescriptionCount;
    }

    /// <summary>
    /// Core Audio reports success as zero; any other status becomes an IOException naming the step
    /// that failed.
    /// </summary>
    public static void Check(int status, string doing)
    {
        if (status != 0)
        {
            throw new IOException($"Couldn't {doing} (Core Audio error {FourCharacters(status)}).");
        }
    }
    
    /// <summary>
    /// Many Core Audio statuses are four-character codes. The bytes are reversed from little-endian
    /// so the most significant byte prints first, and the code is quoted only when all four bytes
    /// are printable ASCII (32 to 126); otherwise the decimal number is shown.
    /// </summary>
    private static string FourCharacters(int status)
    {
        var bytes = BitConverter.GetBytes(status);
        Array.Reverse(bytes);
        return bytes.All(b => b is >= 32 and < 127) ? $"'{Encoding.ASCII.GetString(bytes)}'" : status.ToString();
    }

    /// <summary>
    /// The caller owns the returned string and must release it with CFRelease. C# chars are UTF-16
    /// code units, the same unit CFStringCreateWithCharacters takes, so the length is counted in
    /// chars.
    /// </summary>
    public static unsafe nint CreateString(string text)
    {
        fixed (char* bytes = text)
        {
            return CFStringCreateWithCharacters(nint.Zero, (ushort*)bytes, text.Length);
        }
    }

    public static unsafe string ReadString(nint text)
    {
        // A null handle maps to a null string instead of an empty one.
        if (text == nint.Zero)
        {
            return null;
        }
        // The length counts UTF-16 units, so the char array matches the buffer
        // CFStringGetCharacters fills.
        var chars = new char[CFStringGetLength(text)];
        fixed (char *bytes = chars)
        {
            CFStringGetCharacters(text, new () { Location = 0, Length = chars.Length }, (ushort*)bytes);
        }

        return new string(chars);
    }

    public struct CFRange
    {
        public nint Location;
        public nint Length;
    }
}
