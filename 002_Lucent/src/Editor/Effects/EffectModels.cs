namespace Lucent.Editor.Effects;

/// <summary>Which way a fade runs.</summary>
public enum FadeDirection { In, Out }

/// <summary>What a normalize effect scales the block to: a sample peak or its loudness.</summary>
public enum NormalizeTarget { Peak, Loudness }
