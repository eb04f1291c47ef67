/*
 * Badge control with two bindable dependency properties, a Text that defaults to empty and an
 * IsWarning flag that defaults to false; the code here only registers them and loads the XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace CymeLio.Wpf.Controls;

public partial class StatusBadge : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(StatusBadge), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty IsWarningProperty =
        DependencyProperty.Register(nameof(IsWarning), typeof(bool), typeof(StatusBadge), new PropertyMetadata(false));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public bool IsWarning
    {
        get => (bool)GetValue(IsWarningProperty);
        set => SetValue(IsWarningProperty, value);
    }

    public StatusBadge() => InitializeComponent();
}
