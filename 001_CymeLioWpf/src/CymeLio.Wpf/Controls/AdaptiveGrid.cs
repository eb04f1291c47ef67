/*
 * Places the non-collapsed children in a row-major grid of equal-width columns whose count depends
 * on the width, minimum column width, gap, column cap and child count. Measure and arrange each
 * recompute that count from their own width, and measure also keeps it in ActualColumns.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace CymeLio.Wpf.Controls;
/// <summary>Lays out visible children in equal-width columns, row by row; each row is as tall as its tallest child.</summary>
public sealed class AdaptiveGrid : Panel {
	/// <summary>
	/// The validators reject non-finite or non-positive widths, zero or negative column caps and
	/// negative gaps, so the divisor in Columns stays positive.
	/// </summary>
	public static readonly DependencyProperty MinimumColumnWidthProperty = DependencyProperty.Register(
		nameof(MinimumColumnWidth), typeof(double), typeof(AdaptiveGrid),
		new FrameworkPropertyMetadata(320d, FrameworkPropertyMetadataOptions.AffectsMeasure),
		value => value is double width && double.IsFinite(width) && width > 0);
	public double MinimumColumnWidth { get => (double)GetValue(MinimumColumnWidthProperty); set => SetValue(MinimumColumnWidthProperty, value); }
	public static readonly DependencyProperty MaximumColumnsProperty = DependencyProperty.Register(
		nameof(MaximumColumns), typeof(int), typeof(AdaptiveGrid),
		new FrameworkPropertyMetadata(2, FrameworkPropertyMetadataOptions.AffectsMeasure), value => value is int columns && columns > 0);
	public int MaximumColumns { get => (int)GetValue(MaximumColumnsProperty); set => SetValue(MaximumColumnsProperty, value); }
	public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
		nameof(Gap), typeof(double), typeof(AdaptiveGrid),
		new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure),
		value => value is double gap && double.IsFinite(gap) && gap >= 0);
	public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }
	/// <summary>The number of columns from the last measure pass.</summary>
	public int ActualColumns { get; private set; } = 1;
	/// <summary>
	/// Counts how many minimum-width columns and their gaps fit, clamped to between one and the
	/// smaller of MaximumColumns and the child count; width 700, gap 16, minimum 320 gives
	/// floor(716 / 336) = 2.
	/// </summary>
	private int Columns(double width, int childCount) {
		if (!double.IsFinite(width)) return 1;
		return Math.Clamp((int)Math.Floor((width + Gap) / (MinimumColumnWidth + Gap)), 1, Math.Max(1, Math.Min(MaximumColumns, childCount)));
	}
	protected override Size MeasureOverride(Size availableSize) {
		UIElement[] children = InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToArray();
		ActualColumns = Columns(availableSize.Width, children.Length);
		// Space left after the gaps is split evenly: 700 over two columns with gap 16 gives 342
		// each; an unbounded width measures at MinimumColumnWidth.
		double width = double.IsFinite(availableSize.Width) ? Math.Max(0, (availableSize.Width - Gap * (ActualColumns - 1)) / ActualColumns) : MinimumColumnWidth;
		double total = 0;
		for (int start = 0; start < children.Length; start += ActualColumns) {
			double rowHeight = 0;
			for (int column = 0; column < ActualColumns && start + column < children.Length; column++) {
				UIElement child = children[start + column];
				child.Measure(new Size(width, double.PositiveInfinity));
				rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
			}
			// Only rows after the first add a gap, so n rows carry n - 1 gaps.
			total += rowHeight + (start > 0 ? Gap : 0);
		}
		// An unbounded width makes the grid request a single MinimumColumnWidth column.
		return new Size(double.IsFinite(availableSize.Width) ? availableSize.Width : width, total);
	}
	protected override Size ArrangeOverride(Size finalSize) {
		UIElement[] children = InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToArray();
		int columns = Columns(finalSize.Width, children.Length);
		double width = Math.Max(0, (finalSize.Width - Gap * (columns - 1)) / columns), top = 0;
		for (int start = 0; start < children.Length; start += columns) {
			// Row height is the tallest desired height in the row, as in measure, while each child
			// keeps its own height.
			double rowHeight = children.Skip(start).Take(columns).Max(child => child.DesiredSize.Height);
			for (int column = 0; column < columns && start + column < children.Length; column++) {
				UIElement child = children[start + column];
				child.Arrange(new Rect(column * (width + Gap), top, width, child.DesiredSize.Height));
			}
			top += rowHeight + Gap;
		}
		return finalSize;
	}
}
