namespace Lucent.Editor.Plugins;

/// A plugin discovered on disk, as the host reports it. Categories is the host's
/// '|'-separated category list.
public sealed record PluginInfo(string Path, string ClassId, string Name, string Vendor, string Version,
    string Categories);
