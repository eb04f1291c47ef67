/*
 * Code-behind for a banner control with a bool IsLoadingData dependency property that defaults to
 * false, plus a data-transfer handler that resets a ScrollViewer to the top.
 */
using System.Windows;
using System.Windows.Controls;

namespace CymeLio.Wpf.Views;

public partial class StateBanner
{
    public static readonly DependencyProperty IsLoadingDataProperty = DependencyProperty.Register(nameof(IsLoadingData), typeof(bool), typeof(StateBanner), new PropertyMetadata(false));
    public bool IsLoadingData
    {
        get => (bool)GetValue(IsLoadingDataProperty);
        set => SetValue(IsLoadingDataProperty, value);
    }

    public StateBanner()
    {
        InitializeComponent();
    }

    private void OnMessageUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
    {
        // Only a ScrollViewer sender is scrolled, so newly transferred message text shows from its
        // start; other senders are ignored.
        if (sender is ScrollViewer viewer)
        {
            viewer.ScrollToTop();
        }
    }
}
