/*
 * Limits the activation code box to six ASCII letters or digits. Typed text and pasted text both
 * pass through CanInsert. Pasted text is trimmed and uppercased, and drag-and-drop is refused.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CymeLio.Wpf.Views;

public partial class ActivationView : UserControl
{
    /// <summary>Initializes the activation view.</summary>
    public ActivationView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (CodeInput.IsEnabled)
        {
            CodeInput.Focus();
        }
    }

    private void OnCodeInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !CanInsert(e.Text);
    }

    private void OnCodePasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.IsDragDrop || e.DataObject.GetData(DataFormats.UnicodeText) is not string text ||
            !CanInsert(text.Trim()))
        {
            e.CancelCommand();
            return;
        }
        e.DataObject = new DataObject(DataFormats.UnicodeText, text.Trim().ToUpperInvariant());
        e.FormatToApply = DataFormats.UnicodeText;
    }

    private bool CanInsert(string text)
    {
        // The selection is subtracted because the insert replaces it. For example, text "AB12"
        // with "12" selected plus a paste of "XYZ" gives 4 - 2 + 3 = 5, so it is allowed.
        return text.Length > 0 && text.All(char.IsAsciiLetterOrDigit) &&
            CodeInput.Text.Length - CodeInput.SelectionLength + text.Length <= 6;
    }
}
