/*
 * Holds the university chosen for the title page and copies it into a WorkRequest. When the
 * built-in university is selected, its fixed name and city override anything typed by hand. Any
 * other selection sends the trimmed manual fields, which can be empty.
 */
namespace ZENVEVAN.Core.Models;

/// <summary>Выбор вуза для титульного листа: встроенные данные СПбГЭУ или данные, введённые вручную.</summary>
public sealed class UniversityTitlePageSettings
{
    private const string SpbGeuFullName = "Санкт-Петербургский государственный экономический университет";
    private const string SpbGeuCity = "Санкт-Петербург";

    public string SelectedUniversity { get; set; } = string.Empty;

    public string UniversityName { get; set; } = string.Empty;

    public string FacultyName { get; set; } = string.Empty;

    public string City { get; set; } = string.Empty;

    /// <summary>Записывает в запрос данные вуза для титульного листа.</summary>
    public void ApplyToWorkRequest(WorkRequest workRequest)
    {
        ArgumentNullException.ThrowIfNull(workRequest);

        if (UniversityCatalog.IsSpbGeu(SelectedUniversity))
        {
            workRequest.UniversityName = SpbGeuFullName;
            // Faculty is cleared for the built-in university even if one was typed, so a leftover
            // manual value is not copied into the request.
            workRequest.FacultyName = string.Empty;
            workRequest.City = SpbGeuCity;
            return;
        }

        workRequest.UniversityName = UniversityName.Trim();
        workRequest.FacultyName = FacultyName.Trim();
        workRequest.City = City.Trim();
    }
}
