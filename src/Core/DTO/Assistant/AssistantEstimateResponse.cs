namespace ZENVEVAN.Core.DTO.Assistant;

/// <summary>Оценка стоимости задачи ассистента в баллах.</summary>
public sealed class AssistantEstimateResponse
{
    public int EstimatedBallots { get; set; }
}
