/*
 * Reads and saves the mentor profile, lists conversation threads and the messages of one thread,
 * sends chat messages, and builds a learning plan. Thread ids from GetThreadsAsync are what
 * GetMessagesAsync takes.
 */
using ZENVEVAN.Core.DTO.Mentor;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>ИИ-наставник: профиль, беседы и план обучения.</summary>
public interface IMentorApiClient
{
    Task<MentorProfileDto> GetProfileAsync();

    Task UpdateProfileAsync(MentorProfileDto profile);

    Task<IReadOnlyList<MentorThreadDto>> GetThreadsAsync();

    Task<IReadOnlyList<MentorMessageDto>> GetMessagesAsync(Guid threadId);

    /// <summary>Без ThreadId начинает новую беседу.</summary>
    Task<MentorChatResponse> ChatAsync(MentorChatRequest request);

    Task<MentorPlanResponse> GeneratePlanAsync(MentorPlanRequest request);
}
