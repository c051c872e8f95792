/*
 * Three channel requirements; Nothing is first, so it is the default zero value.
 */
namespace Lucent.Editor;

public enum EffectNeeds { Nothing, Stereo, Mono }
