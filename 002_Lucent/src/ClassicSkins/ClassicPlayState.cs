/*
 * Three playback states; Stopped is first, so it is the enum's default value.
 */
namespace Lucent.ClassicSkins;

public enum ClassicPlayState { Stopped, Playing, Paused }
