namespace ZENVEVAN.Core.Interfaces;

/// <summary>Открытие ссылок и файлов системными средствами.</summary>
public interface ISafeLauncherService
{
    void OpenUrl(string url);

    void OpenLocalFile(string path);

    void OpenUserFile(string path);
}
