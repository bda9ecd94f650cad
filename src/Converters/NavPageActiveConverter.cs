/*
 * Yields true when the bound string equals the converter parameter string, e.g. to mark the active
 * navigation page.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace ZenveVan.Mac.Converters;

public sealed class NavPageActiveConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var current = value as string;
        var expected = parameter as string;
        // The comparison is ordinal and case-sensitive, and a non-string value with a non-string
        // parameter gives null against null, which is true.
        return string.Equals(current, expected, StringComparison.Ordinal);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
