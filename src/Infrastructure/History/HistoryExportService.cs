using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Infrastructure.History;

/// <summary>
/// Writes a stored entry as DOCX or Markdown through the generation's export (title page from the
/// entry's student, teacher and university). The rendered file is kept in the history cache and
/// copied from there on later downloads and previews of the same entry.
/// </summary>
public sealed class HistoryExportService(IExportService export) : IHistoryExportService
{
    public async Task ExportAsync(GenerationHistoryEntry entry, string path, ExportFormat format)
    {
        if (string.IsNullOrWhiteSpace(entry.GeneratedText))
            throw new InvalidOperationException("Срок хранения истёк или текст генерации недоступен.");

        var extension = format switch
        {
            ExportFormat.Markdown => "md",
            ExportFormat.Pdf => "pdf",
            _ => "docx"
        };
        var cached = HistoryLocalCache.PathFor(entry.Id, extension);
        if (!File.Exists(cached))
        {
            var student = new Student
            {
                FullName = entry.StudentName,
                Group = entry.StudentGroup,
                Direction = entry.StudentDirection
            };
            var teacher = new Teacher { FullName = entry.TeacherName, Position = entry.TeacherPosition };
            var work = new WorkRequest
            {
                WorkType = entry.WorkType,
                Discipline = entry.Discipline,
                Theme = entry.Theme,
                UniversityName = entry.UniversityName,
                FacultyName = entry.FacultyName,
                City = entry.City
            };
            // Rendered under another name first, so a failed export never leaves a broken cache file.
            var part = HistoryLocalCache.PathFor(Guid.NewGuid(), extension);
            try
            {
                await export.ExportAsync(part, format, student, teacher, work, entry.GeneratedText).ConfigureAwait(false);
                File.SetLastWriteTimeUtc(part, entry.Timestamp.ToUniversalTime());
                File.Move(part, cached, overwrite: true);
            }
            finally
            {
                File.Delete(part);
            }
        }
        File.Copy(cached, path, overwrite: true);
    }
}
