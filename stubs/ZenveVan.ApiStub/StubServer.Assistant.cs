// Stand-in for the product's API server (see README): the assistant's study tools (document analysis, defense prep, practice pack, résumé) and the assistant sessions; results are composed from the request's own text and fields.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using static ZenveVan.ApiStub.StubStudyTools;

namespace ZenveVan.ApiStub;

public sealed record StudyAnalysisRequest(string? PlainText, string? FileName);

public sealed record StudyDefenseRequest(
    string? Discipline, string? WorkType, string? PlainText, string? FileName, Guid? SourceSessionId, Guid? GenerationHistoryId);

public sealed record StudyPracticeRequest(
    string? StudentFullName, string? StudentGroup, string? Specialty, string? Organization, string? SupervisorName,
    string? SupervisorTitle, string? Period, string? Theme, string? Notes, string? Artifacts);

public sealed record StudyResumeRequest(
    string? FullName, string? TargetRole, string? Summary, string? Skills, bool IncludeCoverLetter,
    List<StudyResumeExperience>? Experience, List<StudyResumeEducation>? Education);

public sealed record StudyResumeExperience(string? Title, string? Company);

public sealed record StudyResumeEducation(string? Institution);

public static partial class StubServer
{
    static partial void MapAssistant(WebApplication app)
    {
        var api = app.MapUserGroup("/api/assistant");

        api.MapPost("/document-analysis/estimate", (StudyAnalysisRequest req) =>
            TextError(req.PlainText) is { } error
                ? StubAuth.Error(ErrorText(error))
                : Results.Ok(new { estimatedBallots = StubStore.EstimateBallots(5, req.PlainText!.Length) }));

        api.MapPost("/document-analysis/run", (StudyAnalysisRequest req, HttpContext ctx, StubStore store) =>
        {
            if (TextError(req.PlainText) is { } error)
                return Refuse(error);
            var text = req.PlainText!;
            var fileName = string.IsNullOrWhiteSpace(req.FileName) ? "document.txt" : req.FileName;
            return store.RunPaid(ctx.User(), "DocumentAnalysis", $"Анализ: {fileName}",
                StubStore.EstimateBallots(5, text.Length), text, () => ComposeAnalysis(StubStudyText.Of(text), fileName));
        });

        api.MapPost("/defense-prep/estimate", (StudyDefenseRequest req, HttpContext ctx, StubStore store) =>
        {
            var text = ResolveDefenseText(store, ctx.User(), req, out _);
            var error = text is null ? "invalid_input" : TextError(text);
            return error is not null
                ? StubAuth.Error(ErrorText(error))
                : Results.Ok(new { estimatedBallots = StubStore.EstimateBallots(6, text!.Length) });
        });

        api.MapPost("/defense-prep/run", (StudyDefenseRequest req, HttpContext ctx, StubStore store) =>
        {
            var text = ResolveDefenseText(store, ctx.User(), req, out var source);
            if ((text is null ? "invalid_input" : TextError(text)) is { } error)
                return Refuse(error);
            return store.RunPaid(ctx.User(), "DefensePrep", $"Защита: {source}",
                StubStore.EstimateBallots(6, text!.Length), text, () => ComposeDefense(StubStudyText.Of(text), req, source));
        });

        api.MapPost("/practice-pack/estimate", (StudyPracticeRequest req) =>
            Results.Ok(new { estimatedBallots = PracticeCost(req) }));

        api.MapPost("/practice-pack/run", (StudyPracticeRequest req, HttpContext ctx, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(req.StudentFullName) || string.IsNullOrWhiteSpace(req.Organization))
                return Refuse("invalid_input");
            return store.RunPaid(ctx.User(), "PracticePack", $"Практика: {req.Organization!.Trim()}",
                PracticeCost(req), "", () => ComposePractice(req));
        });

        api.MapPost("/resume/estimate", (StudyResumeRequest req) =>
            Results.Ok(new { estimatedBallots = ResumeCost(req) }));

        api.MapPost("/resume/run", (StudyResumeRequest req, HttpContext ctx, StubStore store) =>
        {
            var name = string.IsNullOrWhiteSpace(req.FullName) ? "Кандидат" : req.FullName.Trim();
            return store.RunPaid(ctx.User(), "Resume", $"Резюме: {name}", ResumeCost(req), "", () => ComposeResume(req, name));
        });

