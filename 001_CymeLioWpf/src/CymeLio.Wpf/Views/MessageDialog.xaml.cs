/*
 * Modal message or confirmation dialog. The constructor fills the text, chooses the buttons,
 * default button and tone badge. OnLoaded sizes and centers the window against its owner, then
 * focuses a button. The accept and cancel handlers record the choice in Accepted and DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.Views;

public partial class MessageDialog : DialogWindow
{
    public bool Accepted { get; private set; }
    public bool IsConfirmation { get; }

    /// <summary>
    /// Creates a confirm (two actions) or message (one action) dialog.
    /// </summary>
    public MessageDialog(string title, string message, string accept = "Đóng", string? cancel = null,
        DialogTone tone = DialogTone.Information)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        AcceptAction.Content = accept;
        CancelAction.Content = cancel;
        // A null cancel label gives a single-action message. Any non-null label, even an empty
        // one, makes it a confirmation.
        IsConfirmation = cancel is not null;
        CancelAction.Visibility = IsConfirmation ? Visibility.Visible : Visibility.Collapsed;
        CloseAction.Visibility = CancelAction.Visibility;
        // In confirmations Enter triggers Cancel rather than Accept. Single-action dialogs accept
        // on Enter.
        CancelAction.IsDefault = IsConfirmation;
        AcceptAction.IsDefault = !IsConfirmation;

        if (IsConfirmation)
        {
            AcceptAction.SetResourceReference(StyleProperty,
                tone == DialogTone.Destructive ? "DialogDangerButton" : "DialogButton");
        }

        // Warning, Destructive and Error show "!". Other tones show "?" for confirmations and "i"
        // otherwise.
        ToneGlyph.Text = tone is DialogTone.Warning or DialogTone.Destructive or DialogTone.Error
            ? "!"
            : IsConfirmation ? "?" : "i";
        if (tone is DialogTone.Destructive or DialogTone.Error)
        {
            ToneBadge.SetResourceReference(Border.BackgroundProperty, "DangerSurface");
            ToneGlyph.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
        }
        else if (tone == DialogTone.Warning)
        {
            ToneBadge.SetResourceReference(Border.BackgroundProperty, "WarningSurface");
            ToneGlyph.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Constrain the phrase width before the window is measured, while retaining the
        // explicit bound necessary when the parent window is smaller than the dialog.
        var area = DesktopDialogLayout.DialogArea(Owner);
        // Leaves 16 pixels on each side of the owner's area, and Math.Max keeps the bound at least
        // 1 on tiny areas. Example: an 800-wide area gives MaxWidth 768 and Width 540.
        MaxWidth = Math.Max(1, area.Width - 32);
        MaxHeight = Math.Max(1, area.Height - 32);
        // Lowers MinWidth when needed so it never exceeds MaxWidth.
        MinWidth = Math.Min(MinWidth, MaxWidth);
        Width = Math.Min(540, MaxWidth);
        // Forces layout now so Center works with the final size.
        UpdateLayout();
        DesktopDialogLayout.Center(this);

        if (IsConfirmation)
        {
            CancelAction.Focus();
        }
        else
        {
            AcceptAction.Focus();
        }
    }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        DialogResult = false;
    }
}
