namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Откуда берётся текст для подготовки к защите.</summary>
public enum DefensePrepSourceMode
{
    File,
    FromAnalysis,
    FromHistory
}
