/*
 * Two one-way binding converters turn an assistant task type or session status enum into a display
 * label through static helpers on AssistantHistoryViewModel; any other value, null included,
 * becomes an empty string.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using ZENVEVAN.Core.Models.Assistant;
using ZenveVan.Mac.ViewModels;

namespace ZenveVan.Mac.Converters;

/// <summary>Название типа задачи на русском.</summary>
public sealed class AssistantTaskTypeLabelConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is AssistantTaskType taskType)
            return AssistantHistoryViewModel.GetTaskLabel(taskType);
        return string.Empty;
    }

    /// <summary>
    /// Only source-to-view binding is supported, so a two-way binding would fail here.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Подпись статуса сессии Ассистента на русском.</summary>
public sealed class AssistantSessionStatusLabelConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is AssistantSessionStatus status)
            return AssistantHistoryViewModel.GetStatusLabel(status);
        return string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
