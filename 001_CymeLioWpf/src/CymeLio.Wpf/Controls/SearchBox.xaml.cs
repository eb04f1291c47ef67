/*
 * Search field whose Text binds two-way by default and which shows a placeholder; the clear button
 * and Escape both empty the text and return focus to the inner Input box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CymeLio.Wpf.Controls;

public partial class SearchBox : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(SearchBox),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(SearchBox),
            new PropertyMetadata("Tìm kiếm…"));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public SearchBox() => InitializeComponent();

    public void FocusInput() => Input.Focus();

    void OnClear(object sender, RoutedEventArgs e) => Clear();

    void Clear()
    {
        // SetCurrentValue keeps a binding on Text in place, whereas SetValue would replace it with
        // a local value.
        SetCurrentValue(TextProperty, string.Empty);
        Input.Focus();
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape on an already empty box is left unhandled so it can reach other handlers.
        if (e.Key != Key.Escape || string.IsNullOrEmpty(Text)) return;
        Clear();
        e.Handled = true;
    }
}
