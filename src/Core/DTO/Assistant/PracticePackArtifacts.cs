namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Какие документы пакета практики нужно сформировать.</summary>
[Flags]
public enum PracticePackArtifacts
{
    None = 0,
    Report = 1,
    Diary = 2,
    Characteristic = 4,
    Assignment = 8
}
