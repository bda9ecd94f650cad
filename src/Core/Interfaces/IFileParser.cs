namespace ZENVEVAN.Core.Interfaces;

/// <summary>Извлечение простого текста из файла.</summary>
public interface IFileParser
{
    Task<string> ParseFileAsync(string path, CancellationToken cancellationToken);
}
