namespace Lucent.Mac.Visuals;

/// <summary>
/// How a pipeline from <see cref="MetalPipelines.Make"/> mixes what it draws with what the target
/// holds: not at all, src + dst, src·a + dst·(1−a), or src·a + dst.
/// </summary>
public enum MetalBlend
{
    None,
    Add,
    Alpha,
    AddAlpha,
}
