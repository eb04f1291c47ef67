/*
 * An Expander that opens when it is at least 1100 wide and its window at least 950 tall, and
 * closes when either falls below. It rechecks on its own size changes and its window's. It acts
 * only when that mode flips, so a user's toggle survives ordinary resizes.
 */
using System.Windows;
using System.Windows.Controls;

namespace CymeLio.Wpf.Controls;

public sealed class ResponsiveExpander : Expander
{
    /// <summary>
    /// Null until the first check, so the first evaluation always applies a state.
    /// </summary>
    bool? _wasWide;
    Window? _window;

    public ResponsiveExpander()
    {
        SizeChanged += (_, _) => UpdateLayoutMode();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        _window = Window.GetWindow(this);
        if (_window is not null) _window.SizeChanged += OnWindowSizeChanged;
        UpdateLayoutMode();
    }

    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unhooks from the window on unload so the window no longer calls this control.
        if (_window is not null) _window.SizeChanged -= OnWindowSizeChanged;
        _window = null;
    }

    void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateLayoutMode();
    }

    void UpdateLayoutMode()
    {
        var wide = ActualWidth >= 1100 &&
                   (_window ?? Window.GetWindow(this)) is { ActualHeight: >= 950 };
        if (wide == _wasWide) return;
        _wasWide = wide;
        // SetCurrentValue retains a user's explicit toggle until the breakpoint itself changes.
        SetCurrentValue(IsExpandedProperty, wide);
    }
}
