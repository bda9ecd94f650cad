/*
 * Pairs most paid assistant tasks with an estimate call and a run call that take the same request
 * type. Interview is different: it starts a server session and then advances it by session id.
 * Presentations add a PPTX download by session id. Sessions can also be listed page by page,
 * optionally filtered by task type, and deleted by id.
 */
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Платные задачи ИИ-ассистента и его сессии на сервере.</summary>
public interface IAssistantWorkflowOrchestrator
{
    Task<AssistantEstimateResponse> EstimateDocumentAnalysisAsync(DocumentAnalysisRequest request);

    Task<AssistantTaskResult<DocumentAnalysisResult>> RunDocumentAnalysisAsync(DocumentAnalysisRequest request);

    Task<AssistantEstimateResponse> EstimateDefensePrepAsync(DefensePrepRequest request);

    Task<AssistantTaskResult<DefensePrepResult>> RunDefensePrepAsync(DefensePrepRequest request);

    Task<AssistantEstimateResponse> EstimatePracticePackAsync(PracticePackRequest request);

    Task<AssistantTaskResult<PracticePackResult>> RunPracticePackAsync(PracticePackRequest request);

    Task<AssistantEstimateResponse> EstimateResumeAsync(ResumeRequest request);

    Task<AssistantTaskResult<ResumeResult>> RunResumeAsync(ResumeRequest request);

    Task<AssistantEstimateResponse> EstimateInterviewAsync(InterviewStartRequest request);

    /// <summary>
    /// Returns a session rather than a finished result; its id is what NextInterviewAsync takes.
    /// </summary>
    Task<InterviewSessionResponse> StartInterviewAsync(InterviewStartRequest request);

    /// <summary>Отправляет ответ и возвращает всю переписку сессии.</summary>
    Task<InterviewSessionResponse> NextInterviewAsync(Guid sessionId, InterviewNextRequest request);

    Task<AssistantEstimateResponse> EstimateExamAsync(ExamRequest request);

    Task<AssistantTaskResult<ExamResult>> RunExamAsync(ExamRequest request);

    Task<AssistantEstimateResponse> EstimatePresentationAsync(PresentationRequest request);

    Task<AssistantTaskResult<PresentationResult>> RunPresentationAsync(PresentationRequest request);

    /// <summary>Скачивает PPTX сессии в поток.</summary>
    Task DownloadPresentationPptxAsync(Guid sessionId, Stream destination);

    /// <summary>
    /// Paging defaults to the first page of 20 sessions; the task-type filter is optional.
    /// </summary>
    Task<AssistantSessionsPageDto> GetSessionsAsync(AssistantTaskType? taskType = null, int page = 1, int pageSize = 20);

    Task<bool> DeleteSessionAsync(Guid id);
}
