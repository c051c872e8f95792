/*
 * Helpers open a dialog over a throwaway owner window on the headless UI thread, press one of its
 * buttons and await its answer. The two tests use them on the message box and the text prompt.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Lucent.Mac;
using Lucent.Tests.App;
using Xunit;

namespace Lucent.Tests.Windows;

public class MessageWindowTests
{
    /// <summary>On the UI thread, opens over a shown owner, finds the dialog the call opened and presses one of its buttons.</summary>
    internal static T Answer<T>(Func<Window, Task<T>> ask, Action<Window> press) =>
        HeadlessApp.Session.Dispatch(() => Answered(ask, press), CancellationToken.None).GetAwaiter().GetResult();

    private static async Task<T> Answered<T>(Func<Window, Task<T>> ask, Action<Window> press)
    {
        var owner = new Window();
        owner.Show();
        // The dialog's task is started but not awaited, so the loop below can wait for the dialog
        // to appear among the owner's windows and press it; awaiting it here would never finish.
        var answer = ask(owner);
        while (owner.OwnedWindows.Count == 0) await Task.Delay(10);
        press(owner.OwnedWindows[0]);
        var result = await answer;
        owner.Close();
        return result;
    }

    internal static void Click(Window window, Func<Button, bool> which) =>
        window.GetLogicalDescendants().OfType<Button>().First(which).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public void MessageAnswersWithTheButtonPressed()
    {
        var result = Answer(
            owner => MessageWindow.ShowAsync(owner, "Keep the edits?", "Lucent", MessageButtons.YesNoCancel),
            box => Click(box, b => Equals(b.Content, "No")));
        Assert.Equal(MessageResult.No, result);
    }

    [Fact]
    public void PromptRefusesEmptyThenAnswersTrimmed()
    {
        var result = Answer(
            owner => PromptWindow.AskAsync(owner, "New playlist", "Name it", "Create"),
            prompt =>
            {
                // Pressed with the box still empty, the prompt is expected to stay open; the
                // padded name typed next is expected back trimmed.
                Click(prompt, b => Equals(b.Content, "Create"));
                Assert.True(prompt.IsVisible);
                prompt.FindControl<TextBox>("Answer")!.Text = "  Road trip ";
                Click(prompt, b => Equals(b.Content, "Create"));
            });
        Assert.Equal("Road trip", result);
    }
}
