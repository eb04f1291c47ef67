/*
 * A month selector. A button opens a popup calendar in year view; picking a month writes the first
 * day of that month to Value, closes the popup and returns focus to the button. The label shows
 * Value formatted through PayrollMonth and is refreshed whenever Value changes. Escape or the
 * close handler also dismisses the popup without changing Value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CymeLio.Wpf.Reports;

namespace CymeLio.Wpf.Controls;

public partial class MonthPicker : UserControl
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value),
        typeof(DateTime),
        typeof(MonthPicker),
        new FrameworkPropertyMetadata(DateTime.Today, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ValueChanged));

    public DateTime Value
    {
        get => (DateTime)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public MonthPicker()
    {
        InitializeComponent();
        // The default Value does not raise ValueChanged, so the label is filled here once the
        // named parts exist.
        UpdateLabel();
    }

    static void ValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        ((MonthPicker)sender).UpdateLabel();
    }

    void UpdateLabel()
    {
        // Guards against calls made before the named parts are created.
        if (Label is not null)
        {
            Label.Text = PayrollMonth.From(Value).ToString();
        }
    }

    void OpenCalendar(object sender, RoutedEventArgs e)
    {
        MonthCalendar.DisplayDate = Value;
        MonthCalendar.DisplayMode = CalendarMode.Year;
        MonthPopup.IsOpen = true;
    }

    void ModeChanged(object sender, CalendarModeChangedEventArgs e)
    {
        // Picking a month in year view switches the calendar to month view, and that switch is
        // taken as the selection; any day of a month becomes the 1st of that month.
        if (e.NewMode != CalendarMode.Month || !MonthPopup.IsOpen) return;
        // SetCurrentValue keeps any binding on Value in place.
        SetCurrentValue(ValueProperty, new DateTime(MonthCalendar.DisplayDate.Year, MonthCalendar.DisplayDate.Month, 1));
        CloseCalendar();
    }

    void OnCalendarOpened(object? sender, EventArgs e)
    {
        // Focus is deferred until the popup has opened so keyboard input reaches the calendar.
        Dispatcher.BeginInvoke(() => { if (MonthPopup.IsOpen) MonthCalendar.Focus(); }, System.Windows.Threading.DispatcherPriority.Input);
    }
    void OnCalendarKeyDown(object sender, KeyEventArgs e)
    {
        if (!MonthPopup.IsOpen || e.Key != Key.Escape) return;
        e.Handled = true;
        CloseCalendar();
    }

    void OnCloseCalendar(object sender, RoutedEventArgs e) => CloseCalendar();

    void CloseCalendar()
    {
        MonthPopup.IsOpen = false;
        MonthButton.Focus();
    }
}
