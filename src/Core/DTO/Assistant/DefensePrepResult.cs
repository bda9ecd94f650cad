namespace ZENVEVAN.Core.DTO.Assistant;

public sealed class DefensePrepResult
{
    public IReadOnlyList<string> Questions { get; set; } = [];
    public IReadOnlyList<string> Answers { get; set; } = [];
    public string? Speech1Min { get; set; }
    public string? Speech3Min { get; set; }
    public string? DefenseSpeech { get; set; }
}
