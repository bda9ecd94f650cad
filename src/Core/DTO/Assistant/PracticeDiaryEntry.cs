namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Запись дневника практики: дата (как её написал сервер) и содержание.</summary>
public sealed class PracticeDiaryEntry
{
    public string Date { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
