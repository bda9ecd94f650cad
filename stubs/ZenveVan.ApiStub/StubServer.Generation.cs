// Stand-in for the product's API server (see README): dictionaries and the paper generation (AI text composed from the request).
using System.Text;
using System.Text.RegularExpressions;

namespace ZenveVan.ApiStub;

public sealed record StubGenerateRequest(
    string? Theme, string? WorkType, string? Discipline, string? RequestText, string? AdditionalInfo,
    string? StudentName, string? StudentGroup, string? StudentDirection, string? TeacherName, string? TeacherPosition,
    string? UniversityName, string? FacultyName, string? City);

public static partial class StubServer
{
    static partial void MapGeneration(WebApplication app)
    {
        app.MapGet("/api/dictionaries/teachers", (string? university, StubStore store) =>
        {
            lock (store.Gate)
            {
                return Results.Ok(store.Teachers
                    .Where(t => string.IsNullOrWhiteSpace(university) ||
                                string.Equals(t.University, university.Trim(), StringComparison.OrdinalIgnoreCase))
                    .OrderBy(t => t.FullName, StringComparer.CurrentCulture)
                    .ToList());
            }
        });

        app.MapGet("/api/dictionaries/work-types", (StubStore store) =>
        {
            lock (store.Gate)
                return Results.Ok(store.WorkTypes.ToList());
        });

        app.MapUserGroup("/api/generation").MapPost("/generate", (StubGenerateRequest request, HttpContext ctx, StubStore store) =>
        {
            var theme = request.Theme?.Trim() ?? "";
            if (theme.Length == 0)
                return StubAuth.Error("Укажите тему работы.");
            var user = ctx.User();
            var cost = StubPaper.Cost(store.Configuration, request);
            var workType = string.IsNullOrWhiteSpace(request.WorkType) ? "Реферат" : request.WorkType.Trim();
            lock (store.Gate)
            {
                if (!store.TryCharge(user, cost, $"Генерация: {workType} «{theme}»"))
                    return Results.Ok(new { success = false, errorMessage = "insufficient_balance" });
                var text = StubPaper.Compose(request, theme, workType);
                var entry = new StubHistoryEntry
                {
                    UserId = user.Id,
                    Theme = theme,
                    WorkType = workType,
                    Discipline = request.Discipline?.Trim() ?? "",
                    StudentName = request.StudentName?.Trim() ?? "",
                    StudentGroup = request.StudentGroup?.Trim() ?? "",
                    StudentDirection = request.StudentDirection?.Trim() ?? "",
                    TeacherName = request.TeacherName?.Trim() ?? "",
                    TeacherPosition = request.TeacherPosition?.Trim() ?? "",
                    UniversityName = request.UniversityName?.Trim() ?? "",
                    FacultyName = request.FacultyName?.Trim() ?? "",
                    City = request.City?.Trim() ?? "",
                    GeneratedText = text
                };
                store.History.Add(entry);
                return Results.Ok(new { success = true, generatedText = text, chargedBallots = cost, historyId = entry.Id });
            }
        });
    }
}

/// <summary>The paper generation's price and text.</summary>
public static partial class StubPaper
{
    /// <summary>The client's estimate (section "TokenPricing", same defaults as the client's settings): characters → tokens → баллы, at least the minimum.</summary>
    public static int Cost(IConfiguration configuration, StubGenerateRequest request)
    {
        var charsPerToken = Math.Max(1, configuration.GetValue("TokenPricing:CharsPerToken", 4));
        var per1000 = configuration.GetValue("TokenPricing:BallotsPer1000Tokens", 2m);
        var minimum = configuration.GetValue("TokenPricing:MinimumBallots", 10);
        var chars = (long)(request.Theme?.Length ?? 0) + (request.RequestText?.Length ?? 0) + (request.AdditionalInfo?.Length ?? 0);
        var tokens = (chars + charsPerToken - 1) / charsPerToken;
        return Math.Max(minimum, (int)Math.Ceiling(tokens * per1000 / 1000m));
    }

