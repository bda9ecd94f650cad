namespace ZENVEVAN.Core.Models;

/// <summary>Вузы, которые можно выбрать: СПбГЭУ (по умолчанию) и «другой вуз» с ручным вводом данных.</summary>
public static class UniversityCatalog
{
    private const string SpbGeu = "СПбГЭУ";
    private const string Other = "Другой вуз";

    public static IReadOnlyList<string> All { get; } = [SpbGeu, Other];

    public static bool IsSpbGeu(string? university) => Matches(university, SpbGeu);

    public static bool IsOther(string? university) => Matches(university, Other);

    private static bool Matches(string? university, string name) =>
        string.Equals(university?.Trim(), name, StringComparison.OrdinalIgnoreCase);
}
