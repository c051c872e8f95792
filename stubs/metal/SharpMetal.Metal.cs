// Stand-in for the Metal part of SharpMetal (not served by any registry; Metal is a renderer this
// machine doesn't have). Only the types and members the app calls. It answers as a machine with no
// Metal device: MTLDevice.CreateSystemDefaultDevice gives a nil device (NativePtr zero), so
// MetalSupport.TryCreateDevice returns null and the app's own no-Metal paths run. Every object here
// wraps an Objective-C pointer, and as nothing Metal exists, each member answers as a message to
// nil does: nothing happens, and what it returns is nil or zero.
using SharpMetal.Foundation;

namespace SharpMetal.Metal;

public struct MTLDevice : IDisposable
{
    public IntPtr NativePtr;

    public MTLDevice(IntPtr ptr) => NativePtr = ptr;

    /// <summary>The Mac's default Metal device; nil here, as no Metal device exists.</summary>
    public static MTLDevice CreateSystemDefaultDevice() => default;
    public NSString Name => default;
    public bool HasUnifiedMemory => false;
    public MTLLibrary NewLibrary(NSString source, MTLCompileOptions options, ref NSError error) => default;
    public MTLRenderPipelineState NewRenderPipelineState(MTLRenderPipelineDescriptor descriptor, ref NSError error) => default;
    public MTLComputePipelineState NewComputePipelineState(MTLFunction function, ref NSError error) => default;
    public MTLCommandQueue NewCommandQueue() => default;
    public MTLTexture NewTexture(MTLTextureDescriptor descriptor) => default;
    public MTLSamplerState NewSamplerState(MTLSamplerDescriptor descriptor) => default;
    public MTLBuffer NewBuffer(ulong length, MTLResourceOptions options) => default;

    public void Dispose() { }
}

public struct MTLLibrary : IDisposable
{
    public IntPtr NativePtr;

    public MTLLibrary(IntPtr ptr) => NativePtr = ptr;

    public MTLFunction NewFunction(NSString name) => default;

    public void Dispose() { }
}

public struct MTLFunction : IDisposable
{
    public IntPtr NativePtr;

    public MTLFunction(IntPtr ptr) => NativePtr = ptr;

    public void Dispose() { }
}

public struct MTLRenderPipelineState : IDisposable
{
    public IntPtr NativePtr;

    public MTLRenderPipelineState(IntPtr ptr) => NativePtr = ptr;

    public void Dispose() { }
}

public struct MTLComputePipelineState : IDisposable
{
    public IntPtr NativePtr;

    public MTLComputePipelineState(IntPtr ptr) => NativePtr = ptr;

    public void Dispose() { }
}

public struct MTLSamplerState : IDisposable
{
    public IntPtr NativePtr;

    public MTLSamplerState(IntPtr ptr) => NativePtr = ptr;

    public void Dispose() { }
}

public struct MTLCommandQueue : IDisposable
{
    public IntPtr NativePtr;

    public MTLCommandQueue(IntPtr ptr) => NativePtr = ptr;

    public MTLCommandBuffer CommandBuffer() => default;

    public void Dispose() { }
}

public struct MTLCommandBuffer
{
    public IntPtr NativePtr;

    public MTLCommandBuffer(IntPtr ptr) => NativePtr = ptr;

    public MTLCommandBufferStatus Status => default;
    public NSError Error => default;
    public void Commit() { }
    public void WaitUntilCompleted() { }
    public void PresentDrawable(MTLDrawable drawable) { }
    public MTLBlitCommandEncoder BlitCommandEncoder() => default;
    public MTLRenderCommandEncoder RenderCommandEncoder(MTLRenderPassDescriptor descriptor) => default;
    public MTLComputeCommandEncoder ComputeCommandEncoder() => default;
}

public struct MTLDrawable
{
    public IntPtr NativePtr;

    public MTLDrawable(IntPtr ptr) => NativePtr = ptr;
}

public struct MTLBlitCommandEncoder
{
    public IntPtr NativePtr;

    public MTLBlitCommandEncoder(IntPtr ptr) => NativePtr = ptr;

    public void CopyFromTexture(MTLTexture source, ulong sourceSlice, ulong sourceLevel, MTLOrigin sourceOrigin,
        MTLSize sourceSize, MTLBuffer destination, ulong destinationOffset, ulong destinationBytesPerRow,
        ulong destinationBytesPerImage) { }
    public void EndEncoding() { }
}

public struct MTLRenderCommandEncoder
{
    public IntPtr NativePtr;

    public MTLRenderCommandEncoder(IntPtr ptr) => NativePtr = ptr;

