namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Вкладка результата подготовки к защите.</summary>
public enum DefensePrepResultTab
{
    Questions,
    Answers,
    Speech1Min,
    Speech3Min,
    DefenseSpeech
}
