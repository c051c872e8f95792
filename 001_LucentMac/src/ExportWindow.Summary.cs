using Avalonia.Controls;

namespace Lucent.Mac;

// The Convert dialog.
public partial class ExportWindow : Window
{
}
