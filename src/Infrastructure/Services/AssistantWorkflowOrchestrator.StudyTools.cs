using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Учебные задачи ассистента (анализ, защита, практика, резюме) и список сессий.</summary>
public sealed partial class AssistantWorkflowOrchestrator
{
    public Task<AssistantEstimateResponse> EstimateDocumentAnalysisAsync(DocumentAnalysisRequest request) =>
        EstimateAsync("document-analysis", request);

    public Task<AssistantTaskResult<DocumentAnalysisResult>> RunDocumentAnalysisAsync(DocumentAnalysisRequest request) =>
        RunAsync<DocumentAnalysisResult>("document-analysis", request);

    public Task<AssistantEstimateResponse> EstimateDefensePrepAsync(DefensePrepRequest request) =>
        EstimateAsync("defense-prep", request);

    public Task<AssistantTaskResult<DefensePrepResult>> RunDefensePrepAsync(DefensePrepRequest request) =>
        RunAsync<DefensePrepResult>("defense-prep", request);

    public Task<AssistantEstimateResponse> EstimatePracticePackAsync(PracticePackRequest request) =>
        EstimateAsync("practice-pack", request);

    public Task<AssistantTaskResult<PracticePackResult>> RunPracticePackAsync(PracticePackRequest request) =>
        RunAsync<PracticePackResult>("practice-pack", request);

    public Task<AssistantEstimateResponse> EstimateResumeAsync(ResumeRequest request) =>
        EstimateAsync("resume", request);

    public Task<AssistantTaskResult<ResumeResult>> RunResumeAsync(ResumeRequest request) =>
        RunAsync<ResumeResult>("resume", request);

    /// <summary>Страница сессий пользователя, новые первыми; taskType = null — все типы.</summary>
    public Task<AssistantSessionsPageDto> GetSessionsAsync(AssistantTaskType? taskType = null, int page = 1, int pageSize = 20) =>
        api.GetAsync<AssistantSessionsPageDto>(
            $"/api/assistant/sessions?taskType={taskType?.ToString()}&page={page}&pageSize={pageSize}");

    /// <summary>false, если сервер не удалил сессию (нет такой, нет сети).</summary>
    public async Task<bool> DeleteSessionAsync(Guid id)
    {
        try
        {
            await api.DeleteAsync($"/api/assistant/sessions/{id}").ConfigureAwait(false);
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }
}
