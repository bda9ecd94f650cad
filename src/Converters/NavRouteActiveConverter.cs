/*
 * Yields true when the bound AppRoute equals the converter parameter, given either as an AppRoute
 * or as its name in text.
 */
using System.Globalization;
using ZENVEVAN.Core.Navigation;
using Avalonia.Data.Converters;

namespace ZenveVan.Mac.Converters;

public sealed class NavRouteActiveConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is not an AppRoute, null included, is never active.
        if (value is not AppRoute current)
            return false;

        if (parameter is AppRoute expected)
            return current == expected;

        // The name is parsed ignoring case, and Enum.TryParse also accepts numeric text.
        if (parameter is string text && Enum.TryParse<AppRoute>(text, ignoreCase: true, out var route))
            return current == route;

        return false;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
