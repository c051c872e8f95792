using System.Diagnostics;
using Lucent.Mac.Interop;
using static Lucent.Mac.Interop.AVFoundation;
using static Lucent.Mac.Interop.CoreAudio;
using static Lucent.Mac.Interop.CoreMedia;
using static Lucent.Mac.Interop.ObjC;

namespace Lucent.Mac.Export;

/// <summary>
/// Writes an MP4 file through Apple's own encoders: a picture track (H.264, or HEVC when asked, on the
/// Mac's video encoder hardware when it has any) and the sound as AAC.
///
/// Use with the pool open around each member so the sample buffers are freed as they go.
/// </summary>
public sealed class Mp4Writer : IDisposable
{
    /// <summary>How long the encoders get to make room for more before the export gives up.</summary>
    static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>How long finishing the file may take after the last frame.</summary>
    static readonly TimeSpan FinishTimeout = TimeSpan.FromMinutes(5);

    // BGRA ('BGRA') and AAC ('aac '), as FourCC codes.
    const uint Bgra = 0x42475241, Aac = 0x61616320;

    // kLinearPCMFormatFlagIsSignedInteger | kLinearPCMFormatFlagIsPacked.
    const uint SignedPackedFlags = 1u << 2 | 1u << 3;

    readonly int _frameRate;
    readonly int _sampleRate;

    nint _writer;
    nint _videoInput;
    nint _audioInput;
    nint _adaptor;
    nint _audioFormat;
    long _videoFrames;
    bool _started, _finished, _disposed;

    Mp4Writer(int frameRate, int sampleRate)
    {
        _frameRate = frameRate;
        _sampleRate = sampleRate;
    }

    /// <summary>Whether the file was opened with the hardware encoder required.</summary>
    public bool HardwareAllowed { get; private set; }

    /// <summary>
    /// True only once the file was opened with the hardware encoder required and writing started; a
    /// software fallback leaves it false.
    /// </summary>
    public bool HardwareEncoder { get { return HardwareAllowed && _started; } }

    /// <summary>Opens the file for writing, choosing the encoder up front.</summary>
    /// <param name="hevc">Whether the pictures are HEVC rather than the default H.264.</param>
    /// <remarks>
    /// The hardware encoder is tried first when allowed; where it won't take the stream, the file is
    /// opened again with the software encoder.
    /// </remarks>
    public static Mp4Writer Create(string path, int width, int height, int frameRate,
        int videoBitrate, int sampleRate, int audioBitrate, bool allowHardware, bool hevc = false)
    {
        if (allowHardware)
        {
            // A VideoEncoderException from the hardware attempt falls through to the software
            // attempt below, and any other exception goes straight to the caller.
            try { return Open(path, width, height, frameRate, videoBitrate, sampleRate,
                audioBitrate, hardware: true, hevc); }
            catch (VideoEncoderException)
            {
                // Clear away whatever the failed attempt left before starting again.
                Lucent.Export.SafeFile.Discard(path);
            }
        }
        // Reached when hardware isn't allowed or the hardware attempt failed, and its exceptions
        // go to the caller unchanged.
        return Open(path, width, height, frameRate, videoBitrate, sampleRate, audioBitrate,
            hardware: false, hevc);
    }

    static Mp4Writer Open(string path, int width, int height, int frameRate,
        int videoBitrate, int sampleRate, int audioBitrate, bool hardware, bool hevc)
    {
        // If Begin throws, the writer is disposed here, which cancels any writing it started and
        // releases what it holds before the exception goes on.
        var writer = new Mp4Writer(frameRate, sampleRate);
        try
        {
            using var pool = AutoreleasePool.Begin();
            writer.Begin(path, width, height, videoBitrate, audioBitrate, hardware, hevc);
            return writer;
        }
        catch
        {
            writer.Dispose();
            throw;
        }
    }

