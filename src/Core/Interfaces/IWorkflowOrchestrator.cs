using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Генерация работы.</summary>
public interface IWorkflowOrchestrator
{
    /// <summary>Стоимость генерации в баллах.</summary>
    Task<int> EstimateCostAsync(GenerationRequest request);

    /// <summary>Сообщает прогресс 0..100; результат содержит текст и путь к временному DOCX.</summary>
    Task<GenerationResult> GenerateAsync(GenerationRequest request, IProgress<int> progress, CancellationToken cancellationToken);

    void CancelGeneration();
}
