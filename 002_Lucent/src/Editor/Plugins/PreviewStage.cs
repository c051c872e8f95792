namespace Lucent.Editor.Plugins;

/// <summary>
/// One plugin in a preview chain: its host, the generation the preview belongs to, and
/// optionally whether it is bypassed right now.
/// </summary>
public sealed record PreviewStage(PluginHost Host, int Generation, Func<bool>? IsBypassed = null);