    void Begin(string path, int width, int height, int videoBitrate, int audioBitrate, bool hardware, bool hevc)
    {
        // The full path is passed on because a relative one would be resolved against a directory
        // the native side doesn't share.
        _writer = NewMp4Writer(Path.GetFullPath(path), out string? failure);
        if (_writer == 0)
            throw new VideoEncoderException("macOS couldn't start the video file. " + failure);

        nint compression = Dictionary(
            (Constant("AVVideoAverageBitRateKey"), Number(videoBitrate)),
            // Auto takes the level the frame size asks for.
            (Constant("AVVideoProfileLevelKey"), Constant(hevc
                ? "kVTProfileLevel_HEVC_Main_AutoLevel"
                : "AVVideoProfileLevelH264HighAutoLevel")),
            (Constant("AVVideoExpectedSourceFrameRateKey"), Number(_frameRate)),
            // Every two seconds a full picture rather than only changes, so jumping is possible.
            (Constant("AVVideoMaxKeyFrameIntervalKey"), Number(_frameRate * 2)));
        // Names rec709, the picture's own space.
        nint colours = Dictionary(
            (Constant("AVVideoColorPrimariesKey"), Constant("AVVideoColorPrimaries_ITU_R_709_2")),
            (Constant("AVVideoTransferFunctionKey"), Constant("AVVideoTransferFunction_ITU_R_709_2")),
            (Constant("AVVideoYCbCrMatrixKey"), Constant("AVVideoYCbCrMatrix_ITU_R_709_2")));

        nint VideoSettings(nint choice)
        {
            nint settings = Dictionary(
                (Constant("AVVideoCodecKey"), Constant(hevc ? "AVVideoCodecTypeHEVC" : "AVVideoCodecTypeH264")),
                (Constant("AVVideoWidthKey"), Number(width)),
                (Constant("AVVideoHeightKey"), Number(height)),
                (Constant("AVVideoCompressionPropertiesKey"), compression),
                (Constant("AVVideoColorPropertiesKey"), colours));
            if (choice != 0) AddEntry(settings, Constant("AVVideoEncoderSpecificationKey"), choice);
            return settings;
        }

        // Hardware or nothing for the hardware attempt, so a Mac without a chip that will take the
        // stream falls to the software attempt instead of silently doing its own thing.
        nint specification = hardware
            ? Dictionary((Constant("kVTVideoEncoderSpecification_RequireHardwareAcceleratedVideoEncoder"), Number(true)))
            : Dictionary((Constant("kVTVideoEncoderSpecification_EnableHardwareAcceleratedVideoEncoder"), Number(false)));

        nint type = Constant("AVMediaTypeVideo");
        nint videoSettings = VideoSettings(specification);
        // The software attempt drops the encoder specification when the writer won't take it.
        if (!hardware && !CanApply(_writer, videoSettings, type)) videoSettings = VideoSettings(0);
        // The video input is added before the audio input, and both have to be in before
        // startWriting.
        _videoInput = AddInput(type, videoSettings, "video");
        // The frames are handed over as BGRA, at the frame size the encoder was given.
        nint imageBuffers = Dictionary(
            (Constant("kCVPixelBufferPixelFormatTypeKey"), Number(Bgra)),
            (Constant("kCVPixelBufferWidthKey"), Number(width)),
            (Constant("kCVPixelBufferHeightKey"), Number(height)),
            (Constant("kCVPixelBufferIOSurfacePropertiesKey"), Dictionary()));
        // The adaptor's pool gives out buffers matching these attributes, so the width and height
        // have to be the same ones the encoder was given.
        _adaptor = NewPixelBufferAdaptor(_videoInput, imageBuffers);

        nint audioSettings = Dictionary(
            (Constant("AVFormatIDKey"), Number(Aac)),
            (Constant("AVSampleRateKey"), Number((double)_sampleRate)),
            (Constant("AVNumberOfChannelsKey"), Number(2)),
            (Constant("AVEncoderBitRateKey"), Number(audioBitrate)));
        _audioInput = AddInput(Constant("AVMediaTypeAudio"), audioSettings, "sound");

        // The sound is taken as 16-bit, interleaved, signed stereo.
        unsafe
        {
            // One frame is two 16-bit channels, so 4 bytes, and WriteAudio relies on this when it
            // divides the byte length by 4.
            var description = new AudioStreamBasicDescription
            {
                SampleRate = _sampleRate,
                FormatId = LinearPcm,
                FormatFlags = SignedPackedFlags,
                BytesPerPacket = 4,
                FramesPerPacket = 1,
                BytesPerFrame = 4,
                ChannelsPerFrame = 2,
                BitsPerChannel = 16
            };
            if (CMAudioFormatDescriptionCreate(0, &description, 0, 0, 0, 0, 0, out _audioFormat) != 0)
                throw new VideoEncoderException("macOS couldn't describe the soundtrack's format.");
        }

        if (!SendBool(_writer, "startWriting")) throw Failure("macOS couldn't start encoding the video.");
        _started = true;
        HardwareAllowed = hardware;
        // The session starts at time zero, so frame and sample numbers become the presentation
        // times directly: frame 30 at 30 fps is 1 second.
        StartSession(_writer, CMTime.Make(0, _frameRate));
    }

