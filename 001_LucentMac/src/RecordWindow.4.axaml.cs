using Avalonia.Controls;

namespace Lucent.Mac;

public partial class RecordWindow : Window
{
}
