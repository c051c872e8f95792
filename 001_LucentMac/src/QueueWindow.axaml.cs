using Lucent.Mac.Windows;

namespace Lucent.Mac;

/// <summary>The queue window: the playlist being played, an online list view, and buttons to
/// sort the list, pick a playlist, add files or folders, clear the queue and hide the window.</summary>
public partial class QueueWindow : ToolWindow
{
}
