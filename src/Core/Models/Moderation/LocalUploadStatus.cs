namespace ZENVEVAN.Core.Models.Moderation;

/// <summary>Состояние отправки локальной записи на модерацию.</summary>
public enum LocalUploadStatus
{
    Pending = 0,
    Uploaded = 1,
    Failed = 2
}
