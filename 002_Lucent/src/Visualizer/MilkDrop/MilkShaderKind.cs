/*
 * Two kinds of preset shader; Warp is first, so it is the default value.
 */
namespace Lucent.Visualizer.MilkDrop;

public enum MilkShaderKind { Warp, Composite }
