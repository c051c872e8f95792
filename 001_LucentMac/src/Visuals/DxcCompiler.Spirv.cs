using System.Runtime.InteropServices;
using System.Text;

namespace Lucent.Mac.Visuals;

/// <summary>
/// The compile itself: HLSL source in, SPIR-V out, through the compiler's IDxcCompiler3 and the
/// IDxcResult it hands back.
/// </summary>
public static partial class DxcCompiler
{
    /// <summary>IUnknown's Release, the third slot of every COM object's table.</summary>
    private const int ReleaseSlot = 2;

    /// <summary>
    /// Compiles one entry point of the source to SPIR-V. The compiler's own messages are thrown
    /// as they stand when the source doesn't compile.
    /// </summary>
    public static unsafe byte[] ToSpirv(string hlsl, string entryPoint, string sourceName)
    {
        var create = (delegate* unmanaged<Guid*, Guid*, IntPtr*, int>)CreateInstance.Value;
        // The source file's name comes first so the compiler's messages name it.
        var arguments = new List<string> { sourceName };
        arguments.AddRange(MetalTranslation.DxcArguments(entryPoint));
        var wide = arguments.Select(WideString).ToArray();
        var bytes = Encoding.UTF8.GetBytes(hlsl);

        // One compile at a time through the one library.
        lock (Gate)
        {
            IntPtr compiler = IntPtr.Zero;
            try
            {
                Guid compilerClass = CompilerClass, compilerInterface = CompilerInterface;
                Check(create(&compilerClass, &compilerInterface, &compiler), "start the shader compiler");

                IntPtr result = IntPtr.Zero;
                fixed (byte* source = bytes)
                fixed (IntPtr* argv = wide)
                {
                    var buffer = new DxcBuffer { Pointer = (IntPtr)source, Size = (nuint)bytes.Length, Encoding = Utf8CodePage };
                    Guid resultInterface = ResultInterface;
                    // IDxcCompiler3::Compile(buffer, arguments, count, include handler, riid, result)
                    var compile = (delegate* unmanaged<IntPtr, DxcBuffer*, IntPtr*, uint, IntPtr, Guid*, IntPtr*, int>)Method(compiler, 0);
                    Check(compile(compiler, &buffer, argv, (uint)wide.Length, IntPtr.Zero, &resultInterface, &result),
                        "run the shader compiler");
                }

                try
                {
                    // IDxcOperationResult: GetStatus, GetResult, GetErrorBuffer.
                    int status;
                    Check(((delegate* unmanaged<IntPtr, int*, int>)Method(result, 0))(result, &status), "read the compile's status");
                    if (status < 0)
                    {
                        IntPtr errors = IntPtr.Zero;
                        Check(((delegate* unmanaged<IntPtr, IntPtr*, int>)Method(result, 2))(result, &errors), "read the compiler's messages");
                        string text = errors == IntPtr.Zero ? string.Empty : BlobText(errors);
                        Release(errors);
                        throw new InvalidOperationException(text.Length > 0 ? text.Trim() : $"{sourceName} didn't compile (0x{status:X8}).");
                    }

                    IntPtr blob = IntPtr.Zero;
                    Check(((delegate* unmanaged<IntPtr, IntPtr*, int>)Method(result, 1))(result, &blob), "read the compiled shader");
                    try
                    {
                        return BlobBytes(blob);
                    }
                    finally
                    {
                        Release(blob);
                    }
                }
                finally
                {
                    Release(result);
                }
            }
            finally
            {
                Release(compiler);
                foreach (var pointer in wide)
                    Marshal.FreeHGlobal(pointer);
            }
        }
    }

    /// <summary>A COM blob's bytes (IDxcBlob: GetBufferPointer, GetBufferSize).</summary>
    private static unsafe byte[] BlobBytes(IntPtr blob)
    {
        var pointer = ((delegate* unmanaged<IntPtr, IntPtr>)Method(blob, 0))(blob);
        var size = ((delegate* unmanaged<IntPtr, nuint>)Method(blob, 1))(blob);
        var bytes = new byte[(int)size];
        if (size > 0)
            Marshal.Copy(pointer, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>Lets go of a COM object; nothing for none.</summary>
    private static unsafe void Release(IntPtr instance)
    {
        if (instance != IntPtr.Zero)
            ((delegate* unmanaged<IntPtr, uint>)((IntPtr*)*(IntPtr*)instance)[ReleaseSlot])(instance);
    }
}
