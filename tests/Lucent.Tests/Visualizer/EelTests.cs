using Lucent.Visualizer.MilkDrop;
using Xunit;

namespace Lucent.Tests.Visualizer;

public class EelTests
{
    private static EelContext Run(string code, List<string>? warnings = null, EelGlobals? globals = null)
    {
        var context = new EelContext(globals ?? new EelGlobals());
        EelCompiler.Compile(code, context, warnings).Run();
        return context;
    }

    /// <summary>Expressions, functions and loops, as EEL defines them.</summary>
    [Fact]
    public void EvaluatesExpressionsFunctionsAndLoops()
    {
        var warnings = new List<string>();
        var context = Run(
            "a = 2 + 3 * 4; b = 2 ^ 3 ^ 2; c = -2 ^ 2;" +
            "d = 7.9 % 2.5; e = 1 / 0; f = sqrt(-16) + sqr(3);" +
            "g = if(a > 10, 1, 2); h = (a == 14.000001) + !0 + (5 | 2);" +
            "i = sin($pi / 2) + above(3, 2) + equal(1, 2);" +
            "n = 0; s = 0; loop(5, s += n; n += 1);" +
            "w = 0; while(w += 1; w < 10);" +
            "megabuf(3) = 7; m = megabuf(3) + 0[3];" +
            "x = 1; x && (y = 9); x || (z = 9);", warnings);

        Assert.Empty(warnings);
        Assert.Equal(14, context["a"]);
        Assert.Equal(64, context["b"]);
        Assert.Equal(4, context["c"]);
        Assert.Equal(1, context["d"]);
        Assert.Equal(0, context["e"]);
        Assert.Equal(13, context["f"]);
        Assert.Equal(1, context["g"]);
        Assert.Equal(1 + 1 + 7, context["h"]);
        Assert.Equal(2, context["i"], 9);
        Assert.Equal(10, context["s"]);
        Assert.Equal(10, context["w"]);
        Assert.Equal(14, context["m"]);
        Assert.Equal(9, context["y"]);
        Assert.Equal(0, context["z"]);
    }

    [Fact]
    public void SyntaxErrorIsAnEelExceptionNotACrash()
    {
        var exception = Assert.Throws<EelException>(() => Run("a = (1 + ;"));
        Assert.Contains("character", exception.Message);
    }

    [Fact]
    public void UnknownFunctionsAndWrongArgumentCountsAreWarnings()
    {
        var warnings = new List<string>();
        var context = Run("a = nosuch(b = 3) + 1; c = min(4);", warnings);
        Assert.Equal(1, context["a"]);
        Assert.Equal(3, context["b"]);
        Assert.Equal(0, context["c"]);
        Assert.Contains(warnings, warning => warning.Contains("nosuch"));
        Assert.Contains(warnings, warning => warning.Contains("'min' takes 2"));
    }

    [Fact]
    public void LoopCountIsCapped()
        => Assert.Equal(1048576, Run("n = 0; loop(1e9, n += 1);")["n"]);

    [Fact]
    public void RegistersAndGlobalMemoryAreSharedThroughTheGlobals()
    {
        var globals = new EelGlobals();
        Run("reg07 = 5; gmegabuf(70000) = 2;", globals: globals);
        var other = Run("a = reg07 * gmegabuf(70000);", globals: globals);
        Assert.Equal(10, other["a"]);
    }

    [Fact]
    public void CodeSeesVariablesAddedAfterItWasCompiled()
    {
        // Compiling a later block can grow the value table; earlier code must still run against it.
        var context = new EelContext(new EelGlobals());
        var first = EelCompiler.Compile("a = 1", context);
        EelCompiler.Compile(string.Join(";", Enumerable.Range(0, 100).Select(i => $"v{i} = {i}")), context).Run();
        first.Run();
        Assert.Equal(1, context["a"]);
        Assert.Equal(99, context["v99"]);
    }
}
