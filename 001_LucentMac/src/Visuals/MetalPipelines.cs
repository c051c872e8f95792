using SharpMetal.Foundation;
using SharpMetal.Metal;

namespace Lucent.Mac.Visuals;

/// <summary>
/// The pipeline machinery both preview backends build on: a translated
/// shader becomes a Metal library, and functions out of that become
/// pipelines.
/// </summary>
public static class MetalPipelines
{
    /// <summary>
    /// Compiles a module's source and keeps the library - the functions
    /// come out of it for as long as the pipelines built on them live.
    /// </summary>
    public static MTLFunction LoadFunction(
        MTLDevice device, string source, string name, List<MTLLibrary> libraries)
    {
        // Fast math stays off so floating-point results hold to the rules, including NaN and
        // infinity.
        var options = new MTLCompileOptions
        {
            LanguageVersion = MTLLanguageVersion.Version21,
            FastMathEnabled = false,
        };
        // Starts null; a failed compile fills it in, and Describe falls back to a fixed message
        // when it stays null.
        var error = new NSError(IntPtr.Zero);
        var library = device.NewLibrary(Interop.StringHelper.Create(source), options, ref error);
        // The options are only needed during the compile, so they are released before the result
        // is checked.
        options.Dispose();
        if (library.NativePtr == IntPtr.Zero)
            throw new InvalidOperationException(Describe(error, "The Metal shader didn't compile."));

        // The library is kept before the function is looked up, so it stays owned even when the
        // lookup throws; the lock allows more than one thread to add to the same list.
        lock (libraries) libraries.Add(library);
        var function = library.NewFunction(Interop.StringHelper.Create(name));
        if (function.NativePtr == IntPtr.Zero)
            throw new InvalidOperationException($"The Metal shader has no {name} function.");
        return function;
    }

    /// <summary>A pipeline that draws into a drawable view's format.</summary>
    public static MTLRenderPipelineState Make(
        MTLDevice device, MTLFunction vertex, MTLFunction fragment,
        MTLPixelFormat format, MetalBlend blend)
    {
        var descriptor = new MTLRenderPipelineDescriptor
        {
            VertexFunction = vertex,
            FragmentFunction = fragment,
        };
        // Only attachment 0 is set up, so these pipelines draw to a single colour target.
        MTLRenderPipelineColorAttachmentDescriptor attachment = descriptor.ColorAttachments.Object(0);
        attachment.PixelFormat = format;
        if (blend != MetalBlend.None)
        {
            // Add gives src + dst; Alpha gives src·a + dst·(1−a); any other non-None value gives
            // src·a + dst.
            var factor = blend == MetalBlend.Add
                ? MTLBlendFactor.One : MTLBlendFactor.SourceAlpha;
            var destination = blend == MetalBlend.Alpha
                ? MTLBlendFactor.OneMinusSourceAlpha : MTLBlendFactor.One;
            // Set by message instead of a property, with the YES argument passed straight to the
            // Objective-C setter.
            Interop.ObjC.SendVoid(attachment.NativePtr, "setBlendingEnabled:", true);
            attachment.RgbBlendOperation = MTLBlendOperation.Add;
            attachment.AlphaBlendOperation = MTLBlendOperation.Add;
            attachment.SourceRGBBlendFactor = factor;
            attachment.DestinationRGBBlendFactor = destination;
            // Alpha takes the same factors as colour, so alpha itself blends like colour.
            attachment.SourceAlphaBlendFactor = factor;
            attachment.DestinationAlphaBlendFactor = destination;
        }

        var error = new NSError(IntPtr.Zero);
        var pipeline = device.NewRenderPipelineState(descriptor, ref error);
        descriptor.Dispose();
        if (pipeline.NativePtr == IntPtr.Zero)
            throw new InvalidOperationException(Describe(error, "A Metal pipeline couldn't be made."));
        return pipeline;
    }

    /// <summary>
    /// Empty descriptions and failed reads both fall back to the given message.
    /// </summary>
    public static string Describe(NSError error, string fallback) =>
        error.NativePtr == IntPtr.Zero
            ? fallback
            : Interop.StringHelper.Read(error.LocalizedDescription) ?? fallback;
}
