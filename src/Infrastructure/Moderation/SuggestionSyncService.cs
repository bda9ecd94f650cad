using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Moderation;

namespace ZENVEVAN.Infrastructure.Moderation;

/// <summary>
/// Uploads teachers and work types added on this device as moderation suggestions. An entry that
/// cannot be sent stays Pending and the background worker tries again.
/// </summary>
public sealed class SuggestionSyncService(
    ILocalDictionaryStore store,
    SuggestionSubmitClient client,
    IClientFingerprintService fingerprint) : ISuggestionSyncService
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The entry itself is unused: it is sent only if it is already saved in the store as Pending.
    /// </summary>
    public Task EnqueueTeacherSuggestionAsync(LocalTeacherEntry entry) => SyncPendingAsync();

    public Task EnqueueWorkTypeSuggestionAsync(LocalWorkTypeEntry entry) => SyncPendingAsync();

    /// <summary>Sends every Pending entry; failures leave it Pending.</summary>
    public async Task SyncPendingAsync()
    {
        // One pass at a time, so a worker tick and an enqueue cannot both send the same Pending
        // entry.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var t in (await store.GetLocalTeachersAsync().ConfigureAwait(false)).Where(e => e.UploadStatus == LocalUploadStatus.Pending))
            {
                if (await TrySendAsync(new("Teacher", t.FullName, fingerprint.GetFingerprint(), t.Position, t.Faculty, t.University)).ConfigureAwait(false))
                {
                    // Saved right after each send, so a later failure in the pass does not resend
                    // this entry.
                    t.UploadStatus = LocalUploadStatus.Uploaded;
                    await store.UpdateLocalTeacherAsync(t).ConfigureAwait(false);
                }
            }
            foreach (var w in (await store.GetLocalWorkTypesAsync().ConfigureAwait(false)).Where(e => e.UploadStatus == LocalUploadStatus.Pending))
            {
                // A work type sends only Name and Structure. The other fields keep their empty
                // defaults.
                if (await TrySendAsync(new("WorkType", w.Name, fingerprint.GetFingerprint(), Structure: w.Structure)).ConfigureAwait(false))
                {
                    w.UploadStatus = LocalUploadStatus.Uploaded;
                    await store.UpdateLocalWorkTypeAsync(w).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> TrySendAsync(SuggestionSubmitClient.SuggestionRequest request)
    {
        try
        {
            await client.SubmitSuggestionAsync(request).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}
