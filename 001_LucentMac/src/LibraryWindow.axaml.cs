using Lucent.Mac.Windows;

namespace Lucent.Mac;

public partial class LibraryWindow : ToolWindow
{
}
