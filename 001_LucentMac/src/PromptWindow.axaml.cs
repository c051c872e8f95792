using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

/// <summary>
/// A small dialog with one text box, sitting inside the same rounded frame as the other windows.
/// </summary>
public partial class PromptWindow : Window
{
    private System.Func<string, string?>? _check;

    public PromptWindow()
    {
        InitializeComponent();
        Chrome.UseLucentFrame(this);
    }

    /// <summary>The typed string, trimmed, or null on cancel. check returns null when the input passes, or the
    /// reason otherwise, which the dialog shows in place of the hint. The dialog is shown over the owner's frame.</summary>
    public static async Task<string?> AskAsync(Window owner, string heading, string hint,
        string action, string initial = "", System.Func<string, string?>? check = null)
    {
        var prompt = new PromptWindow { _check = check };
        prompt.Heading.Text = heading;
        prompt.Hint.Text = hint;
        prompt.OkButton.Content = action;
        prompt.Answer.Text = initial;
        // Focus and selection wait for Opened, so typing replaces the initial text.
        prompt.Opened += (_, _) =>
        {
            prompt.Answer.Focus();
            prompt.Answer.SelectAll();
        };
        // A false or absent dialog result yields null, so the caller can tell cancel apart from an
        // empty string; the returned text is trimmed the same way Finish checked it.
        return await prompt.ShowDialog<bool>(SingleWindow.FrameOf(owner)) ? (prompt.Answer.Text ?? string.Empty).Trim() : null;
    }

    // Any failed check surfaces its reason where the hint was, in the accent, so a refusal is never silent.
    private void OnOk(object? sender, Avalonia.Interactivity.RoutedEventArgs? e) => Finish();

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs? e) => Close(false);

    private void OnAnswerKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Handled stops Enter and Escape from reaching the window, so each key acts once.
        if (e.Key == Key.Enter) { Finish(); e.Handled = true; }
        else if (e.Key == Key.Escape) { Close(false); e.Handled = true; }
    }

    // Finish is the one guarded Ok - the button and Enter both land here, so neither can hand an empty or
    // refused answer on to the caller.
    private void Finish()
    {
        var text = (Answer.Text ?? string.Empty).Trim();
        // Empty input is refused before the check runs, so check only ever sees a non-empty
        // trimmed string.
        var refusal = text.Length == 0 ? "Type a name first." : _check?.Invoke(text);
        // On refusal the dialog stays open, the hint is replaced by the reason in the accent
        // brush, and focus returns to the box so the user can retype.
        if (refusal is { } why) { Hint.Text = why; Hint.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush"); Answer.Focus(); return; }
        Close(true);
    }
}
