/*
 * Base for AVS effects. Load reads settings from an AvsConfigReader, and Render gets two
 * framebuffers and returns flag bits. Both reach pipeline-wide state through Shared. Compile
 * builds EelCode against a context from NewContext and records problems as deduplicated warnings
 * instead of failing the effect.
 */
using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs;

public abstract class AvsEffect
{
    // Bits that Render's return value may carry, OR-ed together.
    public const int Swapped = 1;
    public const int SetBeat = 0x10000000;
    public const int ClearBeat = 0x20000000;

    private readonly List<string> _warnings = new();

    protected AvsEffect(AvsShared shared)
    {
        Shared = shared;
    }

    protected internal AvsShared Shared { get; }

    public IReadOnlyList<string> Warnings => _warnings;

    public virtual void Restart()
    {
    }

    public abstract void Load(AvsConfigReader config);

    public abstract int Render(AvsRenderContext context, int[] framebuffer, int[] fbout);

    protected void Warn(string warning)
    {
        if (!_warnings.Contains(warning))
            _warnings.Add(warning);
    }

    protected EelContext NewContext() => AvsScript.NewContext(Shared);

    protected internal EelCode Compile(EelContext context, string code, string label)
    {
        List<string> warnings = new();
        EelCode? compiled;
        try
        {
            // The text passes through AvsScript.Clean first. Only EelException is caught, so other
            // exceptions reach the caller.
            compiled = EelCompiler.Compile(AvsScript.Clean(code), context, warnings);
        }
        catch (EelException e)
        {
            // keep going with the script left out
            Warn($"{label} didn't compile, so it's left out: {e.Message}");
            return EelCode.Empty(context);
        }

        // Compiler warnings are kept as well, prefixed with the label.
        foreach (string warning in warnings)
            Warn($"{label}: {warning}");
        return compiled;
    }
}