    public void SetViewport(MTLViewport viewport) { }
    public void SetRenderPipelineState(MTLRenderPipelineState pipeline) { }
    public void SetCullMode(MTLCullMode mode) { }
    public void SetVertexBytes(IntPtr bytes, ulong length, ulong index) { }
    public void SetVertexBuffer(MTLBuffer buffer, ulong offset, ulong index) { }
    public void SetVertexTexture(MTLTexture texture, ulong index) { }
    public void SetVertexSamplerState(MTLSamplerState sampler, ulong index) { }
    public void SetFragmentBytes(IntPtr bytes, ulong length, ulong index) { }
    public void SetFragmentTexture(MTLTexture texture, ulong index) { }
    public void SetFragmentSamplerState(MTLSamplerState sampler, ulong index) { }
    public void DrawPrimitives(MTLPrimitiveType type, ulong start, ulong count) { }
    public void DrawPrimitives(MTLPrimitiveType type, ulong start, ulong count, ulong instances) { }
    public void EndEncoding() { }
}

public struct MTLComputeCommandEncoder
{
    public IntPtr NativePtr;

    public MTLComputeCommandEncoder(IntPtr ptr) => NativePtr = ptr;

    public void SetComputePipelineState(MTLComputePipelineState pipeline) { }
    public void SetBytes(IntPtr bytes, ulong length, ulong index) { }
    public void SetBuffer(MTLBuffer buffer, ulong offset, ulong index) { }
    public void SetTexture(MTLTexture texture, ulong index) { }
    public void SetSamplerState(MTLSamplerState sampler, ulong index) { }
    public void DispatchThreadgroups(MTLSize groups, MTLSize threadsPerGroup) { }
    public void EndEncoding() { }
}

public struct MTLBuffer : IDisposable
{
    public IntPtr NativePtr;

    public MTLBuffer(IntPtr ptr) => NativePtr = ptr;

    public IntPtr Contents => IntPtr.Zero;
    public ulong Length => 0;

    public void Dispose() { }
}

public struct MTLTexture : IDisposable
{
    public IntPtr NativePtr;

    public MTLTexture(IntPtr ptr) => NativePtr = ptr;

    public ulong Width => 0;
    public ulong Height => 0;
    public MTLPixelFormat PixelFormat => default;
    public void ReplaceRegion(MTLRegion region, ulong level, IntPtr bytes, ulong bytesPerRow) { }
    public void ReplaceRegion(MTLRegion region, ulong level, ulong slice, IntPtr bytes, ulong bytesPerRow, ulong bytesPerImage) { }
    // Reading a texture back copies nothing: there is no device whose memory it could come from.
    public void GetBytes(IntPtr bytes, ulong bytesPerRow, MTLRegion region, ulong level) { }

    public void Dispose() { }
}

public struct MTLCompileOptions : IDisposable
{
    public IntPtr NativePtr;

    public MTLCompileOptions(IntPtr ptr) => NativePtr = ptr;

    /// <summary>
    /// This stub's parameterless constructor leaves NativePtr zero, so new options are nil;
    /// SharpMetal's allocates and initialises a fresh Objective-C object instead.
    /// </summary>
    public MTLCompileOptions() { }
    public MTLLanguageVersion LanguageVersion { get => default; set { } }
    public bool FastMathEnabled { get => false; set { } }

    public void Dispose() { }
}

public struct MTLRenderPipelineDescriptor : IDisposable
{
    public IntPtr NativePtr;

    public MTLRenderPipelineDescriptor(IntPtr ptr) => NativePtr = ptr;

    /// <summary>
    /// A new descriptor made this way is nil in this stub, unlike SharpMetal, which allocates a
    /// real Objective-C descriptor.
    /// </summary>
    public MTLRenderPipelineDescriptor() { }
    public MTLFunction VertexFunction { get => default; set { } }
    public MTLFunction FragmentFunction { get => default; set { } }
    public MTLRenderPipelineColorAttachmentDescriptorArray ColorAttachments => default;

    public void Dispose() { }
}

public struct MTLRenderPipelineColorAttachmentDescriptorArray
{
    public IntPtr NativePtr;

    public MTLRenderPipelineColorAttachmentDescriptorArray(IntPtr ptr) => NativePtr = ptr;

    public MTLRenderPipelineColorAttachmentDescriptor Object(ulong index) => default;
}

public struct MTLRenderPipelineColorAttachmentDescriptor
{
    public IntPtr NativePtr;

    public MTLRenderPipelineColorAttachmentDescriptor(IntPtr ptr) => NativePtr = ptr;

    public MTLPixelFormat PixelFormat { get => default; set { } }
    public MTLBlendOperation RgbBlendOperation { get => default; set { } }
    public MTLBlendOperation AlphaBlendOperation { get => default; set { } }
    public MTLBlendFactor SourceRGBBlendFactor { get => default; set { } }
    public MTLBlendFactor DestinationRGBBlendFactor { get => default; set { } }
    public MTLBlendFactor SourceAlphaBlendFactor { get => default; set { } }
    public MTLBlendFactor DestinationAlphaBlendFactor { get => default; set { } }
}

public struct MTLRenderPassDescriptor : IDisposable
{
    public IntPtr NativePtr;

    public MTLRenderPassDescriptor(IntPtr ptr) => NativePtr = ptr;