        api.MapGet("/sessions", (string? taskType, int? page, int? pageSize, HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            var size = Math.Clamp(pageSize ?? 20, 1, 100);
            lock (store.Gate)
            {
                var items = store.AssistantSessions
                    .Where(s => s.UserId == user.Id
                                && (string.IsNullOrEmpty(taskType) || string.Equals(s.TaskType, taskType, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(s => s.CreatedAt)
                    .Skip((Math.Max(page ?? 1, 1) - 1) * size)
                    .Take(size)
                    .Select(s => new { id = s.Id, title = s.Title, taskType = s.TaskType, status = s.Status, createdAt = s.CreatedAt })
                    .ToList();
                return Results.Ok(new { items });
            }
        });

        api.MapDelete("/sessions/{id:guid}", (Guid id, HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
                return store.AssistantSessions.RemoveAll(s => s.Id == id && s.UserId == user.Id) > 0
                    ? Results.NoContent()
                    : StubAuth.Error("Сессия не найдена.", 404);
        });
    }
}

/// <summary>Input checks and the AI stand-in's composition of the study tools' results.</summary>
public static partial class StubStudyTools
{
    private const int MinTextChars = 500;
    private const int MaxTextChars = 100_000;
    private const int WordsPerMinute = 130;
    private static readonly HashSet<string> StandardSections = new(StringComparer.OrdinalIgnoreCase)
    {
        "Введение", "Заключение", "Содержание", "Оглавление", "Список источников", "Список литературы"
    };

    public static IResult Refuse(string code) => Results.Ok(new { success = false, errorMessage = code });

    public static string? TextError(string? text) =>
        string.IsNullOrWhiteSpace(text) || text.Length < MinTextChars ? "text_too_short"
        : text.Length > MaxTextChars ? "text_too_long"
        : null;

    public static string ErrorText(string code) => code switch
    {
        "text_too_short" => "Текст слишком короткий (минимум 500 символов).",
        "text_too_long" => "Текст слишком длинный (максимум 100 000 символов).",
        _ => "Не удалось получить текст из выбранного источника."
    };

    /// <summary>
    /// The text to prepare a defense from: the sent text, the source text of one of the user's
    /// analysis sessions, or the text of one of the user's generation-history entries.
    /// </summary>
    internal static string? ResolveDefenseText(StubStore store, StubUser user, StudyDefenseRequest req, out string source)
    {
        lock (store.Gate)
        {
            if (req.SourceSessionId is { } sessionId)
            {
                var session = store.AssistantSessions.FirstOrDefault(s => s.Id == sessionId && s.UserId == user.Id);
                source = session?.Title.Replace("Анализ: ", "") ?? "";
                return string.IsNullOrEmpty(session?.SourceText) ? null : session.SourceText;
            }
            if (req.GenerationHistoryId is { } historyId)
            {
                var entry = store.History.FirstOrDefault(h => h.Id == historyId && h.UserId == user.Id);
                source = entry?.Theme ?? "";
                return entry?.GeneratedText;
            }
        }
        source = string.IsNullOrWhiteSpace(req.FileName) ? "document.txt" : req.FileName;
        return req.PlainText;
    }

    internal static object ComposeAnalysis(StubStudyText doc, string fileName)
    {
        var headings = doc.Headings;
        var terms = doc.Terms;
        var summary = new StringBuilder($"Документ «{fileName}»: {doc.Text.Length} символов, {doc.Sentences.Count} предложений. ");
        summary.Append(string.Join(" ", doc.Sentences.Take(2)));
        if (headings.Count > 0)
            summary.Append($" Разделы: {string.Join(", ", headings.Take(5).Select(h => $"«{h}»"))}.");
        if (terms.Count > 0)
            summary.Append($" Ключевые понятия: {string.Join(", ", terms.Take(4).Select(t => t.Term))}.");

        var longest = doc.Sentences.MaxBy(StubStudyText.WordCount) ?? "";
        var shortest = headings.MinBy(h => doc.Sections[h].Length);
        var averageWords = doc.Sentences.Count == 0 ? 0 : doc.Sentences.Sum(StubStudyText.WordCount) / doc.Sentences.Count;

        var strengths = headings.Take(3).Select(h => $"Раздел «{h}» выделен и раскрыт в тексте.")
            .Concat(terms.Take(2).Select(t => $"Последовательно используется ключевое понятие «{t.Term}» ({t.Count} упоминаний)."))
            .ToList();
        var weaknesses = new List<string> { $"Слишком длинное предложение ({StubStudyText.WordCount(longest)} слов): «{StubStudyText.Quote(longest)}»." };
        weaknesses.Add(shortest is null
            ? "В тексте не выделены разделы и заголовки."
            : $"Раздел «{shortest}» изложен кратко ({doc.Sections[shortest].Length} символов).");
        weaknesses.AddRange(terms.Where(t => t.Count <= 2).Take(2).Select(t => $"Понятие «{t.Term}» упоминается лишь {t.Count} раз(а) и не раскрыто."));
        var remarks = terms.Take(2).Select(t => $"Проверьте, что понятие «{t.Term}» определено при первом упоминании.")
            .Append($"Средняя длина предложения — {averageWords} слов.")
            .Concat(headings.Take(1).Select(h => $"Проверьте оформление заголовка «{h}» по требованиям вуза."))
            .ToList();
        var suggestions = headings.Take(2).Select(h => $"Добавьте краткий вывод в конце раздела «{h}».")
            .Concat(terms.Take(2).Select(t => $"Приведите пример, поясняющий понятие «{t.Term}»."))
            .ToList();
        var questions = terms.Take(3).Select(t => $"Что вы понимаете под понятием «{t.Term}»?")
            .Concat(headings.Take(2).Select(h => $"Какие выводы вы сделали в разделе «{h}»?"))
            .ToList();

        return new
        {
            summary = summary.ToString(),
            thesis = doc.Spread(5),
            strengths = strengths.Count > 0 ? strengths : [$"Текст объёмом {doc.Words} слов изложен связно."],
            weaknesses,
            remarks,
            suggestions = suggestions.Count > 0 ? suggestions : ["Разбейте текст на разделы с заголовками."],
            teacherQuestions = questions.Count > 0 ? questions : [$"Какова главная мысль фразы «{StubStudyText.Quote(doc.Sentences.FirstOrDefault() ?? doc.Text)}»?"]
        };
    }

    internal static object ComposeDefense(StubStudyText doc, StudyDefenseRequest req, string source)
    {
        var questions = new List<string>();
        var answers = new List<string>();
        foreach (var heading in doc.Headings.Take(4))
        {
            questions.Add($"Расскажите, что рассмотрено в разделе «{heading}».");
            answers.Add(doc.SentenceUnder(heading) ?? $"В разделе «{heading}» раскрыта одна из задач работы.");
        }
        foreach (var (term, _) in doc.Terms.Take(4))
        {
            questions.Add($"Что означает понятие «{term}» в вашей работе?");
            answers.Add(doc.SentenceAbout(term) ?? $"Понятие «{term}» используется в работе как ключевое.");
        }
        var discipline = string.IsNullOrWhiteSpace(req.Discipline) ? null : req.Discipline.Trim();
        if (discipline is not null)
        {
            questions.Add($"Как ваша работа связана с дисциплиной «{discipline}»?");
            answers.Add(doc.Sentences.FirstOrDefault() ?? discipline);
        }

        var work = string.IsNullOrWhiteSpace(req.WorkType) ? "работа" : req.WorkType.Trim().ToLowerInvariant();
        var topic = req.GenerationHistoryId is not null ? source
            : doc.Headings.FirstOrDefault(h => !StandardSections.Contains(h)) ?? Path.GetFileNameWithoutExtension(source);
        var opening = $"Уважаемые члены комиссии! Вашему вниманию представляется {work} «{topic}»{(discipline is null ? "" : $" по дисциплине «{discipline}»")}.";
        const string closing = "Спасибо за внимание! Готов ответить на ваши вопросы.";
        var structure = doc.Headings.Count > 0 ? $" Работа состоит из разделов: {string.Join(", ", doc.Headings.Select(h => $"«{h}»"))}." : "";
        var concepts = doc.Terms.Count > 0 ? $" Ключевые понятия работы: {string.Join(", ", doc.Terms.Take(5).Select(t => t.Term))}." : "";
        return new
        {
            questions,
            answers,
            speech1Min = doc.Speech(opening, WordsPerMinute, closing),
            speech3Min = doc.Speech(opening + structure, 3 * WordsPerMinute, closing),
            defenseSpeech = doc.Speech(opening + structure + concepts, 5 * WordsPerMinute,
                "В заключение отмечу, что поставленные в работе задачи решены. " + closing)
        };
    }

    internal static int PracticeCost(StudyPracticeRequest req) =>
        StubStore.EstimateBallots(2 + 2 * Artifacts(req).Count, (req.Theme?.Length ?? 0) + (req.Notes?.Length ?? 0));

    private static List<string> Artifacts(StudyPracticeRequest req)
    {
        var asked = (req.Artifacts ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(a => a is "Report" or "Diary" or "Characteristic" or "Assignment").ToList();
        return asked.Count > 0 ? asked : ["Report"];
    }

    internal static object ComposePractice(StudyPracticeRequest req)
    {
        var asked = Artifacts(req);
        var name = req.StudentFullName!.Trim();
        var org = req.Organization!.Trim();
        var group = Or(req.StudentGroup, "—");
        var specialty = Or(req.Specialty, "—");
        var theme = Or(req.Theme, $"деятельность организации {org}");
        var supervisor = $"{Or(req.SupervisorTitle, "")} {Or(req.SupervisorName, "руководитель практики")}".Trim();
        var days = PracticeDays(req.Period);
        var period = $"{days[0]:dd.MM.yyyy} – {days[^1]:dd.MM.yyyy}";
        var notes = Or(req.Notes, "");

        var diary = days.Select((day, i) => new
        {
            date = day.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            content = i == 0 ? $"Вводный инструктаж в {org}, знакомство с руководителем практики ({supervisor}) и планом работы."
                : i == days.Count - 1 ? $"Подготовка отчёта по теме «{theme}», оформление дневника, отзыв руководителя ({supervisor})."
                : (i % 4) switch
                {
                    1 => $"Изучение структуры и документов {org}, связанных с темой «{theme}».",
                    2 => $"Сбор и систематизация материалов по теме «{theme}».",
                    3 => $"Выполнение поручений руководителя ({supervisor}){(notes.Length > 0 ? $": {notes}" : "")}.",
                    _ => $"Анализ собранных данных по теме «{theme}», консультация с руководителем."
                }
        }).ToList();

        var report = new StringBuilder()
            .AppendLine("ОТЧЁТ О ПРОХОЖДЕНИИ ПРАКТИКИ").AppendLine()
            .AppendLine($"Студент: {name}, группа {group}, направление «{specialty}»")
            .AppendLine($"Место практики: {org}")
            .AppendLine($"Руководитель от организации: {supervisor}")
            .AppendLine($"Сроки: {period}")
            .AppendLine($"Тема: {theme}").AppendLine()
            .AppendLine("Введение")
            .AppendLine($"Практика проходила в {org}. Цель практики — изучить тему «{theme}» на примере работы организации и закрепить знания по направлению «{specialty}».").AppendLine()
            .AppendLine("Основная часть")
            .AppendLine($"За {days.Count} рабочих дней выполнено:");
        foreach (var entry in diary.Skip(1).Take(4))
            report.AppendLine($"- {entry.content}");
        if (notes.Length > 0)
            report.AppendLine($"Дополнительно: {notes}");
        report.AppendLine().AppendLine("Заключение")
            .AppendLine($"Задачи практики выполнены; {name} получил(а) практический опыт по теме «{theme}» в {org}.");

        return new
        {
            report = asked.Contains("Report") ? report.ToString().TrimEnd() : null,
            diaryEntries = asked.Contains("Diary") ? diary : [],
            characteristic = asked.Contains("Characteristic")
                ? $"ХАРАКТЕРИСТИКА\nна студента группы {group} {name}, проходившего(ую) практику в {org} в период {period}.\n\n" +
                  $"За время практики {name} изучил(а) тему «{theme}», добросовестно выполнял(а) поручения руководителя, проявил(а) самостоятельность и интерес к работе {org}. " +
                  $"Рекомендуемая оценка — «отлично».\n\nРуководитель практики от организации: {supervisor}"
                : null,
            individualAssignment = asked.Contains("Assignment")
                ? $"ИНДИВИДУАЛЬНОЕ ЗАДАНИЕ\nна практику студента {name} (группа {group}, направление «{specialty}»)\n" +
                  $"Место практики: {org}\nСроки: {period}\nТема: {theme}\n\nЗадачи:\n1. Изучить структуру и деятельность {org}.\n" +
                  $"2. Собрать и проанализировать материалы по теме «{theme}».\n3. Подготовить отчёт и дневник практики.\n\n" +
                  $"Руководитель практики от организации: {supervisor}"
                : null
        };
    }

    /// <summary>Working days of the period "дд.мм.гггг – дд.мм.гггг"; ten working days from today when it has no two dates.</summary>
    private static List<DateTime> PracticeDays(string? period)
    {
        var dates = DatePattern().Matches(period ?? "")
            .Select(m => DateTime.TryParseExact(m.Value, "d.M.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null)
            .OfType<DateTime>().ToList();
        var start = dates.Count >= 2 ? dates[0] : DateTime.Today;
        var end = dates.Count >= 2 && dates[1] >= dates[0] ? dates[1] : start.AddDays(13);
        var days = new List<DateTime>();
        for (var d = start; d <= end && days.Count < 60; d = d.AddDays(1))
            if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
                days.Add(d);
        return days.Count > 0 ? days : [start];
    }

    internal static int ResumeCost(StudyResumeRequest req) =>
        StubStore.EstimateBallots(req.IncludeCoverLetter ? 5 : 3, (req.Summary?.Length ?? 0) + (req.Skills?.Length ?? 0));

    internal static object ComposeResume(StudyResumeRequest req, string name)
    {
        var role = Or(req.TargetRole, "");
        var skills = (req.Skills ?? "").Split([',', ';', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var jobs = (req.Experience ?? []).Select(e => string.Join(" — ", new[] { e.Title, e.Company }.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim())))
            .Where(j => j.Length > 0).ToList();
        var schools = (req.Education ?? []).Select(e => e.Institution?.Trim() ?? "").Where(s => s.Length > 0).ToList();
        var profile = $"{(role.Length > 0 ? $"Кандидат на позицию «{role}»" : "Кандидат")}" +
                      $"{(skills.Length > 0 ? $", владеющий навыками: {string.Join(", ", skills.Take(3))}" : "")}" +
                      $"{(jobs.Count > 0 ? $"; опыт: {jobs[0]}" : "")}.";

        var resume = new StringBuilder($"# {name}\n");
        if (role.Length > 0)
            resume.Append($"\n**Желаемая должность:** {role}\n");
        resume.Append($"\n## Профиль\n{profile}\n");
        if (!string.IsNullOrWhiteSpace(req.Summary))
            resume.Append($"\n## О себе\n{req.Summary.Trim()}\n");
        AppendList(resume, "Ключевые навыки", skills);
        AppendList(resume, "Опыт работы", jobs);
        AppendList(resume, "Образование", schools);

        var letter = !req.IncludeCoverLetter ? "" :
            $"Здравствуйте!\n\nМеня зовут {name}, и я хочу откликнуться на позицию «{(role.Length > 0 ? role : "в вашей компании")}». " +
            $"{(jobs.Count > 0 ? $"Мой опыт ({string.Join("; ", jobs)}) " : "Моё образование ")}" +
            $"{(skills.Length > 0 ? $"и навыки ({string.Join(", ", skills)}) " : "")}позволят мне быстро включиться в работу." +
            $"{(schools.Count > 0 ? $" Образование: {string.Join(", ", schools)}." : "")}\n\nБуду рад(а) обсудить детали на собеседовании.\n\nС уважением,\n{name}";
        return new { resumeMarkdown = resume.ToString().TrimEnd(), coverLetterMarkdown = letter };
    }

    private static void AppendList(StringBuilder sb, string heading, IReadOnlyCollection<string> items)
    {
        if (items.Count == 0)
            return;
        sb.Append($"\n## {heading}\n");
        foreach (var item in items)
            sb.Append($"- {item}\n");
    }

    private static string Or(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    [GeneratedRegex(@"\d{1,2}\.\d{1,2}\.\d{4}")]
    private static partial Regex DatePattern();
}