    nint AddInput(nint mediaType, nint settings, string what)
    {
        if (!CanApply(_writer, settings, mediaType))
            throw new VideoEncoderException($"macOS can't encode the {what} with these settings.");

        var input = NewInput(mediaType, settings);
        // Not real time: the export waits for the encoder rather than having it drop data.
        SendVoid(input, "setExpectsMediaDataInRealTime:", false);
        if (!SendBool(_writer, "canAddInput:", input))
        {
            Release(input);
            throw new VideoEncoderException($"macOS can't add the {what} to an MP4 file.");
        }
        SendVoid(_writer, "addInput:", input);
        return input;
    }

    /// <summary>
    /// Copies one picture (through <paramref name="fill"/>) into a buffer from the writer and sends it
    /// on, dated at <paramref name="frame"/>.
    /// </summary>
    public void WriteVideo(Action<nint, int> fill, long frame)
    {
        EnsureWriting();

        // The writer's own pool rather than one made here, so each picture's buffer comes back for the
        // next one instead of a new one being made for every frame.
        nint pool = Send(_adaptor, "pixelBufferPool");
        if (pool == 0 || CVPixelBufferPoolCreatePixelBuffer(0, pool, out nint buffer) != 0 || buffer == 0)
            throw Failure("macOS couldn't make room for a picture.");

        try
        {
            if (CVPixelBufferLockBaseAddress(buffer, 0) != 0)
                throw new VideoEncoderException("macOS couldn't open a picture to fill in.");
            try
            {
                fill(CVPixelBufferGetBaseAddress(buffer), (int)CVPixelBufferGetBytesPerRow(buffer));
            }
            finally { CVPixelBufferUnlockBaseAddress(buffer, 0); }

            WaitUntilReady(_videoInput);
            if (!AppendPixelBuffer(_adaptor, buffer, CMTime.Make(frame, _frameRate)))
                throw Failure("The video encoder stopped taking pictures.");
            // Kept as the highest frame number plus one, so frames sent out of order still leave
            // the end time after the last picture.
            _videoFrames = Math.Max(_videoFrames, frame + 1);
        }
        finally { CVPixelBufferRelease(buffer); }
    }

