/*
 * Fetches teachers from the server dictionary, optionally filtered by university.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Dictionaries;

/// <summary>Преподаватели из справочника сервера: GET /api/dictionaries/teachers[?university=…].</summary>
public sealed class TeacherRepository(ApiClient api) : ITeacherRepository
{
    public async Task<IReadOnlyList<Teacher>> GetAllAsync(string? university = null)
    {
        // A null or blank university means no filter. Otherwise the trimmed name is URL-escaped,
        // so a name with spaces or & stays one query value.
        var path = string.IsNullOrWhiteSpace(university)
            ? "/api/dictionaries/teachers"
            : "/api/dictionaries/teachers?university=" + Uri.EscapeDataString(university.Trim());
        return await api.GetAsync<List<Teacher>>(path).ConfigureAwait(false);
    }
}
