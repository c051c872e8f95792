using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Lucent.Audio;
using Lucent.Mac.Interop;
using static Lucent.Mac.Interop.CoreAudio;

namespace Lucent.Mac.Audio;

/// <summary>
/// Records an audio input through a CoreAudio input queue, with buffers of samples coming back as
/// they're captured: everything the callback needs comes through its user data.
/// </summary>
public sealed partial class LiveInput : IDisposable
{
    private const int BufferCount = 4;
    private const int BufferMs = 20;

    private readonly ILiveInputSink _recorder;
    private readonly int _firstChannel;
    private readonly object _lock = new();
    private GCHandle _self;
    private nint _queue;
    private int _channels;
    private float[] _samples = [];
    private uint _device;
    private double _previousRate;

    private LiveInput(ILiveInputSink recorder, int firstChannel)
    {
        _recorder = recorder;
        _firstChannel = firstChannel;
    }

    public int InputRate { get; private set; }

    /// <summary>
    /// Opens the input and starts recording from it. When opening fails, whatever was already set
    /// up is undone before the error goes on.
    /// </summary>
    public static LiveInput Start(RecordingInput input, ILiveInputSink recorder, int firstChannel)
    {
        LiveInput capture = new(recorder, firstChannel);
        try
        {
            capture.Open(input);
        }
        catch
        {
            // Dispose undoes any part of Open that succeeded before the exception is rethrown.
            capture.Dispose();
            throw;
        }
        return capture;
    }

    /// <summary>
    /// Asks the device for the recorder's rate, keeping the rate it had for Dispose to put back,
    /// then opens an input queue of 32-bit floats over all its channels, hands it its buffers and
    /// starts it.
    /// </summary>
    private unsafe void Open(RecordingInput input)
    {
        _device = input.ObjectId;
        double rate = ExclusiveDevice.ReadRate(_device);
        if (rate > 0 && Math.Abs(rate - _recorder.SampleRate) >= 0.5 && ExclusiveDevice.WriteRate(_device, _recorder.SampleRate))
        {
            _previousRate = rate;
            rate = ExclusiveDevice.ReadRate(_device);
        }
        if (rate <= 0)
        {
            throw new System.IO.IOException($"Couldn't read the rate {input.Name} records at.");
        }
        _channels = Math.Max(1, LiveInputs.InputChannels(_device));
        InputRate = (int)Math.Round(rate);
        AudioStreamBasicDescription format = AudioStreamBasicDescription.Float(InputRate, _channels);
        _self = GCHandle.Alloc(this);
        delegate* unmanaged<nint, nint, AudioQueueBuffer*, nint, uint, nint, void> callback = &OnBufferFull;
        Check(AudioQueueNewInput(&format, (nint)callback, GCHandle.ToIntPtr(_self), nint.Zero, nint.Zero, 0, out nint queue),
            "open " + input.Name);
        lock (_lock)
        {
            _queue = queue;
        }
        nint uid = CreateString(input.Id);
        try
        {
            Check(AudioQueueSetProperty(queue, QueueCurrentDeviceProperty, &uid, (uint)sizeof(nint)), "record from " + input.Name);
        }
        finally
        {
            CFRelease(uid);
        }
        uint bytes = (uint)(InputRate * BufferMs / 1000 * _channels * sizeof(float));
        for (int i = 0; i < BufferCount; i++)
        {
            Check(AudioQueueAllocateBuffer(queue, bytes, out AudioQueueBuffer* buffer), "make room for the recording");
            Check(AudioQueueEnqueueBuffer(queue, buffer, 0, nint.Zero), "make room for the recording");
        }
        Check(AudioQueueStart(queue, nint.Zero), "start recording from " + input.Name);
    }

    [UnmanagedCallersOnly]
    private static unsafe void OnBufferFull(nint userData, nint queue, AudioQueueBuffer* buffer, nint startTime, uint packets, nint descriptions)
    {
        // The user data is the GCHandle in _self; after Dispose frees it, this callback must no
        // longer run.
        if (GCHandle.FromIntPtr(userData).Target is not LiveInput capture)
        {
            return;
        }
        lock (capture._lock)
        {
            // Dispose clears _queue under the same lock, so a buffer arriving during teardown is
            // neither passed on nor re-enqueued.
            if (capture._queue != queue)
            {
                return;
            }
            // The queue records 32-bit floats, so the byte size over 4 is the sample count across
            // all channels.
            int floats = (int)(buffer->AudioDataByteSize / sizeof(float));
            if (floats > 0)
            {
                // The copy buffer only grows, so steady-size buffers cause no allocation in the
                // callback.
                if (capture._samples.Length < floats)
                {
                    capture._samples = new float[floats];
                }
                new System.ReadOnlySpan<float>(buffer->AudioData, floats).CopyTo(capture._samples);
                try
                {
                    capture._recorder.Write(capture._samples.AsSpan(..floats), floats / capture._channels,
                        capture._channels, capture._firstChannel, capture.InputRate);
                }
                catch (System.Exception)
                {
                    // one lost buffer is nothing next to the callback taking the recording down
                }
            }
            // Re-enqueuing keeps the BufferCount buffers circulating; a buffer not re-enqueued is
            // lost to the queue for good.
            CoreAudio.AudioQueueEnqueueBuffer(queue, buffer, 0, nint.Zero);
        }
    }

    public void Dispose()
    {
        nint queue;
        lock (_lock)
        {
            // _queue is taken and cleared under the lock, so a callback already running finishes
            // before the queue is stopped, and later callbacks return early.
            queue = _queue;
            _queue = nint.Zero;
        }
        if (queue != nint.Zero)
        {
            // Passing 1 stops and disposes immediately, without waiting for queued buffers to
            // drain.
            CoreAudio.AudioQueueStop(queue, 1);
            CoreAudio.AudioQueueDispose(queue, 1);
        }
        // The handle is freed only after the queue is disposed, so no callback can resolve a freed
        // handle.
        if (_self.IsAllocated)
        {
            _self.Free();
        }
        // The device rate is written back only when a previous rate was recorded; clearing _device
        // keeps a second Dispose from writing it again.
        if (_device != 0 && _previousRate > 0)
        {
            ExclusiveDevice.WriteRate(_device, _previousRate);
            _device = 0;
        }
    }
}