    /// <summary>Sends a run of sound on, as 16-bit interleaved bytes, dated from its first sample.</summary>
    public unsafe void WriteAudio(byte[] samples, int length, long firstSample)
    {
        // Bytes past a whole 4-byte frame are dropped, and a run shorter than one frame sends
        // nothing.
        int frames = length / 4;
        if (frames <= 0) return;

        EnsureWriting();

        // The block owns its own memory (a null memory block is passed), so the samples are copied
        // in and the caller's array can be reused once this returns.
        if (CMBlockBufferCreateWithMemoryBlock(0, 0, (nuint)length, 0, 0, 0, (nuint)length, AssureMemoryNow, out nint block) != 0)
            throw new VideoEncoderException("macOS couldn't make room for the sound.");

        nint buffer;
        try
        {
            fixed (byte* pointer = samples)
            {
                if (CMBlockBufferReplaceDataBytes(pointer, block, 0, (nuint)length) != 0)
                    throw new VideoEncoderException("macOS couldn't take the sound.");
            }
            if (CMAudioSampleBufferCreateReadyWithPacketDescriptions(0, block, _audioFormat, frames,
                    CMTime.Make(firstSample, _sampleRate), 0, out buffer) != 0)
                throw new VideoEncoderException("macOS couldn't take the sound.");
        }
        finally { CFRelease(block); }

        try
        {
            WaitUntilReady(_audioInput);
            if (!SendBool(_audioInput, "appendSampleBuffer:", buffer))
                throw Failure("The sound encoder stopped taking sound.");
        }
        finally { CFRelease(buffer); }
    }

    /// <summary>Finalises the file, after the last picture and the last of the sound.</summary>
    public void Finish()
    {
        // Does nothing if the file never started or was already finished, so calling it twice is
        // harmless.
        if (_writer == 0 || !_started || _finished) return;
        EnsureWriting();
        // Set before the first native call, so a failure further down still stops any more writes.
        _finished = true;

        // The session ends after the last picture, so it is shown for a whole frame.
        SendVoid(_videoInput, "markAsFinished");
        SendVoid(_audioInput, "markAsFinished");
        // The end time is the frame after the last one: 300 frames at 30 fps end the session at 10
        // seconds.
        EndSession(_writer, CMTime.Make(_videoFrames, _frameRate));
        FinishWriting(_writer);

        var finishing = Stopwatch.StartNew();
        // Status 1 is writing and 2 is completed. The finish runs asynchronously, so this polls
        // until the status leaves writing or five minutes pass.
        while (Status(_writer) == Writing)
        {
            if (finishing.Elapsed > FinishTimeout)
                throw new VideoEncoderException("macOS took too long to finish the video file.");
            Thread.Sleep(10);
        }
        if (Status(_writer) != Completed)
            throw Failure("macOS couldn't finish the video file.");
    }

    void WaitUntilReady(nint input)
    {
        var waiting = Stopwatch.StartNew();
        while (true)
        {
            // Each pass checks the status again, so an encoder that fails while this waits throws
            // right away instead of spinning until the timeout.
            EnsureWriting();
            if (SendBool(input, "isReadyForMoreMediaData")) return;
            if (waiting.Elapsed > StallTimeout)
                throw new VideoEncoderException("The video encoder stopped responding.");
            Thread.Sleep(1);
        }
    }

    void EnsureWriting()
    {
        if (_writer == 0 || !_started || _finished)
            throw new InvalidOperationException("The video file isn't open for writing.");
        if (Status(_writer) != Writing) throw Failure("The video encoder stopped.");
    }

    VideoEncoderException Failure(string message)
    {
        // The writer's own error, when it has one, is added to the message.
        string? detail = _writer == 0 ? null : Describe(Send(_writer, "error"));
        return new VideoEncoderException(detail == null ? message : message + " " + detail);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // A file still being written is cancelled rather than left half-finished.
        if (_writer != 0 && Status(_writer) == Writing)
            SendVoid(_writer, "cancelWriting");
        if (_audioFormat != 0) { CFRelease(_audioFormat); _audioFormat = 0; }
        Release(_adaptor);
        Release(_videoInput);
        Release(_audioInput);
        Release(_writer);
        _adaptor = _videoInput = _audioInput = _writer = 0;
    }
}

/// <summary>The encoder couldn't take its settings or couldn't finish what it was sent.</summary>
public sealed class VideoEncoderException : Exception
{
    public VideoEncoderException(string message) : base(message) { }
}
