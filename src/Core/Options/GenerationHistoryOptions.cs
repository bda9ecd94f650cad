namespace ZENVEVAN.Core.Options;

/// <summary>Секция "GenerationHistory".</summary>
public sealed class GenerationHistoryOptions
{
    /// <summary>Срок хранения генераций в днях; ≤ 0 — значение по умолчанию.</summary>
    public int RetentionDays { get; set; }
}
