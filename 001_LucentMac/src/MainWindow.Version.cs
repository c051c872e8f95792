namespace Lucent.Mac;

public partial class MainWindow
{
    /// <summary>The version shown at start and in the About page.</summary>
    public static string Version => AppInfo.Version;
}
