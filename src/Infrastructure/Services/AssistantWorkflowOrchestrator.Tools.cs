using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>Тренажёр собеседования, материалы к экзамену и презентации с PPTX.</summary>
public sealed partial class AssistantWorkflowOrchestrator
{
    public Task<AssistantEstimateResponse> EstimateInterviewAsync(InterviewStartRequest request) =>
        EstimateAsync("interview", request);

    /// <summary>Платный старт: сервер отвечает как на любой запуск задачи, снимок сессии — в Result.</summary>
    public async Task<InterviewSessionResponse> StartInterviewAsync(InterviewStartRequest request)
    {
        var run = await RunAsync<InterviewSessionState>("interview", request).ConfigureAwait(false);
        return new InterviewSessionResponse { Success = run.Success, ErrorMessage = run.ErrorMessage, Session = run.Result };
    }

    /// <summary>
    /// Not routed through RunAsync, so a later step never triggers a balance refresh.
    /// </summary>
    public Task<InterviewSessionResponse> NextInterviewAsync(Guid sessionId, InterviewNextRequest request) =>
        api.PostAsync<InterviewSessionResponse>($"/api/assistant/interview/{sessionId}/next", request);

    public Task<AssistantEstimateResponse> EstimateExamAsync(ExamRequest request) =>
        EstimateAsync("exam", request);

    public Task<AssistantTaskResult<ExamResult>> RunExamAsync(ExamRequest request) =>
        RunAsync<ExamResult>("exam", request);

    public Task<AssistantEstimateResponse> EstimatePresentationAsync(PresentationRequest request) =>
        EstimateAsync("presentation", request);

    public Task<AssistantTaskResult<PresentationResult>> RunPresentationAsync(PresentationRequest request) =>
        RunAsync<PresentationResult>("presentation", request);

    /// <summary>
    /// The caller owns destination: it is not rewound, flushed or disposed here.
    /// </summary>
    public async Task DownloadPresentationPptxAsync(Guid sessionId, Stream destination)
    {
        using var response = await api.Http.GetAsync($"/api/assistant/presentation/{sessionId}/pptx").ConfigureAwait(false);
        // Checked before copying, so an error body never lands in destination.
        await ApiClient.EnsureSuccessAsync(response).ConfigureAwait(false);
        await response.Content.CopyToAsync(destination).ConfigureAwait(false);
    }
}
