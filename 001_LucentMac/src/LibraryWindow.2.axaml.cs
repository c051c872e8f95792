using Avalonia.Controls;
using Avalonia.Interactivity;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

public partial class LibraryWindow : ToolWindow
{
}
