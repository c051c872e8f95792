using SharpMetal.Metal;
using static Lucent.Mac.Interop.ObjC;

namespace Lucent.Mac.Export;

/// <summary>
/// Reads the pictures an export draws on the graphics card back onto the CPU so the video encoder can
/// take them, one shared copy buffer per frame waiting.
/// </summary>
/// <remarks>
/// Up to <see cref="Depth"/> frames can be waiting at once, so the oldest is read back while the newer
/// ones are still being drawn rather than each one being waited on in turn.
/// </remarks>
public sealed class VideoFrameReader : IDisposable
{
    public const int Depth = 3;

    readonly int _width, _height, _bytesPerRow;
    readonly MTLBuffer[] _copies = new MTLBuffer[Depth];
    readonly nint[] _commands = new nint[Depth];
    int _oldest, _pending;

    public VideoFrameReader(MTLDevice device, int width, int height)
    {
        _width = width;
        _height = height;
        _bytesPerRow = width * 4;

        for (int i = 0; i < Depth; i++)
        {
            _copies[i] = device.NewBuffer((ulong)_bytesPerRow * (ulong)height, MTLResourceOptions.ResourceStorageModeShared);
            if (_copies[i].NativePtr == 0)
                throw new OutOfMemoryException("There isn't enough memory to record a video this size.");
        }
    }

    public int Pending => _pending;

    /// <summary>Sends a finished frame off to be copied behind the next one's drawing.</summary>
    public void Submit(MTLCommandBuffer commands, MTLTexture frame)
    {
        if (_pending == Depth)
            throw new InvalidOperationException("Read the oldest frame back first.");

        // Slots form a ring, and the newest pending slot follows the oldest. For example, oldest 2
        // with 2 pending gives slot (2 + 2) % 3 = 1.
        int slot = (_oldest + _pending) % Depth;
        var blit = commands.BlitCommandEncoder();
        blit.CopyFromTexture(frame, 0, 0, new MTLOrigin { x = 0, y = 0, z = 0 },
            new MTLSize { width = (ulong)_width, height = (ulong)_height, depth = 1 },
            _copies[slot], 0, (ulong)_bytesPerRow, (ulong)_bytesPerRow * (ulong)_height);
        blit.EndEncoding();

        // Retained so the command buffer is still there to wait on and read when its frame is read back.
        _commands[slot] = Send(commands.NativePtr, "retain");
        commands.Commit();
        _pending++;
    }

    /// <summary>
    /// Waits for the oldest frame to finish being drawn and copies it into <paramref name="destination"/>.
    /// </summary>
    public unsafe void ReadOldest(nint destination, int destinationBytesPerRow)
    {
        if (_pending == 0)
            throw new InvalidOperationException("There's no frame to read back.");

        int slot = _oldest;
        var commands = new MTLCommandBuffer(_commands[slot]);
        try
        {
            commands.WaitUntilCompleted();
            if (commands.Status == MTLCommandBufferStatus.Error)
                throw new InvalidOperationException("The graphics card couldn't draw a frame. " + Interop.StringHelper.Read(commands.Error.LocalizedDescription));
        }
        finally
        {
            Release(_commands[slot]);
            _commands[slot] = 0;
            _oldest = (slot + 1) % Depth;
            _pending--;
        }

        // The contents are read only after WaitUntilCompleted, when the blit into this slot has
        // finished and the shared memory holds the frame.
        byte* source = (byte*)_copies[slot].Contents;
        byte* target = (byte*)destination;
        if (destinationBytesPerRow == _bytesPerRow)
        {
            Buffer.MemoryCopy(source, target, (long)_bytesPerRow * _height, (long)_bytesPerRow * _height);
        }
        else
        {
            // When the strides differ, each row copies the smaller of the two, so neither buffer
            // is overrun across a row.
            int count = Math.Min(_bytesPerRow, destinationBytesPerRow);
            for (int row = 0; row < _height; row++)
                Buffer.MemoryCopy(source + (long)row * _bytesPerRow, target + (long)row * destinationBytesPerRow, count, count);
        }
    }

    public void Dispose()
    {
        // Pending command buffers are waited on before their copy buffers are disposed, so the
        // graphics card never writes into freed memory.
        for (int i = 0; i < Depth; i++)
        {
            if (_commands[i] != 0)
            {
                new MTLCommandBuffer(_commands[i]).WaitUntilCompleted();
                Release(_commands[i]);
                _commands[i] = 0;
            }
            if (_copies[i].NativePtr != 0) _copies[i].Dispose();
        }
        _pending = 0;
    }
}
