using System.Globalization;
using System.Text;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core;

/// <summary>
/// Общие события аналитики задач ассистента и перевод серверных кодов ошибок в текст для пользователя.
/// </summary>
public static class AssistantTaskAnalytics
{
    private const string FirstTaskOnceKey = "assistant_first_task_tracked";
    private const string FirstTaskEvent = "assistant_first_task";

    /// <summary>
    /// Первое событие задачи ассистента за всё время; повторные вызовы трекер отбрасывает по ключу.
    /// </summary>
    public static Task TrackFirstTaskOnceAsync(
        IProductAnalyticsTracker analytics,
        AssistantTaskType taskType,
        string client) =>
        analytics.TrackOnceAsync(FirstTaskOnceKey, FirstTaskEvent, new Dictionary<string, string>
        {
            ["task_type"] = ToSnakeCase(taskType.ToString()),
            ["client"] = client
        });

    public static Task TrackStartedAsync(
        IProductAnalyticsTracker analytics,
        string eventName,
        string taskType,
        string client,
        Dictionary<string, string>? extra = null)
    {
        var properties = BaseProperties(taskType, client);
        if (extra is not null)
        {
            foreach (var (key, value) in extra)
                properties[key] = value;
        }

        return analytics.TrackAsync(eventName, properties);
    }

    public static Task TrackFailedAsync(
        IProductAnalyticsTracker analytics,
        string eventName,
        string taskType,
        string client,
        string? error)
    {
        var properties = BaseProperties(taskType, client);
        properties["error"] = string.IsNullOrWhiteSpace(error) ? "unknown" : error;
        return analytics.TrackAsync(eventName, properties);
    }

    public static Task TrackCompletedAsync(
        IProductAnalyticsTracker analytics,
        string eventName,
        string taskType,
        string client,
        int chargedBallots,
        int durationMs)
    {
        var properties = BaseProperties(taskType, client);
        properties["charged_ballots"] = chargedBallots.ToString(CultureInfo.InvariantCulture);
        properties["duration_ms"] = durationMs.ToString(CultureInfo.InvariantCulture);
        return analytics.TrackAsync(eventName, properties);
    }

    /// <summary>Событие "assistant_export_{format}" после сохранения файла.</summary>
    public static Task TrackExportAsync(
        IProductAnalyticsTracker analytics,
        string taskType,
        string format,
        string client)
    {
        var properties = BaseProperties(taskType, client);
        properties["format"] = format;
        return analytics.TrackAsync($"assistant_export_{format}", properties);
    }

    /// <summary>Серверный код ошибки задачи → сообщение на русском; null и неизвестные коды дают общий текст.</summary>
    public static string MapCommonError(string? code) => code switch
    {
        "insufficient_balance" => "Недостаточно баллов.",
        "text_too_short" => "Текст слишком короткий (минимум 500 символов).",
        "text_too_long" => "Текст слишком длинный (максимум 100 000 символов).",
        "invalid_input" => "Некорректные входные данные. Проверьте заполненные поля.",
        "subscription_limit_reached" => "Лимит использования подписки исчерпан.",
        _ => "Не удалось выполнить задачу. Попробуйте ещё раз."
    };

    private static Dictionary<string, string> BaseProperties(string taskType, string client) => new()
    {
        ["task_type"] = taskType,
        ["client"] = client
    };

    /// <summary>DocumentAnalysis → document_analysis, как в событиях анализа документа.</summary>
    private static string ToSnakeCase(string name)
    {
        var sb = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (char.IsUpper(c))
            {
                if (i > 0)
                    sb.Append('_');
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}
