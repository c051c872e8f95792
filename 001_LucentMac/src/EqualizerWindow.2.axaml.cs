using Avalonia.Controls;

namespace Lucent.Mac;

public partial class EqualizerWindow : Window
{
}
