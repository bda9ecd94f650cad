using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// The assistant's tasks on the API server: POST /api/assistant/{task}/estimate and /run. A
/// business refusal comes back as a result with the server's error code; a charge raises the
/// balance refresh. Each task's members live in a part file of this class.
/// </summary>
public sealed partial class AssistantWorkflowOrchestrator(ApiClient api, IBallotBalanceRefreshSignal balance) : IAssistantWorkflowOrchestrator
{
    private Task<AssistantEstimateResponse> EstimateAsync(string task, object request) =>
        api.PostAsync<AssistantEstimateResponse>($"/api/assistant/{task}/estimate", request);

    private async Task<AssistantTaskResult<T>> RunAsync<T>(string task, object request)
    {
        var result = await api.PostAsync<AssistantTaskResult<T>>($"/api/assistant/{task}/run", request).ConfigureAwait(false);
        if (result.ChargedBallots > 0)
            balance.RequestRefresh();
        return result;
    }
}
