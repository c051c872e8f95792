using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Styling;
using Lucent.Mac.Windows;
using Avalonia.Markup.Xaml;

namespace Lucent.Mac;

public partial class MessageWindow : Window
{
    private MessageResult _result;
    private MessageResult _escape;

    public MessageWindow()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Shows a modal message with the given buttons. When the owner is missing or hidden, the box
    /// opens centered on screen instead. Closing without a choice returns the escape result.
    /// </summary>
    public static async Task<MessageResult> ShowAsync(Window owner, string text, string title = "Lucent",
        MessageButtons buttons = MessageButtons.Ok, MessageResult defaultResult = MessageResult.None)
    {
        var box = new MessageWindow { Title = title };
        box.Heading.Text = title;
        box.Body.Text = text;

        // Buttons from left to right; the last one is the default unless one is given.
        var choices = buttons switch
        {
            MessageButtons.OkCancel => new[] { MessageResult.Cancel, MessageResult.Ok },
            MessageButtons.YesNo => new[] { MessageResult.No, MessageResult.Yes },
            MessageButtons.YesNoCancel => new[] { MessageResult.Cancel, MessageResult.No, MessageResult.Yes },
            _ => new[] { MessageResult.Ok },
        };
        // Escape maps to Cancel when offered, otherwise to the leftmost button, so YesNo gives No
        // and Ok alone gives Ok.
        box._escape = Array.Exists(choices, c => c == MessageResult.Cancel) ? MessageResult.Cancel : choices[0];
        // A given default outside the shown choices highlights no button.
        var @default = defaultResult == MessageResult.None ? choices[^1] : defaultResult;
        foreach (var choice in choices)
        {
            var button = new Button
            {
                Content = choice.ToString(),
                Height = 32,
                Padding = new Thickness(16, 0),
                IsDefault = choice == @default,
                Theme = (ControlTheme)box.FindResource("PickerButton"),
            };
            // The default button carries the accent foreground.
            if (choice == @default)
            {
                button.SetResourceReference(TemplatedControl.ForegroundProperty, "AccentBrush");
            }
            // Each handler captures its own loop value, so every button reports its own choice.
            button.Click += (_, _) => { box._result = choice; box.Close(); };
            box.Buttons.Children.Add(button);
        }
        if (owner != null)
        {
            // The frame lookup runs before the visibility check, so a hidden modal parent whose
            // frame is shown still owns the box.
            owner = SingleWindow.FrameOf(owner); // modal parents resolve to the host frame
        }

        if (owner is { IsVisible: true })
        {
            await box.ShowDialog(owner);
        }
        else
        {
            // Show is not modal and returns at once, so waiting on Closed keeps the caller paused
            // until the box is dismissed, as ShowDialog would.
            var closed = new TaskCompletionSource();
            box.Closed += (_, _) => closed.TrySetResult();
            box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            box.Show();
            await closed.Task;
        }

        // A None result means no button or Escape set it, e.g. the window was closed from its
        // frame, so the escape answer is returned instead.
        return box._result == MessageResult.None ? box._escape : box._result;
    }

    /// <summary>
    /// Sets the result before closing, so the closed path does not see None.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _result = _escape;
            Close();
        }
    }
}

/// <summary>The button sets a message box can offer.</summary>
public enum MessageButtons
{
    Ok,
    OkCancel,
    YesNo,
    YesNoCancel,
}

/// <summary>The button a message box was answered with; None until one is pressed.</summary>
public enum MessageResult
{
    None,
    Ok,
    Cancel,
    Yes,
    No,
}
