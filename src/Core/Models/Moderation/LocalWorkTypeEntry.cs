namespace ZENVEVAN.Core.Models.Moderation;

/// <summary>Тип работы, добавленный пользователем и ожидающий модерации. LocalId отрицателен.</summary>
public sealed class LocalWorkTypeEntry
{
    public int LocalId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Structure { get; set; } = string.Empty;

    public LocalUploadStatus UploadStatus { get; set; }
}
