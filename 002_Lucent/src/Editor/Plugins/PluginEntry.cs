namespace Lucent.Editor.Plugins;

/// One row of the picker, with the resolution already done: the plugin, its type,
/// whether that type was chosen by the user, and whether it is a favourite.
public sealed record PluginEntry(PluginInfo Plugin, string Type, bool TypeIsChosen,
    bool IsFavorite)
{
    /// The vendor, or a stand-in where the plugin reports none.
    public string Maker
        => string.IsNullOrWhiteSpace(Plugin.Vendor) ? "Unknown maker" : Plugin.Vendor.Trim();
}
