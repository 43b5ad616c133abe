/*
 * Builds a fixed-width modal dialog in code: a wrapped message sits above a right-aligned row with
 * an optional cancel button and a confirm button. Each button closes the window with its own
 * result, true for confirm and false for cancel. ConfirmAsync compares the dialog result with
 * true, so closing the window any other way, which yields null, counts as not confirmed.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Calsara.Helpers;
using Calsara.Localization;

namespace Calsara.Controls;

/// <summary>A small notice or confirmation: a text and one or two buttons.</summary>
public sealed class MessageDialog : Window
{
    public MessageDialog(string title, string message, string confirm, string? cancel = null)
    {
        Title = title;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ThemeManager.RegisterWorkspace(this);
        // The background is bound rather than set, so it follows the theme resource when that
        // resource changes.
        Bind(BackgroundProperty, this.GetResourceObservable("CALSARA-BgBrush"));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Cancel is added first so it sits to the left of confirm.
        if (cancel is not null)
            buttons.Children.Add(Button(cancel, false));
        buttons.Children.Add(Button(confirm, true));
        Content = new StackPanel
        {
            Margin = new(20),
            Spacing = 16,
            Children = { new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, buttons }
        };
    }

    private Button Button(string text, bool result)
    {
        // Confirm is the default button for Enter, and cancel is the cancel button for Escape.
        var button = new Button { Content = text, IsDefault = result, IsCancel = !result };
        button.Click += (_, _) => Close(result);
        return button;
    }

    /// <summary>A notice with ErrorTitle and Close.</summary>
    public static MessageDialog Notice(string message) =>
        new(Localizer.Instance["ErrorTitle"], message, Localizer.Instance["Close"]);

    /// <summary>True when the user chose confirm.</summary>
    public static async Task<bool> ConfirmAsync(Window owner, string title, string message, string confirm) =>
        await new MessageDialog(title, message, confirm, Localizer.Instance["Cancel"]).ShowDialog<bool?>(owner) == true;
}
