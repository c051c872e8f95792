using Lucent.Mac.Windows;

namespace Lucent.Mac;

public partial class VisualizerWindow : ToolWindow
{
}
