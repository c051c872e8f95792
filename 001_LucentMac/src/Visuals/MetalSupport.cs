/*
 * Returns the system default Metal device, or null when there is none or the native Metal binding
 * cannot be loaded or initialized.
 */
using System;
using SharpMetal.Metal;

namespace Lucent.Mac.Visuals;

public static class MetalSupport
{
    public static MTLDevice? TryCreateDevice()
    {
        try
        {
            var device = MTLDevice.CreateSystemDefaultDevice();
            return device.NativePtr != 0 ? device : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
                                        or TypeInitializationException)
        {
            return null;
        }
    }
}
