// Stand-in for the product's API server (see README): interview trainer, exam materials, presentations with PPTX, knowledge base and mentor; results are composed from the request's own text and fields.
using static ZenveVan.ApiStub.StubAssistantTools;
using static ZenveVan.ApiStub.StubStudyTools;

namespace ZenveVan.ApiStub;

public sealed record ToolsInterviewRequest(string? Track, string? Level, string? Mode, int QuestionCount);

public sealed record ToolsInterviewAnswer(string? UserAnswer);

public sealed record ToolsExamRequest(string? PlainText, string? FileName, string? Formats);

public sealed record ToolsPresentationRequest(string? PlainText, string? FileName, string? Theme, int SlideCount);

public sealed record ToolsNameRequest(string? Name);

public sealed record ToolsDocumentRequest(string? Title, string? PlainText);

public sealed record ToolsQuestionRequest(string? Question);

public sealed record ToolsMentorProfile(string? University, string? Specialty, string? Disciplines);

public sealed record ToolsMentorChatRequest(Guid? ThreadId, string? Message, string? QuickAction);

public sealed record ToolsMentorPlanRequest(string? Goal, int Weeks);

public static partial class StubServer
{
    static partial void MapAssistantTools(WebApplication app)
    {
        var api = app.MapUserGroup("/api/assistant");

        api.MapPost("/interview/estimate", (ToolsInterviewRequest req) =>
            Results.Ok(new { estimatedBallots = InterviewCost(req) }));

        api.MapPost("/interview/run", (ToolsInterviewRequest req, HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            var interview = ComposeInterview(req, user.Id, out var title);
            var result = store.RunPaid(user, "Interview", title, InterviewCost(req), "", () => interview);
            lock (store.Gate)
                if (store.AssistantSessions.LastOrDefault(s => ReferenceEquals(s.Result, interview)) is { } session)
                    store.Interviews[interview.SessionId = session.Id] = interview;
            return result;
        });

        api.MapPost("/interview/{id:guid}/next", (Guid id, ToolsInterviewAnswer req, HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
            {
                if (!store.Interviews.TryGetValue(id, out var interview) || interview.UserId != user.Id)
                    return StubAuth.Error("Сессия собеседования не найдена.", 404);
                if (!interview.IsSimulation || interview.IsCompleted || string.IsNullOrWhiteSpace(req.UserAnswer))
                    return Refuse("invalid_input");
                JudgeAnswer(interview, req.UserAnswer.Trim());
                return Results.Ok(new { success = true, session = interview.Snapshot() });
            }
        });

        api.MapPost("/exam/estimate", (ToolsExamRequest req) =>
            TextError(req.PlainText) is { } error
                ? StubAuth.Error(ErrorText(error))
                : Results.Ok(new { estimatedBallots = ExamCost(req) }));

        api.MapPost("/exam/run", (ToolsExamRequest req, HttpContext ctx, StubStore store) =>
        {
            if ((TextError(req.PlainText) ?? (ExamFormats(req.Formats).Count == 0 ? "invalid_input" : null)) is { } error)
                return Refuse(error);
            var fileName = string.IsNullOrWhiteSpace(req.FileName) ? "exam-material.txt" : req.FileName;
            return store.RunPaid(ctx.User(), "Exam", $"Экзамен: {fileName}", ExamCost(req), req.PlainText!,
                () => ComposeExam(StubStudyText.Of(req.PlainText!), ExamFormats(req.Formats)));
        });

        api.MapPost("/presentation/estimate", (ToolsPresentationRequest req) =>
            TextError(req.PlainText) is { } error
                ? StubAuth.Error(ErrorText(error))
                : Results.Ok(new { estimatedBallots = PresentationCost(req) }));

        api.MapPost("/presentation/run", (ToolsPresentationRequest req, HttpContext ctx, StubStore store) =>
        {
            if (TextError(req.PlainText) is { } error)
                return Refuse(error);
            var fileName = string.IsNullOrWhiteSpace(req.FileName) ? "presentation-source.txt" : req.FileName;
            var theme = string.IsNullOrWhiteSpace(req.Theme) ? Path.GetFileNameWithoutExtension(fileName) : req.Theme.Trim();
            return store.RunPaid(ctx.User(), "Presentation", $"Презентация: {theme}", PresentationCost(req), req.PlainText!,
                () => ComposePresentation(StubStudyText.Of(req.PlainText!), theme, fileName, Math.Clamp(req.SlideCount, 3, 30)));
        });

        api.MapGet("/presentation/{id:guid}/pptx", (Guid id, HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            StubPresentation? deck;
            lock (store.Gate)
                deck = store.AssistantSessions.FirstOrDefault(s => s.Id == id && s.UserId == user.Id)?.Result as StubPresentation;
            return deck is null
                ? StubAuth.Error("Презентация не найдена.", 404)
                : Results.File(StubPptx.Build(deck.Slides), StubPptx.ContentType, "presentation.pptx");
        });

        MapKnowledge(app.MapUserGroup("/api/knowledge/collections"));
        MapMentor(app.MapUserGroup("/api/mentor"));
    }

