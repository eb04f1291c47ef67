using System.Globalization;
using System.Windows.Data;

namespace CymeLio.Wpf.Controls;

/// <summary>
/// Translates a column band's external width into its content width,
/// leaving 20px for margins; a non-finite width gives 220.
/// </summary>
public sealed class ColumnContentWidthConverter : IValueConverter {
	public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
		value is double width && double.IsFinite(width) ? Math.Max(0, width - 20) : 220d;
	public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
		throw new NotSupportedException();
}
