namespace ZENVEVAN.Core.DTO.Assistant;

public sealed class PresentationResult
{
    public IReadOnlyList<PresentationSlide> Slides { get; set; } = [];
}