    /// <summary>
    /// The paper from the request's own fields: an introduction naming the theme and discipline,
    /// 2–3 chapters headed by phrases of the request text and the attached files, their sentences
    /// as the chapters' text, a conclusion and a source list.
    /// </summary>
    public static string Compose(StubGenerateRequest request, string theme, string workType)
    {
        var discipline = request.Discipline?.Trim() ?? "";
        var requestSentences = Sentences(request.RequestText ?? "");
        var files = AttachedTexts(request.AdditionalInfo ?? "");
        var fileSentences = files.SelectMany(Sentences).ToList();

        var headings = requestSentences.Concat(fileSentences)
            .Select(Heading)
            .Where(h => h.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToList();
        if (headings.Count < 2)
            headings.Add($"Основные понятия темы «{theme}»");
        if (headings.Count < 2)
            headings.Add($"Практическое значение темы «{theme}»");

        var paper = new StringBuilder();
        paper.AppendLine("# Введение");
        paper.Append($"Работа ({workType.ToLowerInvariant()}) посвящена теме «{theme}»");
        paper.AppendLine(discipline.Length > 0 ? $" и выполнена по дисциплине «{discipline}»." : ".");
        if (requestSentences.Count > 0)
            paper.AppendLine("Задачи работы: " + string.Join(" ", requestSentences.Select(EndSentence)));
        if (files.Count > 0)
            paper.AppendLine($"Основой работы стали материалы, приложенные к заданию (файлов: {files.Count}).");
        paper.AppendLine($"Работа состоит из {headings.Count} глав: {string.Join("; ", headings.Select(h => $"«{h}»"))}.");

        for (var i = 0; i < headings.Count; i++)
        {
            paper.AppendLine();
            paper.AppendLine($"# Глава {i + 1}. {headings[i]}");
            paper.AppendLine($"Глава посвящена вопросу «{LowerFirst(headings[i])}» в связи с темой «{theme}».");
            var own = fileSentences.Where((_, index) => index % headings.Count == i).Take(8).Select(EndSentence).ToList();
            if (own.Count > 0)
                paper.AppendLine(string.Join(" ", own));
            else if (requestSentences.Count > 0)
                paper.AppendLine($"Глава отвечает на запрос: {EndSentence(requestSentences[i % requestSentences.Count])}");
        }

        paper.AppendLine();
        paper.AppendLine("# Заключение");
        paper.Append($"В работе раскрыта тема «{theme}»");
        paper.AppendLine(discipline.Length > 0 ? $" в рамках дисциплины «{discipline}»." : ".");
        paper.AppendLine($"Рассмотрены вопросы: {string.Join("; ", headings.Select(h => $"«{LowerFirst(h)}»"))}.");

        paper.AppendLine();
        paper.AppendLine("# Список источников");
        var sources = files
            .Select(f => Sentences(f).FirstOrDefault())
            .Where(s => s is not null)
            .Select(s => $"{Shorten(s!, 80)} — материалы, приложенные к заданию.")
            .ToList();
        sources.Add(discipline.Length > 0
            ? $"Учебные материалы по дисциплине «{discipline}»."
            : $"Учебные материалы по теме «{theme}».");
        for (var i = 0; i < sources.Count; i++)
            paper.AppendLine($"{i + 1}. {sources[i]}");
        return paper.ToString().TrimEnd();
    }

    /// <summary>The client sends the files as «Содержимое файлов:\nA\n---\nB».</summary>
    private static List<string> AttachedTexts(string additionalInfo)
    {
        var text = additionalInfo.Replace("\r\n", "\n").Trim();
        const string prefix = "Содержимое файлов:";
        if (text.StartsWith(prefix, StringComparison.Ordinal))
            text = text[prefix.Length..];
        return text.Split("\n---\n").Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
    }

    private static List<string> Sentences(string text) =>
        SentenceBreak().Split(text)
            .Select(s => s.Trim().TrimStart('-', '—', '*', '•', '#', ' '))
            .Where(s => s.Count(char.IsLetter) >= 3)
            .ToList();

    /// <summary>The first words of a sentence, up to eight, without closing punctuation and capitalised.</summary>
    private static string Heading(string sentence)
    {
        var words = sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(8);
        var heading = string.Join(' ', words).TrimEnd('.', ',', ';', ':', '!', '?', '…');
        return heading.Length == 0 ? "" : char.ToUpperInvariant(heading[0]) + heading[1..];
    }

    private static string EndSentence(string sentence) =>
        sentence.EndsWith('.') || sentence.EndsWith('!') || sentence.EndsWith('?') || sentence.EndsWith('…') ? sentence : sentence + ".";

    private static string LowerFirst(string text) =>
        text.Length > 1 && char.IsUpper(text[0]) && !char.IsUpper(text[1]) ? char.ToLowerInvariant(text[0]) + text[1..] : text;

    private static string Shorten(string text, int max) =>
        text.Length <= max ? text : text[..max].TrimEnd() + "…";

    [GeneratedRegex(@"(?<=[.!?…])\s+|\n+")]
    private static partial Regex SentenceBreak();
}
