using Avalonia.Controls;
using Lucent.Mac;
using Lucent.Tests.App;
using Xunit;

namespace Lucent.Tests.Windows;

public class ImportWindowTests
{
    /// <summary>The import window opens with a row and a button for each player it imports from.</summary>
    [Fact]
    public void ImportWindowOffersEachSource()
    {
        var buttons = HeadlessApp.Session.Dispatch(() =>
        {
            var window = new ImportWindow();
            window.Show();
            var buttons = window.FindControl<StackPanel>("Sources")!.Children.OfType<DockPanel>()
                .SelectMany(row => row.Children.OfType<Button>()).Count();
            window.Close();
            return buttons;
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.True(buttons >= 5);
    }
}
