// Stand-in for the product's API server (see README): the AI stand-in's composition for the interview trainer, exam materials, presentations, knowledge answers and the mentor — every result is built from the request's own fields and text.
using System.Text;
using System.Text.RegularExpressions;

namespace ZenveVan.ApiStub;

public sealed record StubSlide(string Title, List<string> Bullets, string Notes);

/// <summary>A generated deck; serialized as the client's PresentationResult and kept for the PPTX download.</summary>
public sealed record StubPresentation(List<StubSlide> Slides);

public static partial class StubAssistantTools
{
    private static readonly HashSet<string> QueryStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "что", "как", "это", "для", "при", "где", "такое", "почему", "какой", "какая", "какие", "каких", "зачем", "когда",
        "или", "про", "над", "под", "без", "его", "она", "они", "мне", "мой", "моей", "моего", "меня", "есть", "the", "and"
    };

    // ---- interview ----

    private static readonly Dictionary<string, (string Name, (string Topic, string Points)[] Topics)> Tracks = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Programming"] = ("Программирование",
        [
            ("структуры данных", "массив, связный список, стек, очередь, хеш-таблица и дерево; выбор зависит от скорости доступа, вставки и поиска"),
            ("сложность алгоритмов", "нотация O большое, время и память, худший и средний случай, линейный и логарифмический поиск"),
            ("объектно-ориентированное программирование", "инкапсуляция, наследование, полиморфизм и абстракция; классы, интерфейсы и композиция объектов"),
            ("модульное тестирование", "тест проверяет один модуль изолированно, заглушки заменяют зависимости, схема подготовка-действие-проверка, покрытие кода"),
            ("реляционные базы данных", "таблицы, первичный и внешний ключ, нормализация, индексы, транзакции и запросы SQL с соединением таблиц"),
            ("многопоточность", "потоки и задачи, гонка данных, блокировки, взаимоблокировка, асинхронность и потокобезопасные коллекции"),
            ("протокол HTTP", "запрос и ответ, методы GET и POST, коды состояния, заголовки, REST и отсутствие состояния"),
            ("система контроля версий Git", "коммит, ветка, слияние, перебазирование, конфликты и запрос на слияние с ревью кода")
        ]),
        ["Management"] = ("Менеджмент",
        [
            ("планирование проекта", "цели, объём работ, декомпозиция задач, сроки, вехи и диаграмма Ганта"),
            ("управление рисками", "выявление рисков, оценка вероятности и влияния, план реагирования и мониторинг"),
            ("мотивация команды", "признание, развитие, понятные цели, обратная связь и баланс нагрузки"),
            ("приоритизация задач", "матрица Эйзенхауэра, метод MoSCoW, ценность для заказчика, срочность и зависимости"),
            ("работа со стейкхолдерами", "карта стейкхолдеров, интересы и влияние, регулярная коммуникация и согласование ожиданий"),
            ("контроль бюджета", "смета, фактические расходы, отклонения, резерв и отчётность"),
            ("гибкие методологии", "Scrum, спринты, бэклог, ретроспектива, Kanban и ограничение незавершённой работы"),
            ("делегирование", "выбор исполнителя, чёткая постановка задачи, полномочия, сроки и контроль результата")
        ]),
        ["General"] = ("Общие вопросы",
        [
            ("ваши сильные стороны", "конкретные навыки, примеры из учёбы или работы, результат и польза для команды"),
            ("работа в команде", "роль в команде, общение, помощь коллегам, общий результат и разрешение разногласий"),
            ("трудная ситуация", "описание ситуации, задача, ваши действия и результат по методу STAR"),
            ("самообучение", "источники знаний, план обучения, практика, курсы и применение нового навыка"),
            ("профессиональные цели", "цели на несколько лет, развитие навыков, связь с должностью и компанией"),
            ("ошибка в работе", "признание ошибки, анализ причин, исправление и выводы на будущее"),
            ("тайм-менеджмент", "планирование дня, приоритеты, дедлайны, борьба с прокрастинацией и инструменты"),
            ("обратная связь", "принятие критики, уточняющие вопросы, изменение поведения и конструктивная обратная связь коллегам")
        ])
    };

    private static readonly string[] Levels = ["Junior", "Middle", "Senior"];

    public static int InterviewCost(ToolsInterviewRequest req) => StubStore.EstimateBallots(3 + Math.Clamp(req.QuestionCount, 1, 30) / 5, 0);

    /// <summary>
    /// Questions from the track's topics, worded for the level (a topic asked again gets the next
    /// level's wording). Q&amp;A and Test hand out every question with its reference answer at once;
    /// Simulation asks the first one and waits for answers.
    /// </summary>
    public static StubInterview ComposeInterview(ToolsInterviewRequest req, Guid userId, out string title)
    {
        var (trackName, topics) = Tracks.GetValueOrDefault(req.Track ?? "", Tracks["General"]);
        var level = Math.Max(0, Array.FindIndex(Levels, l => l.Equals(req.Level, StringComparison.OrdinalIgnoreCase)));
        var count = Math.Clamp(req.QuestionCount, 1, 30);
        var mode = req.Mode ?? "QA";
        var questions = Enumerable.Range(0, count).Select((string Question, string Reference) (i) =>
        {
            var (topic, points) = topics[i % topics.Length];
            return ((level + i / topics.Length) % 3) switch
            {
                0 => ($"Расскажите, что вы знаете о теме «{topic}».", $"Ключевое: {points}."),
                1 => ($"Как вы применяли «{topic}» на практике и с какими трудностями столкнулись?",
                    $"Ключевое: {points}. Подкрепите примером из проекта: что сделали и какой получили результат."),
                _ => ($"Как бы вы выстроили подход к теме «{topic}» в команде и как оценили бы результат?",
                    $"Ключевое: {points}. Опишите принятые решения, их компромиссы, влияние на команду и метрики результата.")
            };
        }).ToList();

        var simulation = mode.Equals("Simulation", StringComparison.OrdinalIgnoreCase);
        var interview = new StubInterview
        {
            UserId = userId, TotalQuestions = count, IsSimulation = simulation, Questions = questions,
            AnsweredCount = simulation ? 0 : count, IsCompleted = !simulation
        };
        var kind = simulation ? "симуляция" : mode.Equals("Test", StringComparison.OrdinalIgnoreCase) ? "тест" : "вопросы и ответы";
        interview.Messages.Add(new("assistant", $"Собеседование «{trackName}», уровень {Levels[level]}, {kind}: {count} вопрос(ов)."));
        if (simulation)
            interview.Messages.Add(new("assistant", $"Вопрос 1 из {count}. {questions[0].Question}"));
        else if (kind == "тест")
            for (var i = 0; i < count; i++)
            {
                var options = new[] { i, i + 1, i + 2 }.Select(k => topics[k % topics.Length].Points).ToList();
                var correct = i % 3;
                (options[0], options[correct]) = (options[correct], options[0]);
                var text = $"Вопрос {i + 1}. {questions[i].Question}\nКакой ответ полнее раскрывает тему?\n" +
                           string.Join("\n", options.Select((o, k) => $"{k + 1}) {o}"));
                interview.Messages.Add(new("assistant", text, $"Верный вариант {correct + 1}. {questions[i].Reference}"));
            }
        else
            for (var i = 0; i < count; i++)
                interview.Messages.Add(new("assistant", $"Вопрос {i + 1}. {questions[i].Question}", questions[i].Reference));
        title = $"Собеседование: {trackName}, {Levels[level]}";
        return interview;
    }

    /// <summary>
    /// Judges the simulation's current answer by how many of the reference's key words (by stem)
    /// it uses, then asks the next question or closes the session with the average score.
    /// </summary>
    public static void JudgeAnswer(StubInterview interview, string answer)
    {
        var (_, reference) = interview.Questions[interview.AnsweredCount];
        var keys = Stems(reference.Split('.')[0].Replace("Ключевое:", "")).Distinct().ToList();
        var said = answer.ToLowerInvariant();
        var hit = keys.Where(said.Contains).ToList();
        var score = keys.Count == 0 ? 0 : hit.Count * 100 / keys.Count;
        var verdict = score >= 50 ? "Хороший ответ" : score >= 20 ? "Частично верно" : "Ответ не раскрывает тему";
        interview.Scores.Add(score);
        interview.Messages.Add(new("user", answer));
        interview.Messages.Add(new("assistant",
            $"{verdict}: совпадение с эталоном {score}% ({hit.Count} из {keys.Count} ключевых понятий).", reference));
        interview.AnsweredCount++;
        if (interview.AnsweredCount < interview.TotalQuestions)
        {
            interview.Messages.Add(new("assistant",
                $"Вопрос {interview.AnsweredCount + 1} из {interview.TotalQuestions}. {interview.Questions[interview.AnsweredCount].Question}"));
            return;
        }
        interview.IsCompleted = true;
        interview.Messages.Add(new("assistant",
            $"Собеседование завершено. Средняя оценка: {(int)interview.Scores.Average()}% по {interview.TotalQuestions} ответам."));
    }

    // ---- exam ----

    private static readonly string[] AllExamFormats = ["Tickets", "Tests", "Flashcards", "OpenQuestions"];

    /// <summary>The asked formats from the flags' JSON text ("Tickets, Tests" or "All").</summary>
    public static List<string> ExamFormats(string? formats)
    {
        var asked = (formats ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return asked.Contains("All") ? [.. AllExamFormats] : AllExamFormats.Where(asked.Contains).ToList();
    }

    public static int ExamCost(ToolsExamRequest req) =>
        StubStore.EstimateBallots(2 + 2 * Math.Max(1, ExamFormats(req.Formats).Count), req.PlainText?.Length ?? 0);

    /// <summary>
    /// Items from sentences spread over the text, each around its key word: tickets answer with the
    /// sentence, tests blank the key word out (the other options are key words of other sentences),
    /// flashcards pair the word with its sentence, open questions hint at it.
    /// </summary>
    public static object ComposeExam(StubStudyText doc, List<string> formats)
    {
        var sentences = doc.Spread(8);
        var keys = sentences.Select(s => KeyWord(doc, s)).ToList();
        var heading = doc.Headings.FirstOrDefault();
        var items = sentences.Select((s, i) => (Sentence: s, Key: keys[i], Index: i)).ToList();
        return new
        {
            tickets = !formats.Contains("Tickets") ? [] : items.Select(x => new
            {
                question = $"Билет {x.Index + 1}. {(heading is null ? "" : $"{heading}: ")}раскройте понятие «{x.Key}».",
                answer = x.Sentence
            }).ToList(),
            tests = !formats.Contains("Tests") ? [] : items.Select(x =>
            {
                var options = keys.Where(k => !k.StartsWith(Stem(x.Key), StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Skip(x.Index % 2).Take(3).ToList();
                options.Insert(Math.Min(x.Index % 4, options.Count), x.Key);
                return new
                {
                    question = $"Какое слово пропущено: «{ReplaceWord(x.Sentence, x.Key, "_____")}»",
                    options
                };
            }).ToList(),
            flashcards = !formats.Contains("Flashcards") ? [] : items.Select(x => new
            {
                front = char.ToUpperInvariant(x.Key[0]) + x.Key[1..],
                back = x.Sentence
            }).ToList(),
            openQuestions = !formats.Contains("OpenQuestions") ? [] : items.Select(x => new
            {
                question = $"Объясните своими словами, какую роль в материале играет «{x.Key}», и приведите пример.",
                hint = $"Опорная мысль: {StubStudyText.Quote(x.Sentence, 10)}"
            }).ToList()
        };
    }

    /// <summary>The sentence's word that is one of the text's key terms, else its longest word.</summary>
    private static string KeyWord(StubStudyText doc, string sentence)
    {
        var words = Words(sentence).ToList();
        foreach (var (term, _) in doc.Terms)
        {
            var stem = term[..Math.Min(term.Length, 7)];
            var form = words.FirstOrDefault(w => w.StartsWith(stem, StringComparison.OrdinalIgnoreCase));
            if (form is not null)
                return form.ToLowerInvariant();
        }
        return words.MaxBy(w => w.Length)?.ToLowerInvariant() ?? "понятие";
    }

    private static string ReplaceWord(string sentence, string word, string with) =>
        Regex.Replace(sentence, $@"(?<!\p{{L}}){Regex.Escape(word)}(?!\p{{L}})", with, RegexOptions.IgnoreCase);

    // ---- presentation ----

    public static int PresentationCost(ToolsPresentationRequest req) =>
        StubStore.EstimateBallots(4 + Math.Clamp(req.SlideCount, 3, 30) / 5, req.PlainText?.Length ?? 0);

    /// <summary>
    /// A title slide from the theme, then the text's sentences split evenly over the other slides;
    /// each slide is titled by the section its first sentence belongs to (by the sentence's opening
    /// words once that section has a slide) and carries the sentences as bullets.
    /// </summary>
    public static StubPresentation ComposePresentation(StubStudyText doc, string theme, string fileName, int count)
    {
        var terms = doc.Terms.Take(4).Select(t => t.Term).ToList();
        var slides = new List<StubSlide>
        {
            new(theme,
                [$"Источник: {fileName}", $"{count} слайдов, {doc.Words} слов текста",
                 terms.Count > 0 ? $"Ключевые понятия: {string.Join(", ", terms)}" : $"Тема: {theme}"],
                $"Представьте тему «{theme}» и коротко назовите план выступления.")
        };
        var content = count - 1;
        var sentences = doc.Sentences.Count > 0 ? doc.Sentences : [doc.Text.Trim()];
        for (var i = 0; i < content; i++)
        {
            var from = i * sentences.Count / content;
            var to = Math.Max(from + 1, (i + 1) * sentences.Count / content);
            var group = Enumerable.Range(from, to - from).Select(k => sentences[k % sentences.Count]).ToList();
            var section = doc.Headings.FirstOrDefault(h => doc.Sections[h].Contains(group[0], StringComparison.Ordinal));
            var title = section is not null && slides.All(s => s.Title != section)
                ? section
                : StubStudyText.Quote(group[0], 6).TrimEnd('.', '!', '?', '…', ',', ';', ':');
            if (slides.Any(s => s.Title == title))
                title = $"{title} ({i + 1})";
            slides.Add(new StubSlide(title, group.Take(4).Select(s => StubStudyText.Quote(s, 14)).ToList(),
                $"Расскажите своими словами: {group[0]}"));
        }
        return new StubPresentation(slides);
    }

    // ---- knowledge base ----

    /// <summary>Documents holding every query word (by stem), with a snippet around the first hit.</summary>
    public static List<(string Title, string Snippet)> SearchDocuments(StubKnowledgeCollection collection, string query)
    {
        var stems = QueryStems(query);
        if (stems.Count == 0)
            return [];
        var hits = new List<(string, string)>();
        foreach (var doc in collection.Documents)
        {
            if (!stems.All(s => doc.Text.Contains(s, StringComparison.OrdinalIgnoreCase)))
                continue;
            var at = stems.Min(s => doc.Text.IndexOf(s, StringComparison.OrdinalIgnoreCase));
            var start = Math.Max(0, at - 60);
            var end = Math.Min(doc.Text.Length, at + 140);
            var snippet = doc.Text[start..end].Replace('\n', ' ').Trim();
            hits.Add((doc.Title, (start > 0 ? "…" : "") + snippet + (end < doc.Text.Length ? "…" : "")));
        }
        return hits;
    }

    /// <summary>Up to three sentences of the collection using most of the question's words.</summary>
    public static List<(string Title, string Passage)> MatchingPassages(StubKnowledgeCollection collection, string question)
    {
        var stems = QueryStems(question);
        return collection.Documents
            .SelectMany(d => StubStudyText.Of(d.Text).Sentences.Select(s =>
                (d.Title, Passage: s, Score: stems.Count(st => s.Contains(st, StringComparison.OrdinalIgnoreCase)))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Take(3)
            .Select(x => (x.Title, x.Passage))
            .ToList();
    }

    public static string ComposeKnowledgeAnswer(string collection, string question, List<(string Title, string Passage)> passages)
    {
        if (passages.Count == 0)
            return $"В коллекции «{collection}» нет фрагментов, отвечающих на вопрос «{question}». " +
                   "Добавьте документы по этой теме или сформулируйте вопрос иначе.";
        var answer = new StringBuilder($"Ответ на вопрос «{question}» по материалам коллекции «{collection}»:\n\n");
        foreach (var (title, passage) in passages)
            answer.AppendLine($"— {passage} (документ «{title}»)");
        answer.Append($"\nИсточники: {string.Join(", ", passages.Select(p => $"«{p.Title}»").Distinct())}.");
        return answer.ToString();
    }

    // ---- mentor ----

    /// <summary>
    /// A reply that ties the question's key words to the profile: its university and specialty, and
    /// the discipline the question is closest to. "explain" explains the question step by step (the
    /// thread's previous one when asked about "the last question"); "prepare" gives a preparation checklist.
    /// </summary>
    public static string ComposeMentorReply(StubMentorProfile profile, List<StubMentorMessage> history, string message, string? quickAction)
    {
        var topic = quickAction == "explain" && message.Contains("последн", StringComparison.OrdinalIgnoreCase)
            ? history.LastOrDefault(m => m.Role == "user")?.Content ?? message
            : message;
        var keys = QueryWords(topic).Where(w => w.Length >= 5).Take(4).ToList();
        var disciplines = SplitList(profile.Disciplines);
        var discipline = disciplines.FirstOrDefault(d => keys.Any(k => d.Contains(Stem(k), StringComparison.OrdinalIgnoreCase)))
                         ?? disciplines.FirstOrDefault();
        var main = keys.MaxBy(k => k.Length);
        var concepts = keys.Count > 0 ? string.Join(", ", keys) : StubStudyText.Quote(topic, 6);
        var who = profile.University.Length + profile.Specialty.Length > 0
            ? $"Учитываю ваш профиль: {Join(profile.University, profile.Specialty.Length > 0 ? $"специальность «{profile.Specialty}»" : "")}."
            : "Заполните профиль (вуз, специальность, дисциплины) — советы станут точнее.";
        var link = discipline is null ? "" : $" Свяжите это с дисциплиной «{discipline}»: найдите тему в её программе и конспектах.";
        return quickAction switch
        {
            "explain" =>
                $"Объясняю простыми словами: «{StubStudyText.Quote(topic, 14)}». {who}\n" +
                $"1) Ключевые понятия: {concepts} — дайте каждому определение в одно предложение.\n" +
                $"2) Разберите, как они связаны между собой, на простом примере.{link}\n" +
                $"3) Проверьте себя: объясните «{main ?? "тему"}» другу без терминов.",
            "prepare" =>
                $"План подготовки к занятию{(discipline is null ? "" : $" по дисциплине «{discipline}»")}. {who}\n" +
                $"1) Повторите конспект и учебник по теме: {concepts}.\n" +
                "2) Решите 2–3 задачи или ответьте на контрольные вопросы по этой теме.\n" +
                $"3) Запишите вопросы преподавателю о том, что осталось неясным в «{StubStudyText.Quote(message, 8)}».",
            _ =>
                $"Вы спросили: «{StubStudyText.Quote(message, 20)}». {who}\n" +
                $"Ключевые понятия вопроса: {concepts}.{link}\n" +
                $"Следующий шаг: составьте краткий конспект по понятию «{main ?? "темы"}» и проверьте себя вопросами."
        };
    }

    /// <summary>Markdown plan, one section per week; the weeks' focus cycles through the profile's disciplines (or the goal's words).</summary>
    public static string ComposePlan(StubMentorProfile profile, string goal, int weeks)
    {
        var focus = SplitList(profile.Disciplines);
        if (focus.Count == 0)
            focus = QueryWords(goal).Where(w => w.Length >= 5).ToList();
        if (focus.Count == 0)
            focus = [goal];
        var plan = new StringBuilder($"# План обучения: {goal}\n\n");
        if (profile.University.Length + profile.Specialty.Length > 0)
            plan.Append($"{Join(profile.University, profile.Specialty.Length > 0 ? $"специальность «{profile.Specialty}»" : "")}\n\n");
        plan.Append($"Срок: {weeks} нед.\n");
        for (var week = 1; week <= weeks; week++)
        {
            var topic = focus[(week - 1) % focus.Count];
            var stage = week == 1 ? "введение и основные понятия" : week == weeks ? "повторение и итоговая проверка" : "углубление и практика";
            plan.Append($"\n## Неделя {week}: {topic}\n")
                .Append($"- Теория: «{topic}» — {stage}.\n")
                .Append($"- Практика: 3–4 задачи по теме «{topic}», связанные с целью «{goal}».\n")
                .Append($"- Итог недели: конспект на одну страницу и самопроверка по «{topic}».\n");
        }
        return plan.ToString();
    }

    // ---- shared ----

    public static string Short(string text, int chars = 40)
    {
        var line = text.Replace('\n', ' ').Trim();
        return line.Length <= chars ? line : line[..chars].TrimEnd() + "…";
    }

    private static string Join(params string[] parts) => string.Join(", ", parts.Where(p => p.Length > 0));

    private static List<string> SplitList(string text) =>
        text.Split([',', ';', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    private static IEnumerable<string> Words(string text) => WordPattern().Matches(text).Select(m => m.Value);

    private static List<string> QueryWords(string text) =>
        Words(text).Where(w => w.Length >= 3 && !QueryStopWords.Contains(w)).Select(w => w.ToLowerInvariant()).Distinct().ToList();

    private static List<string> QueryStems(string text) => QueryWords(text).Select(Stem).Distinct().ToList();

    private static IEnumerable<string> Stems(string text) => Words(text).Where(w => w.Length >= 4).Select(w => Stem(w.ToLowerInvariant()));

    /// <summary>The word without its last two letters (at least five kept), so word forms match.</summary>
    private static string Stem(string word) => word.Length <= 5 ? word : word[..Math.Max(5, word.Length - 2)];

    [GeneratedRegex(@"\p{L}[\p{L}\-]*")]
    private static partial Regex WordPattern();
}
