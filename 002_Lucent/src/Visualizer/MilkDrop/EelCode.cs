namespace Lucent.Visualizer.MilkDrop;

/// <summary>
/// A block of EEL code compiled by <see cref="EelCompiler"/>, ready to run against the
/// variables of the context it was compiled for.
/// </summary>
public sealed class EelCode(Func<double[], double>? body, EelContext context)
{
    /// <summary>Code that does nothing, standing in for a block that is blank or didn't compile.</summary>
    public static EelCode Empty(EelContext context) => new(null, context);

    /// <summary>
    /// Runs the code once and returns the value of its last statement. The value table is read
    /// from the context at each run, because compiling later blocks may have grown it.
    /// </summary>
    public double Run() => body is null ? 0 : body(context.Values);
}
