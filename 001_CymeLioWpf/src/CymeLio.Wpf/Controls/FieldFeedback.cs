/*
 * Shows the validation message of one named field under its input. It listens to the DataContext's
 * ViewModelBase and shows Error only while InvalidField equals Field, collapsing otherwise. When
 * IsReady changes and a message is visible, it moves focus to Target and announces itself to
 * screen readers as a polite live region. PropertyChangedEventManager keeps these subscriptions
 * weak.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using CymeLio.Presentation;

namespace CymeLio.Wpf.Controls;

public sealed class FieldFeedback : TextBlock
{
    public static readonly DependencyProperty TargetProperty = DependencyProperty
        .Register(nameof(Target), typeof(FrameworkElement), typeof(FieldFeedback));

    public FrameworkElement? Target
    {
        get => (FrameworkElement?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    public string Field { get; set; } = "";

    public FieldFeedback()
    {
        Visibility = Visibility.Collapsed;
        TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);
        DataContextChanged += OnContextChanged;
    }

    void OnContextChanged(object _, DependencyPropertyChangedEventArgs e)
    {
        // The empty property name subscribes to every property change. The old context is dropped
        // first, so a rebinding does not leave two sources updating the text.
        if (e.OldValue is ViewModelBase oldState) PropertyChangedEventManager.RemoveHandler(oldState, OnStateChanged, "");
        if (e.NewValue is ViewModelBase state) PropertyChangedEventManager.AddHandler(state, OnStateChanged, "");
        UpdateFeedback(false);
    }
    void OnStateChanged(object? _, PropertyChangedEventArgs e)
    {
        // Focus is requested only for IsReady notifications, so a change to Error or InvalidField
        // alone updates the text without stealing focus.
        if (e.PropertyName is nameof(ViewModelBase.InvalidField) or nameof(ViewModelBase.Error) or nameof(ViewModelBase.IsReady))
            UpdateFeedback(e.PropertyName == nameof(ViewModelBase.IsReady));
    }

    void UpdateFeedback(bool focus)
    {
        // Example: with Field "Email" and InvalidField "Email" the Error text shows; with
        // InvalidField "Name", or a context that is not a ViewModelBase, the message is empty and
        // the block collapses.
        var message = DataContext is ViewModelBase state && state.InvalidField == Field ? state.Error : "";
        Text = message;
        Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        // Focus is deferred to Input priority so it runs after the visibility change. The callback
        // rechecks this block's visibility and that Target is visible and enabled, since either
        // may change before it runs.
        if (focus && Visibility == Visibility.Visible && DataContext is ViewModelBase { IsReady: true })
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (!IsVisible || Target is not { IsVisible: true, IsEnabled: true } field) return;
                field.BringIntoView();
                field.Focus();
                // The live-region event is raised only when some automation client listens,
                // creating a peer if none exists yet.
                if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
                    (UIElementAutomationPeer.FromElement(this) ?? UIElementAutomationPeer.CreatePeerForElement(this))?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            });
    }
}
