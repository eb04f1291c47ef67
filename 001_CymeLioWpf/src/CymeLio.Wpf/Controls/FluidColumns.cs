/*
 * Attached properties that let a GridView's weighted columns share the free width of a ListView.
 * Setting Enabled on a ListView hooks Loaded and SizeChanged, and both call Resize; on any other
 * element type Enabled does nothing. Resize gives each column with positive Weight its Minimum,
 * then spreads the leftover width in proportion to the weights. Each column is capped at its
 * Maximum, and whatever capped columns cannot take goes to the rest. Columns with zero Weight keep
 * their own width and count as fixed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CymeLio.Wpf.Controls;

public static class FluidColumns
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled",
        typeof(bool),
        typeof(FluidColumns),
        new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// The default of zero marks a column as fixed; only positive weights take part in sharing.
    /// </summary>
    public static readonly DependencyProperty WeightProperty = DependencyProperty.RegisterAttached(
        "Weight",
        typeof(double),
        typeof(FluidColumns),
        new PropertyMetadata(0d));

    /// <summary>
    /// A weighted column that sets no minimum starts at 160.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.RegisterAttached(
        "Minimum",
        typeof(double),
        typeof(FluidColumns),
        new PropertyMetadata(160d));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.RegisterAttached(
        "Maximum",
        typeof(double),
        typeof(FluidColumns),
        new PropertyMetadata(double.PositiveInfinity));

    public static bool GetEnabled(DependencyObject target)
    {
        return (bool)target.GetValue(EnabledProperty);
    }

    public static void SetEnabled(DependencyObject target, bool value)
    {
        target.SetValue(EnabledProperty, value);
    }

    public static double GetWeight(DependencyObject target)
    {
        return (double)target.GetValue(WeightProperty);
    }

    public static void SetWeight(DependencyObject target, double value)
    {
        target.SetValue(WeightProperty, value);
    }

    public static double GetMinimum(DependencyObject target)
    {
        return (double)target.GetValue(MinimumProperty);
    }

    public static void SetMinimum(DependencyObject target, double value)
    {
        target.SetValue(MinimumProperty, value);
    }

    public static double GetMaximum(DependencyObject target)
    {
        return (double)target.GetValue(MaximumProperty);
    }

    public static void SetMaximum(DependencyObject target, double value)
    {
        target.SetValue(MaximumProperty, value);
    }

    private static void OnEnabledChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not ListView list)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            list.Loaded += OnLoaded;
            list.SizeChanged += OnSizeChanged;
            return;
        }

        // Setting Enabled to false detaches the handlers added above.
        list.Loaded -= OnLoaded;
        list.SizeChanged -= OnSizeChanged;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        Resize((ListView)sender);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        Resize((ListView)sender);
    }

    internal static void Resize(ListView list)
    {
        if (list.View is not GridView grid)
        {
            return;
        }

        var flexible = grid.Columns.Where(column => GetWeight(column) > 0).ToArray();
        // Auto-width columns (Width NaN) count with their current rendered width.
        var fixedWidth = grid.Columns
            .Except(flexible)
            .Sum(column => double.IsNaN(column.Width) ? column.ActualWidth : column.Width);
        // The vertical scrollbar width and a further 14 units are kept free of columns.
        var available = list.ActualWidth - fixedWidth - SystemParameters.VerticalScrollBarWidth - 14;
        if (flexible.Length == 0)
        {
            return;
        }

        var widths = flexible.ToDictionary(column => column, GetMinimum);
        // If the minimums already exceed the available width, remaining is 0 and every weighted
        // column stays at its minimum. Example: an 800-wide list with 200 fixed and a 17-wide
        // scrollbar gives 569 available; two columns at minimum 160 leave 249 to share.
        var remaining = Math.Max(0, available - widths.Values.Sum());
        var open = flexible.ToList();
        while (remaining > 0.5 && open.Count > 0)
        {
            var weight = open.Sum(GetWeight);
            var assigned = 0d;
            foreach (var column in open)
            {
                // Each pass shares what remains by weight among open columns. Example: weights 1
                // and 2 with 249 left give 83 and 166. If the second has Maximum 300 it takes only
                // 140, so 26 stays over, and the next pass gives it all to the first column, which
                // ends at 269.
                var add = Math.Min(remaining * GetWeight(column) / weight, Math.Max(0, GetMaximum(column) - widths[column]));
                widths[column] += add;
                assigned += add;
            }

            remaining -= assigned;
            // Columns within half a unit of their Maximum drop out. A pass that assigns less than
            // half a unit also ends the loop, so rounding leftovers cannot keep it spinning.
            open.RemoveAll(column => widths[column] >= GetMaximum(column) - 0.5);
            if (assigned < 0.5)
            {
                break;
            }
        }

        foreach (var column in flexible)
        {
            // Widths are written only when unset or off by more than half a unit, skipping
            // needless changes.
            if (double.IsNaN(column.Width) || Math.Abs(column.Width - widths[column]) > 0.5)
            {
                column.Width = widths[column];
            }
        }
    }
}
