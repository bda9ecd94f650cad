namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Слайд: заголовок, тезисы и заметки докладчика.</summary>
public sealed class PresentationSlide
{
    public string Title { get; set; } = string.Empty;
    public IReadOnlyList<string> Bullets { get; set; } = [];
    public string Notes { get; set; } = string.Empty;
}
