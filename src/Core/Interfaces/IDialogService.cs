namespace ZENVEVAN.Core.Interfaces;

/// <summary>Файловые диалоги; фильтр в формате "Подпись|*.a;*.b|…", null — пользователь отменил.</summary>
public interface IDialogService
{
    Task<string[]?> OpenFileDialogAsync(string filter, bool allowMultiple = false, CancellationToken cancellationToken = default);

    Task<string?> SaveFileDialogAsync(string filter, string defaultFileName, CancellationToken cancellationToken = default);
}
