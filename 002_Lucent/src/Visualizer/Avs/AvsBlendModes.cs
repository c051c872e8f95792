namespace Lucent.Visualizer.Avs;

/// <summary>The line blend modes Set render mode picks from; the low byte of <see cref="AvsShared.LineBlendMode"/>.</summary>
public static class LineBlendModes
{
    public const int Replace = 0;
    public const int Add = 1;
    public const int Max = 2;
    public const int Avg = 3;
    public const int Sub1 = 4;
    public const int Sub2 = 5;
    public const int Mul = 6;
    public const int Adjustable = 7;
    public const int Xor = 8;
    public const int Minimum = 9;
}

/// <summary>The blend settings of effects that draw onto the frame: replace, add, half and half, or the line blend mode.</summary>
public static class AvsBlendModes
{
    public const int Add = 1;
    public const int Average = 2;
    public const int UseEffectBlendMode = 3;
}
