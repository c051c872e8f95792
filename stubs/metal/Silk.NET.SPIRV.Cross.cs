// Stand-in for Silk.NET.SPIRV.Cross and the SPIR-V enum it uses from Silk.NET.SPIRV (neither is
// served by any registry): only the types and members MetalTranslation calls. It reports that no
// SPIRV-Cross library is there, the way the app's DxcCompiler does when its own library is missing:
// getting the API throws DllNotFoundException, so no translation to Metal is ever attempted.
// The native context it is handed comes from the served Silk.NET.Core package.
using Silk.NET.Core.Contexts;

namespace Silk.NET.SPIRV
{
    /// <summary>The SPIR-V execution models, with the specification's values.</summary>
    public enum ExecutionModel
    {
        Vertex = 0,
        Fragment = 4,
        GLCompute = 5,
    }
}

namespace Silk.NET.SPIRV.Cross
{
    public unsafe class Cross
    {
        private const string Missing =
            "SPIRV-Cross isn't on this machine, so shaders can't be translated to Metal.";

        /// <summary>Binding to a library file: there is no cross-compiler behind this stand-in.</summary>
        public Cross(INativeContext context) => throw new DllNotFoundException(Missing);

        /// <summary>The library by its default name, which isn't there.</summary>
        public static Cross GetApi() => throw new DllNotFoundException(Missing);

        public Result ContextCreate(Context** context) => Result.ErrorUnhandled;
        public void ContextDestroy(Context* context) { }
        public Result ContextParseSpirv(Context* context, uint* spirv, nuint wordCount, ParsedIr** ir) => Result.ErrorUnhandled;
        public Result ContextCreateCompiler(Context* context, Backend backend, ParsedIr* ir, CaptureMode mode, Compiler** compiler) => Result.ErrorUnhandled;
        public string ContextGetLastErrorStringS(Context* context) => Missing;
        public Result CompilerCreateCompilerOptions(Compiler* compiler, CompilerOptions** options) => Result.ErrorUnhandled;
        public Result CompilerOptionsSetUint(CompilerOptions* options, CompilerOption option, uint value) => Result.ErrorUnhandled;
        public Result CompilerInstallCompilerOptions(Compiler* compiler, CompilerOptions* options) => Result.ErrorUnhandled;
        public Result CompilerMslAddResourceBinding(Compiler* compiler, MslResourceBinding* binding) => Result.ErrorUnhandled;
        public Result CompilerRenameEntryPoint(Compiler* compiler, string oldName, string newName, ExecutionModel model) => Result.ErrorUnhandled;
        public Result CompilerCompile(Compiler* compiler, byte** source) => Result.ErrorUnhandled;
    }

    public struct Context { }

    public struct ParsedIr { }

    public struct Compiler { }

    public struct CompilerOptions { }

    public enum Result
    {
        Success = 0,
        ErrorUnhandled,
    }

    public enum Backend
    {
        Msl,
    }

    public enum CaptureMode
    {
        TakeOwnership,
    }

    public enum CompilerOption
    {
        MslVersion,
        MslPlatform,
    }

    public struct MslResourceBinding
    {
        public ExecutionModel Stage;
        public uint DescSet;
        public uint Binding;
        public uint MslBuffer;
        public uint MslTexture;
        public uint MslSampler;
    }
}
