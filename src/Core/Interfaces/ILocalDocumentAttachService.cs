using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Чтение учебного файла с диска для задач ассистента.</summary>
public interface ILocalDocumentAttachService
{
    /// <summary>Фильтр для IDialogService.</summary>
    string OpenFileDialogFilter { get; }

    Task<LocalDocumentAttachResult> AttachFromPathAsync(string path, int previewLimit);
}
