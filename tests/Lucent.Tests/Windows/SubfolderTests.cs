/*
 * Opens the subfolder prompt over a bare owner window, turns on its remember switch and presses
 * one answer, then checks the mode, the switch and the heading that the awaited task and prompt
 * give back.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Lucent.Mac;
using Lucent.Settings;
using Lucent.Tests.App;
using Xunit;

namespace Lucent.Tests.Windows;

public class SubfolderTests
{
    /// <summary>Adding a folder with folders inside asks how to list them; its buttons answer.</summary>
    [Fact]
    public void PromptAnswersWithTheButtonPressedAndTheSwitch()
    {
        var (mode, remember, heading) = HeadlessApp.Session.Dispatch<(LibrarySubfolders, bool, string?)>(async () =>
        {
            var owner = new Window();
            owner.Show();
            // Not awaited yet: RunJobs lets the prompt open first, and a fault is rethrown here
            // rather than left for the await.
            var asking = SubfolderWindow.AskAsync(owner, ["/music/Albums"]);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            if (asking.IsFaulted) throw asking.Exception!;
            // Single fails unless exactly one prompt is owned.
            var prompt = owner.OwnedWindows.OfType<SubfolderWindow>().Single();
            var heading = prompt.FindControl<TextBlock>("Heading")!.Text;
            prompt.FindControl<CheckBox>("RememberSwitch")!.IsChecked = true;
            var together = prompt.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "All in one folder"));
            together.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var (mode, remember) = await asking;
            owner.Close();
            return (mode, remember, heading);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.Equal(LibrarySubfolders.Together, mode);
        Assert.True(remember);
        // The heading names only the last part of the folder's path, in curly quotes.
        Assert.Equal("“Albums” has folders inside it", heading);
    }
}
