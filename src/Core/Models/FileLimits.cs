namespace ZENVEVAN.Core.Models;

/// <summary>Ограничения на прикрепляемые файлы (секция конфигурации "FileLimits").</summary>
public sealed class FileLimits
{
    public int MaxFiles { get; set; } = 10;

    public long MaxTotalSizeBytes { get; set; } = 50L * 1024 * 1024;

    /// <summary>Расширения с точкой (".pdf"); пустой список разрешает любой тип.</summary>
    public string[] AllowedExtensions { get; set; } = [];
}
