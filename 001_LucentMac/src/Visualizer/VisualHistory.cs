namespace Lucent.Visualizer;

/// <summary>
/// The visuals shown so far, newest last, so Previous can go back through them.
/// </summary>
public sealed class VisualHistory
{
    private readonly List<string> _shown = new();

    /// <summary>Records a visual as shown; showing the one already newest adds nothing.</summary>
    public void Shown(string name)
    {
        if (_shown.Count > 0 && string.Equals(_shown[^1], name, StringComparison.OrdinalIgnoreCase))
            return;
        _shown.Add(name);
    }

    /// <summary>
    /// The visual shown before the current one that can still be shown, or null when there is
    /// none. Going back forgets the visuals passed over, so the one returned becomes the newest;
    /// with nothing to go back to, the history stays as it was.
    /// </summary>
    public string? Back(Func<string, bool> canShow)
    {
        for (int i = _shown.Count - 2; i >= 0; i--)
        {
            if (!canShow(_shown[i])) continue;
            _shown.RemoveRange(i + 1, _shown.Count - i - 1);
            return _shown[i];
        }
        return null;
    }
}
