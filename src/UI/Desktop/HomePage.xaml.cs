using System.Globalization;
using System.Windows.Data;

namespace UI.Desktop;

/// <summary>Negates a boolean in both directions; anything that is not a boolean becomes false.</summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool flag ? !flag : false;
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool flag ? !flag : false;
}
