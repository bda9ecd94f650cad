namespace ZENVEVAN.Core.Utilities;

/// <summary>Срок хранения истории генераций на сервере, в днях.</summary>
public static class GenerationHistoryRetention
{
    private const int DefaultDays = 30;

    /// <summary>Незаданное или неположительное значение заменяется сроком по умолчанию (30 дней).</summary>
    public static int NormalizeDays(int days) => days > 0 ? days : DefaultDays;
}
