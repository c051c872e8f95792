// Stand-in for the QuartzCore part of SharpMetal (not served by any registry): only what the app
// calls. Metal is a renderer this machine doesn't have, so a drawable's texture is nil.
using SharpMetal.Metal;

namespace SharpMetal.QuartzCore;

public struct CAMetalDrawable
{
    public IntPtr NativePtr;

    public CAMetalDrawable(IntPtr ptr) => NativePtr = ptr;

    public MTLTexture Texture => default;
}
