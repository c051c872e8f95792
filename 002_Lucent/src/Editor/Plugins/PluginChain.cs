namespace Lucent.Editor.Plugins;

/// <summary>One plugin in a chain, with whether the musician switched it off to hear the difference.</summary>
public sealed class ChainSlot
{
    /// <summary>
    /// Volatile because the bypass can be flipped from the interface while audio code reads it on
    /// another thread.
    /// </summary>
    private volatile bool _bypassed;

    public ChainSlot(PluginInfo plugin, PluginHost host)
    {
        Plugin = plugin;
        Host = host;
    }

    public PluginInfo Plugin { get; }
    public PluginHost Host { get; }

    /// <summary>A bypassed plugin is still open, so switching it back on costs nothing.</summary>
    public bool IsBypassed
    {
        get => _bypassed;
        set => _bypassed = value;
    }

    /// <summary>
    /// With no vendor the title is the plugin's name alone, without a dangling separator.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Plugin.Vendor) ? Host.Name : $"{Host.Name}  ·  {Plugin.Vendor}";
}

/// <summary>The plugins a segment is sent through, in the order they are used.</summary>
public sealed class PluginChain
{
    private readonly List<ChainSlot> _slots = [];

    public IReadOnlyList<ChainSlot> Slots => _slots;
    public int Count => _slots.Count;

    /// <summary>The plugins that will actually be used, in order.</summary>
    public IReadOnlyList<PluginHost> ActiveHosts =>
        [.. _slots.Where(s => !s.IsBypassed && !s.Host.IsGone).Select(s => s.Host)];

    public void Add(ChainSlot slot) => _slots.Add(slot);

    public ChainSlot RemoveAt(int index)
    {
        var slot = _slots[index];
        _slots.RemoveAt(index);
        return slot;
    }

    public void Move(int from, int to)
    {
        // Clamped first so an out-of-range target moves to the nearest end; an empty chain clamps
        // to -1 and the from check then returns.
        to = Math.Clamp(to, 0, _slots.Count - 1);
        if (from == to || from < 0 || from >= _slots.Count)
        {
            return;
        }
        var slot = _slots[from];
        _slots.RemoveAt(from);
        _slots.Insert(to, slot);
    }

    /// <summary>Empties the chain. The removed slots are returned to tidy up rather than disposed here.</summary>
    public IReadOnlyList<ChainSlot> Clear()
    {
        var removed = _slots.ToList();
        _slots.Clear();
        return removed;
    }

    /// <summary>Takes out the plugins that have stopped running. Returned to tidy up like a removed slot.</summary>
    public IReadOnlyList<ChainSlot> RemoveGone()
    {
        // Taken before removing, because RemoveAll does not hand back what it took out.
        var removed = _slots.Where(s => s.Host.IsGone).ToList();
        _slots.RemoveAll(s => s.Host.IsGone);
        return removed;
    }

    /// <summary>Everything about this chain that a preset carries: what the plugins are, in what order, switched
    /// which way, and each plugin's own settings.</summary>
    public static ChainPreset ToPreset(string name, IReadOnlyList<ChainSlot> slots)
    {
        var preset = new ChainPreset { Name = name };
        foreach (var slot in slots)
        {
            byte[]? settings = null;
            if (!slot.Host.IsGone)
            {
                try
                {
                    // Gone plugins and ones that fail here are both saved with null settings, so
                    // the preset restores them with defaults.
                    settings = slot.Host.GetSettings();
                }
                catch (PluginException)
                {
                    // A plugin whose settings cannot be saved keeps its place in the chain; only its settings are
                    // lost, and that is better than a preset that quietly drops a plugin.
                }
            }
            preset.Plugins.Add(new ChainPresetPlugin
            {
                Name = slot.Plugin.Name,
                Vendor = slot.Plugin.Vendor,
                ClassId = slot.Plugin.ClassId,
                // A VST3 plugin on Windows is a folder ending in .vst3, and its file name is the same on every
                // machine, so it is what names it when the plugin cannot be put back from its path.
                FileName = Path.GetFileName(Path.TrimEndingDirectorySeparator(slot.Plugin.Path)),
                Bypassed = slot.IsBypassed,
                Settings = settings == null ? null : Convert.ToBase64String(settings),
            });
        }
        return preset;
    }
}
