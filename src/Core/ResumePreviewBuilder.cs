/*
 * Turns a resume form into Markdown text without a server call. It writes a level-one title, an
 * optional desired-role line and About section, then Skills, Experience and Education bullet
 * lists, and it leaves out any list with no non-blank entries. A blank line separates sections,
 * and the trailing newline is trimmed off.
 */
using System.Text;
using ZENVEVAN.Core.DTO.Assistant;

namespace ZENVEVAN.Core;

/// <summary>Локальный черновик резюме в Markdown по данным формы, без обращения к серверу.</summary>
public static class ResumePreviewBuilder
{
    private static readonly char[] SkillSeparators = [',', ';', '\n', '\r'];

    public static string BuildLocalPreview(ResumeRequest request)
    {
        var sb = new StringBuilder();

        var name = request.FullName.Trim();
        sb.AppendLine($"# {(name.Length > 0 ? name : "Резюме")}");

        if (!string.IsNullOrWhiteSpace(request.TargetRole))
        {
            sb.AppendLine();
            sb.AppendLine($"Желаемая должность: {request.TargetRole.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(request.Summary))
        {
            sb.AppendLine();
            sb.AppendLine("## О себе");
            sb.AppendLine(request.Summary.Trim());
        }

        // Skills is free text that commas, semicolons and line breaks all split, so "C#,
        // SQL;\nGit" gives three items; empty pieces are dropped and each item is trimmed.
        var skills = request.Skills
            .Split(SkillSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        AppendList(sb, "Навыки", skills);

        // A job with neither a title nor a company yields an empty line, which is filtered out.
        var experience = request.Experience
            .Select(e => JoinParts(e.Title, e.Company))
            .Where(line => line.Length > 0);
        AppendList(sb, "Опыт работы", experience);

        var education = request.Education
            .Select(e => e.Institution?.Trim() ?? string.Empty)
            .Where(line => line.Length > 0);
        AppendList(sb, "Образование", education);

        return sb.ToString().TrimEnd();
    }

    private static void AppendList(StringBuilder sb, string heading, IEnumerable<string> items)
    {
        // The items are materialised so the heading is written only when there is at least one
        // item.
        var list = items.ToList();
        if (list.Count == 0)
            return;

        sb.AppendLine();
        sb.AppendLine($"## {heading}");
        foreach (var item in list)
            sb.AppendLine($"- {item}");
    }

    /// <summary>"Должность — Компания"; пустая часть опускается.</summary>
    private static string JoinParts(string? title, string? company)
    {
        var t = title?.Trim() ?? string.Empty;
        var c = company?.Trim() ?? string.Empty;
        if (t.Length > 0 && c.Length > 0)
            return $"{t} — {c}";
        return t.Length > 0 ? t : c;
    }
}