    /// <summary>
    /// A new pass descriptor is nil in this stub, unlike SharpMetal, which allocates a real
    /// Objective-C one.
    /// </summary>
    public MTLRenderPassDescriptor() { }
    public MTLRenderPassColorAttachmentDescriptorArray ColorAttachments => default;

    public void Dispose() { }
}

public struct MTLRenderPassColorAttachmentDescriptorArray
{
    public IntPtr NativePtr;

    public MTLRenderPassColorAttachmentDescriptorArray(IntPtr ptr) => NativePtr = ptr;

    public MTLRenderPassColorAttachmentDescriptor Object(ulong index) => default;
}

public struct MTLRenderPassColorAttachmentDescriptor
{
    public IntPtr NativePtr;

    public MTLRenderPassColorAttachmentDescriptor(IntPtr ptr) => NativePtr = ptr;

    public MTLTexture Texture { get => default; set { } }
    public MTLLoadAction LoadAction { get => default; set { } }
    public MTLStoreAction StoreAction { get => default; set { } }
    public MTLClearColor ClearColor { get => default; set { } }
}

public struct MTLTextureDescriptor : IDisposable
{
    public IntPtr NativePtr;

    public MTLTextureDescriptor(IntPtr ptr) => NativePtr = ptr;

    /// <summary>
    /// A new texture descriptor is nil in this stub, unlike SharpMetal, which allocates a real
    /// Objective-C one.
    /// </summary>
    public MTLTextureDescriptor() { }
    /// <summary>
    /// This stub gives a nil descriptor. Metal's class method returns a filled-in descriptor
    /// whether or not a device exists, because it is sent to the class and not to a device.
    /// </summary>
    public static MTLTextureDescriptor Texture2DDescriptor(MTLPixelFormat format, ulong width, ulong height, bool mipmapped) => default;
    public MTLTextureType TextureType { get => default; set { } }
    public MTLPixelFormat PixelFormat { get => default; set { } }
    public ulong Width { get => 0; set { } }
    public ulong Height { get => 0; set { } }
    public ulong Depth { get => 0; set { } }
    public MTLTextureUsage Usage { get => default; set { } }
    public MTLStorageMode StorageMode { get => default; set { } }

    public void Dispose() { }
}

public struct MTLSamplerDescriptor : IDisposable
{
    public IntPtr NativePtr;

    public MTLSamplerDescriptor(IntPtr ptr) => NativePtr = ptr;

    /// <summary>
    /// A new sampler descriptor is nil in this stub, unlike SharpMetal, which allocates a real
    /// Objective-C one.
    /// </summary>
    public MTLSamplerDescriptor() { }
    public MTLSamplerMinMagFilter MinFilter { get => default; set { } }
    public MTLSamplerMinMagFilter MagFilter { get => default; set { } }
    public MTLSamplerAddressMode SAddressMode { get => default; set { } }
    public MTLSamplerAddressMode TAddressMode { get => default; set { } }
    public MTLSamplerAddressMode RAddressMode { get => default; set { } }

    public void Dispose() { }
}

public struct MTLOrigin { public ulong x, y, z; }

public struct MTLSize { public ulong width, height, depth; }

public struct MTLRegion { public MTLOrigin origin; public MTLSize size; }

public struct MTLClearColor { public double red, green, blue, alpha; }

public struct MTLViewport { public double originX, originY, width, height, znear, zfar; }

// Enum values are Metal's own, as the app passes some of them straight to Objective-C.
public enum MTLPixelFormat : ulong { R32Float = 55, RGBA8Unorm = 70, BGRA8Unorm = 80, RGBA16Float = 115 }

public enum MTLLanguageVersion : ulong { Version21 = 131073 }

public enum MTLBlendFactor : ulong { One = 1, SourceAlpha = 4, OneMinusSourceAlpha = 5 }

public enum MTLBlendOperation : ulong { Add = 0 }

public enum MTLCommandBufferStatus : ulong { NotEnqueued = 0, Enqueued = 1, Committed = 2, Scheduled = 3, Completed = 4, Error = 5 }

[Flags]
public enum MTLResourceOptions : ulong { ResourceStorageModeShared = 0, ResourceStorageModePrivate = 32 }

[Flags]
public enum MTLTextureUsage : ulong { ShaderRead = 1, RenderTarget = 4 }

public enum MTLStorageMode : ulong { Shared = 0, Managed = 1, Private = 2 }

public enum MTLTextureType : ulong { Type2D = 2, Type3D = 7 }

public enum MTLSamplerMinMagFilter : ulong { Nearest = 0, Linear = 1 }

public enum MTLSamplerAddressMode : ulong { ClampToEdge = 0, Repeat = 2 }

public enum MTLLoadAction : ulong { DontCare = 0, Load = 1, Clear = 2 }

public enum MTLStoreAction : ulong { Store = 1 }

public enum MTLCullMode : ulong { None = 0 }

public enum MTLPrimitiveType : ulong { Triangle = 3, TriangleStrip = 4 }