    private static void MapKnowledge(RouteGroupBuilder api)
    {
        api.MapGet("", (HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
                return Results.Ok(store.KnowledgeCollections.Where(c => c.UserId == user.Id)
                    .Select(c => new { id = c.Id, name = c.Name, documentCount = c.Documents.Count }).ToList());
        });

        api.MapPost("", (ToolsNameRequest req, HttpContext ctx, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(req.Name))
                return StubAuth.Error("Введите название коллекции.");
            var collection = new StubKnowledgeCollection { UserId = ctx.User().Id, Name = req.Name.Trim() };
            lock (store.Gate)
                store.KnowledgeCollections.Add(collection);
            return Results.Ok(new { id = collection.Id, name = collection.Name, documentCount = 0 });
        });

        api.MapGet("/{id:guid}/documents", (Guid id, HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return FindCollection(store, ctx, id) is { } c
                    ? Results.Ok(c.Documents.Select(d => new { id = d.Id, title = d.Title, charCount = d.Text.Length }).ToList())
                    : CollectionNotFound();
        });

        api.MapPost("/{id:guid}/documents", (Guid id, ToolsDocumentRequest req, HttpContext ctx, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(req.PlainText))
                return StubAuth.Error("Вставьте текст документа.");
            lock (store.Gate)
            {
                if (FindCollection(store, ctx, id) is not { } c)
                    return CollectionNotFound();
                var doc = new StubKnowledgeDocument(Guid.NewGuid(), string.IsNullOrWhiteSpace(req.Title) ? "Документ" : req.Title.Trim(), req.PlainText.Trim());
                c.Documents.Add(doc);
                return Results.Ok(new { id = doc.Id, title = doc.Title, charCount = doc.Text.Length });
            }
        });

        api.MapGet("/{id:guid}/search", (Guid id, string? q, HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return FindCollection(store, ctx, id) is { } c
                    ? Results.Ok(SearchDocuments(c, q ?? "").Select(h => new { documentTitle = h.Title, snippet = h.Snippet }).ToList())
                    : CollectionNotFound();
        });

        api.MapPost("/{id:guid}/query", (Guid id, ToolsQuestionRequest req, HttpContext ctx, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(req.Question))
                return Refuse("invalid_input");
            var question = req.Question.Trim();
            StubKnowledgeCollection? collection;
            List<(string Title, string Passage)> passages;
            lock (store.Gate)
            {
                collection = FindCollection(store, ctx, id);
                passages = collection is null ? [] : MatchingPassages(collection, question);
            }
            if (collection is null)
                return CollectionNotFound();
            return store.RunPaid(ctx.User(), "KnowledgeBase", $"База знаний: {Short(question)}",
                StubStore.EstimateBallots(2, passages.Sum(p => p.Passage.Length)), question,
                () => ComposeKnowledgeAnswer(collection.Name, question, passages));
        });
    }

    private static StubKnowledgeCollection? FindCollection(StubStore store, HttpContext ctx, Guid id) =>
        store.KnowledgeCollections.FirstOrDefault(c => c.Id == id && c.UserId == ctx.User().Id);

    private static IResult CollectionNotFound() => StubAuth.Error("Коллекция не найдена.", 404);

    private static void MapMentor(RouteGroupBuilder api)
    {
        api.MapGet("/profile", (HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return Results.Ok(store.MentorProfiles.GetValueOrDefault(ctx.User().Id) ?? new StubMentorProfile("", "", ""));
        });

        api.MapPut("/profile", (ToolsMentorProfile req, HttpContext ctx, StubStore store) =>
        {
            var profile = new StubMentorProfile(req.University?.Trim() ?? "", req.Specialty?.Trim() ?? "", req.Disciplines?.Trim() ?? "");
            lock (store.Gate)
                store.MentorProfiles[ctx.User().Id] = profile;
            return Results.Ok(profile);
        });

        api.MapGet("/threads", (HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
                return Results.Ok(store.MentorThreads.Where(t => t.UserId == user.Id).OrderByDescending(t => t.UpdatedAt)
                    .Select(t => new { id = t.Id, title = t.Title }).ToList());
        });

        api.MapGet("/threads/{id:guid}/messages", (Guid id, HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
                return store.MentorThreads.FirstOrDefault(t => t.Id == id && t.UserId == user.Id) is { } thread
                    ? Results.Ok(thread.Messages.ToList())
                    : StubAuth.Error("Диалог не найден.", 404);
        });

        api.MapPost("/chat", (ToolsMentorChatRequest req, HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            if (string.IsNullOrWhiteSpace(req.Message))
                return Refuse("invalid_input");
            var message = req.Message.Trim();
            lock (store.Gate)
            {
                var thread = req.ThreadId is { } threadId
                    ? store.MentorThreads.FirstOrDefault(t => t.Id == threadId && t.UserId == user.Id)
                    : null;
                if (req.ThreadId is not null && thread is null)
                    return StubAuth.Error("Диалог не найден.", 404);
                var profile = store.MentorProfiles.GetValueOrDefault(user.Id) ?? new StubMentorProfile("", "", "");
                return store.RunPaid(user, "Mentor", $"Наставник: {Short(message)}", StubStore.EstimateBallots(1, message.Length), message, () =>
                {
                    if (thread is null)
                        store.MentorThreads.Add(thread = new StubMentorThread { UserId = user.Id, Title = Short(message) });
                    var reply = new StubMentorMessage("assistant", ComposeMentorReply(profile, thread.Messages, message, req.QuickAction));
                    thread.Messages.Add(new StubMentorMessage("user", message));
                    thread.Messages.Add(reply);
                    thread.UpdatedAt = DateTime.UtcNow;
                    return new { threadId = thread.Id, assistantMessage = reply };
                });
            }
        });

        api.MapPost("/plan", (ToolsMentorPlanRequest req, HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            if (string.IsNullOrWhiteSpace(req.Goal))
                return Refuse("invalid_input");
            var weeks = Math.Clamp(req.Weeks, 1, 12);
            StubMentorProfile profile;
            lock (store.Gate)
                profile = store.MentorProfiles.GetValueOrDefault(user.Id) ?? new StubMentorProfile("", "", "");
            return store.RunPaid(user, "Mentor", $"План обучения: {Short(req.Goal.Trim())}", StubStore.EstimateBallots(2 + weeks / 2, 0),
                req.Goal, () => ComposePlan(profile, req.Goal.Trim(), weeks));
        });
    }
}
