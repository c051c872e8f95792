namespace Lucent.Editor.Plugins;

/// <summary>Raised when a plugin cannot be loaded, or stops working while in use.</summary>
public sealed class PluginException : Exception
{
    /// <summary>
    /// Only a message; there is no inner exception.
    /// </summary>
    public PluginException(string message) : base(message)
    {
    }
}
