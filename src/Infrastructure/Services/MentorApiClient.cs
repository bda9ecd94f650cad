/*
 * Wraps the mentor endpoints. Profile and thread reads go straight through ApiClient, while chat
 * and plan go through RunAsync, which posts, reads an AssistantTaskResult and requests a balance
 * refresh when ballots were charged. Each result is then unwrapped into its own response type.
 */
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.DTO.Mentor;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>ИИ-наставник на сервере; ответ в беседе и план — платные задачи ассистента.</summary>
public sealed class MentorApiClient(ApiClient api, IBallotBalanceRefreshSignal balance) : IMentorApiClient
{
    private const string Base = "/api/mentor";

    public Task<MentorProfileDto> GetProfileAsync() => api.GetAsync<MentorProfileDto>(Base + "/profile");

    /// <summary>
    /// The profile returned by the server is typed but not exposed; callers only learn that the
    /// call completed.
    /// </summary>
    public Task UpdateProfileAsync(MentorProfileDto profile) => api.PutAsync<MentorProfileDto>(Base + "/profile", profile);

    public async Task<IReadOnlyList<MentorThreadDto>> GetThreadsAsync() =>
        await api.GetAsync<List<MentorThreadDto>>(Base + "/threads").ConfigureAwait(false);

    public async Task<IReadOnlyList<MentorMessageDto>> GetMessagesAsync(Guid threadId) =>
        await api.GetAsync<List<MentorMessageDto>>($"{Base}/threads/{threadId}/messages").ConfigureAwait(false);

    public async Task<MentorChatResponse> ChatAsync(MentorChatRequest request)
    {
        var run = await RunAsync<MentorChatResponse>("/chat", request).ConfigureAwait(false);
        // Only ThreadId and AssistantMessage are copied from the inner result, and Success and
        // ErrorMessage come from the task wrapper; a null result leaves both fields null.
        return new MentorChatResponse
        {
            Success = run.Success,
            ErrorMessage = run.ErrorMessage,
            ThreadId = run.Result?.ThreadId,
            AssistantMessage = run.Result?.AssistantMessage
        };
    }

    public async Task<MentorPlanResponse> GeneratePlanAsync(MentorPlanRequest request)
    {
        var run = await RunAsync<string>("/plan", request).ConfigureAwait(false);
        // A null plan becomes an empty markdown string.
        return new MentorPlanResponse { Success = run.Success, ErrorMessage = run.ErrorMessage, PlanMarkdown = run.Result ?? "" };
    }

    private async Task<AssistantTaskResult<T>> RunAsync<T>(string path, object request)
    {
        var run = await api.PostAsync<AssistantTaskResult<T>>(Base + path, request).ConfigureAwait(false);
        if (run.ChargedBallots > 0)
            balance.RequestRefresh();
        return run;
    }
}
