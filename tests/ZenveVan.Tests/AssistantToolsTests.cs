/*
 * Drives the interview trainer, exam materials, presentation wizard, knowledge base and mentor
 * chat through their view models, for a user whose Student+ plan is paid through the stub's
 * payment hook. StudyText is a short three-section biology text. It is written to a temporary file
 * and fed in through a queued open-dialog answer, so produced answers, cards and slide titles can
 * be traced back to its sentences and headings. Some pages keep loading after their command's Task
 * ends. WaitUntil polls for the expected state, and Settle also waits so that a late reply after
 * rapid selection changes has time to arrive.
 */
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using ZenveVan.Mac.ViewModels;
using ZenveVan.Mac.Views;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.Interfaces;
using P = DocumentFormat.OpenXml.Presentation;

namespace ZenveVan.Tests;

/// <summary>Interview trainer, exam materials, presentations with PPTX, knowledge base and mentor, through their pages' view models.</summary>
public class AssistantToolsTests
{
    /// <summary>
    /// Three headings, each followed by plain sentences: the headings become section and slide
    /// titles, and the sentences are what tickets, cards and fill-in tests are checked against.
    /// </summary>
    private const string StudyText = """
        Фотосинтез
        Фотосинтез — это процесс образования органических веществ из углекислого газа и воды на свету. Хлорофилл поглощает энергию солнечного света в хлоропластах листьев. Световая фаза фотосинтеза протекает на мембранах тилакоидов и даёт молекулы АТФ. Темновая фаза использует АТФ для синтеза глюкозы в цикле Кальвина.
        Дыхание растений
        Дыхание растений идёт круглосуточно во всех живых клетках. При дыхании глюкоза окисляется до углекислого газа и воды с выделением энергии. Митохондрии являются главным местом клеточного дыхания.
        Транспорт веществ
        Вода поднимается от корней к листьям по сосудам ксилемы. Органические вещества перемещаются от листьев по ситовидным трубкам флоэмы. Испарение воды листьями создаёт присасывающую силу транспирации.
        """;

    [AvaloniaFact]
    public async Task Interview_QaAndTestGiveReferenceAnswers_SimulationJudgesAnswersUntilCompleted()
    {
        using var host = await StartSubscribedAsync();
        var vm = host.Get<InterviewViewModel>();
        vm.Track = InterviewTrack.Programming;
        vm.QuestionCount = 3;

        await vm.StartCommand.ExecuteAsync(null);
        // Four messages: the first, then three questions that each carry a reference answer, as
        // the Skip(1) check requires.
        Assert.Equal(4, vm.Messages.Count);
        Assert.All(vm.Messages.Skip(1), m => Assert.True(m.HasReferenceAnswer));
        Assert.Equal("3/3", vm.ProgressLabel);

        vm.Mode = InterviewMode.Test;
        await vm.StartCommand.ExecuteAsync(null);
        Assert.Contains("\n1) ", vm.Messages[1].Text);
        Assert.StartsWith("Верный вариант", vm.Messages[1].ReferenceAnswer);
        Assert.False(vm.NextCommand.CanExecute(null));

        vm.Mode = InterviewMode.Simulation;
        vm.QuestionCount = 2;
        await vm.StartCommand.ExecuteAsync(null);
        // Simulation starts at 0/2 with no reference answer shown. Each Next judges the typed
        // answer, attaches the reference to that judgement, advances the count and asks the next
        // question.
        Assert.Equal("0/2", vm.ProgressLabel);
        Assert.False(vm.Messages.Last().HasReferenceAnswer);
        vm.UserAnswer = "Массив, стек, очередь и хеш-таблица; выбор зависит от скорости доступа и поиска.";
        await vm.NextCommand.ExecuteAsync(null);
        Assert.Equal("1/2", vm.ProgressLabel);
        Assert.Contains(vm.Messages, m => m.Text.StartsWith("Хороший ответ") && m.HasReferenceAnswer);
        Assert.StartsWith("Вопрос 2 из 2", vm.Messages.Last().Text);

        vm.UserAnswer = "Не знаю.";
        await vm.NextCommand.ExecuteAsync(null);
        // After the last answer the session is completed at 100 percent, and Next stays disabled
        // even with new text typed.
        Assert.True(vm.IsCompleted);
        Assert.Equal(100, vm.ProgressPercent);
        Assert.Contains(vm.Messages, m => m.Text.StartsWith("Ответ не раскрывает тему"));
        vm.UserAnswer = "ещё";
        Assert.False(vm.NextCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task Exam_AllFourFormatsFillFromTheFile_NoFormatTurnsGenerateOff()
    {
        using var host = await StartSubscribedAsync();
        var vm = host.Get<ExamHubViewModel>();
        host.Dialogs.OpenAnswers.Enqueue([StudyFile()]);
        await vm.BrowseFileCommand.ExecuteAsync(null);

        await vm.GenerateCommand.ExecuteAsync(null);
        Assert.True(vm.HasResult);
        Assert.NotEmpty(vm.TicketItems);
        Assert.All(vm.TicketItems, t => Assert.Contains(t.Answer, StudyText));
        // For each test item, the text between « and » in the question, with the _____ blank
        // replaced by one of its options, must occur in the source text (ignoring case). This
        // shows that at least one option really completes a source sentence.
        Assert.All(vm.TestItems, t => Assert.Contains(t.Options, o =>
            StudyText.Contains(t.Question.Split('«')[1].TrimEnd('»').Replace("_____", o), StringComparison.OrdinalIgnoreCase)));
        Assert.All(vm.FlashcardItems, f => Assert.Contains(f.Back, StudyText));
        Assert.All(vm.OpenQuestionItems, q => Assert.False(string.IsNullOrWhiteSpace(q.Hint)));
        // With all four formats on, the total must be four times the ticket count; for example, 5
        // tickets give 20 items.
        Assert.Equal(4 * vm.TicketItems.Count, vm.TotalStudyItems);

        // With no format chosen, both Generate and Estimate are disabled; turning flashcards back
        // on then yields only cards.
        vm.IncludeTickets = vm.IncludeTests = vm.IncludeFlashcards = vm.IncludeOpenQuestions = false;
        Assert.False(vm.GenerateCommand.CanExecute(null));
        Assert.False(vm.EstimateCommand.CanExecute(null));

        vm.IncludeFlashcards = true;
        await vm.GenerateCommand.ExecuteAsync(null);
        Assert.NotEmpty(vm.FlashcardItems);
        Assert.Empty(vm.TicketItems);
        Assert.Empty(vm.TestItems);
    }

    [AvaloniaFact]
    public async Task Presentation_AskedSlidesPageThrough_ExportedPptxHasTheirTitles()
    {
        using var host = await StartSubscribedAsync();
        var vm = host.Get<PresentationWizardViewModel>();
        host.Dialogs.OpenAnswers.Enqueue([StudyFile()]);
        await vm.BrowseFileCommand.ExecuteAsync(null);
        vm.Theme = "Жизнь растений";
        vm.SlideCount = 4;
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        await vm.GenerateCommand.ExecuteAsync(null);
        Assert.True(vm.IsSlidesStep);
        Assert.Contains(nameof(vm.CurrentSlide), raised); // the page shows the first slide, not a blank one
        // The deck has the 4 slides asked for, and NextSlide stays enabled up to the last one.
        Assert.Equal("1 / 4", vm.SlidePositionLabel);
        var titles = new List<string> { vm.CurrentSlide!.Title };
        while (vm.NextSlideCommand.CanExecute(null))
        {
            vm.NextSlideCommand.Execute(null);
            titles.Add(vm.CurrentSlide!.Title);
            Assert.NotEmpty(vm.CurrentSlide.Bullets);
        }
        // The first slide carries the theme and the second the text's first heading, and all four
        // titles differ.
        Assert.Equal(["Жизнь растений", "Фотосинтез"], titles.Take(2));
        Assert.Equal(4, titles.Distinct().Count());

        vm.NextStepCommand.Execute(null);
        var path = Path.Combine(host.DataDir, "deck.pptx");
        host.Dialogs.SaveAnswers.Enqueue(path);
        await vm.ExportPptxCommand.ExecuteAsync(null);
        using var deck = PresentationDocument.Open(path, false);
        var part = deck.PresentationPart!;
        // For each slide in the deck's order, takes the text of the shape whose placeholder type
        // is Title, so the saved titles can be compared in order with those paged through.
        var saved = part.Presentation.SlideIdList!.Elements<P.SlideId>()
            .Select(id => ((SlidePart)part.GetPartById(id.RelationshipId!)).Slide.Descendants<P.Shape>()
                .First(s => s.Descendants<P.PlaceholderShape>().Any(p => p.Type?.Value == P.PlaceholderValues.Title)).InnerText);
        Assert.Equal(titles, saved);
    }

    [AvaloniaFact]
    public async Task KnowledgeBase_CollectionWithTwoDocuments_SearchAndAskUseTheMatchingOne()
    {
        using var host = await StartSubscribedAsync();
        var vm = host.Get<KnowledgeBaseViewModel>();
        // The view is really shown with the view model as its DataContext, so the bound list box
        // takes part in selection, which the checks at the end rely on.
        new Window { Content = new KnowledgeBaseView { DataContext = vm } }.Show();
        await vm.InitializeAsync();
        vm.NewCollectionName = "   ";
        Assert.False(vm.CreateCollectionCommand.CanExecute(null));
        // The view model refuses a blank name on its own; calling the API client directly shows
        // the server also rejects a name of only whitespace.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            host.Get<IKnowledgeApiClient>().CreateCollectionAsync(new CreateKnowledgeCollectionRequest { Name = " " }));

        vm.NewCollectionName = "Биология";
        await vm.CreateCollectionCommand.ExecuteAsync(null);
        foreach (var (title, text) in new[]
                 {
                     ("Фотосинтез", "Фотосинтез идёт в хлоропластах клеток листа. Хлорофилл поглощает энергию солнечного света и запускает реакции. Из углекислого газа и воды образуется глюкоза."),
                     ("Клетка", "Клетка является основной единицей строения живых организмов. Ядро клетки хранит наследственную информацию в молекулах ДНК.")
                 })
        {
            vm.NewDocumentTitle = title;
            vm.NewDocumentText = text;
            await vm.AddDocumentCommand.ExecuteAsync(null);
        }
        Assert.Equal(2, vm.Documents.Count);

        // Both query words occur only in the Фотосинтез document, so the search must give one hit
        // whose snippet holds that sentence.
        vm.SearchQuery = "хлорофилл света";
        await vm.SearchCommand.ExecuteAsync(null);
        var hit = Assert.Single(vm.SearchResults);
        Assert.Equal("Фотосинтез", hit.DocumentTitle);
        Assert.Contains("Хлорофилл поглощает", hit.Snippet);

        // Ask runs with no new input after the search. Its answer must quote the matching
        // sentence, name its document and leave out the other document.
        await vm.AskCommand.ExecuteAsync(null);
        Assert.Contains("Хлорофилл поглощает энергию солнечного света", vm.ChatAnswer);
        Assert.Contains("«Фотосинтез»", vm.ChatAnswer);
        Assert.DoesNotContain("Клетка", vm.ChatAnswer);

        // A second view model instance sees one collection with both documents, so they were kept
        // by the server and not only in the first page's lists.
        var reopened = host.Get<KnowledgeBaseViewModel>();
        await reopened.InitializeAsync();
        Assert.Equal(2, Assert.Single(reopened.Collections).DocumentCount);

        // Refreshing the list keeps the chosen collection (the bound list box resets it on clear).
        vm.NewCollectionName = "Химия";
        await vm.CreateCollectionCommand.ExecuteAsync(null);
        await vm.LoadCollectionsCommand.ExecuteAsync(null);
        Assert.Equal("Химия", vm.SelectedCollection?.Name);

        // Choosing another collection before the first one's documents arrive shows only its own.
        var chemistry = vm.SelectedCollection!;
        // Switching to Биология and straight back starts two document loads. Settle waits for idle
        // plus 300 ms, so a late Биология reply would land in Documents if it were applied.
        vm.SelectedCollection = vm.Collections.Single(c => c.Name == "Биология");
        vm.SelectedCollection = chemistry;
        await Settle(() => !vm.IsBusy);
        Assert.Empty(vm.Documents);
    }

    [AvaloniaFact]
    public async Task Mentor_ProfileFirstMessageQuickActionsAndPlan_ThreadsReloadAndReopen()
    {
        using var host = await StartSubscribedAsync();
        var vm = host.Get<MentorChatViewModel>();
        await vm.InitializeAsync();
        vm.University = "МГУ";
        vm.Specialty = "Биология";
        vm.Disciplines = "Ботаника, Генетика";
        await vm.SaveProfileCommand.ExecuteAsync(null);

        vm.DraftMessage = "Как устроен фотосинтез в листьях?";
        await vm.SendMessageCommand.ExecuteAsync(null);
        // The reply arrives after the send command returns, so the count is polled; each exchange
        // adds the user's message and one reply.
        await WaitUntil(() => vm.Messages.Count == 2);
        Assert.Equal(Assert.Single(vm.Threads).Id, vm.CurrentThreadId);
        // The reply uses the saved profile: the university and specialty, plus the topic asked
        // about.
        Assert.Contains("МГУ", vm.Messages[1].Text);
        Assert.Contains("специальность «Биология»", vm.Messages[1].Text);
        Assert.Contains("фотосинтез", vm.Messages[1].Text);

        await vm.QuickActionCommand.ExecuteAsync("explain");
        await WaitUntil(() => vm.Messages.Count == 4);
        Assert.StartsWith("Объясняю простыми словами: «Как устроен фотосинтез", vm.Messages[3].Text);
        await vm.QuickActionCommand.ExecuteAsync("prepare");
        await WaitUntil(() => vm.Messages.Count == 6);
        // The prepare action names the first listed discipline.
        Assert.Contains("по дисциплине «Ботаника»", vm.Messages[5].Text);

        await vm.QuickActionCommand.ExecuteAsync("plan");
        Assert.StartsWith("# План обучения: План обучения по специальности Биология", vm.PlanMarkdown);
        // Splitting on the week heading gives one more piece than there are weeks, so 4 weeks give
        // 5 pieces. Week 2 takes the second discipline.
        Assert.Equal(4, vm.PlanMarkdown.Split("\n## Неделя").Length - 1);
        Assert.Contains("## Неделя 2: Генетика", vm.PlanMarkdown);

        // A fresh view model reloads the profile and threads. Selecting the thread brings back all
        // six messages in the same order.
        var again = host.Get<MentorChatViewModel>();
        await again.InitializeAsync();
        Assert.Equal("Ботаника, Генетика", again.Disciplines);
        again.SelectedThread = Assert.Single(again.Threads);
        await WaitUntil(() => again.Messages.Count == 6);
        Assert.Equal(vm.Messages.Select(m => m.Text), again.Messages.Select(m => m.Text));
        await again.NewThreadCommand.ExecuteAsync(null);
        again.DraftMessage = "Что почитать по генетике?";
        await again.SendMessageCommand.ExecuteAsync(null);
        await WaitUntil(() => again.Messages.Count == 2);
        Assert.Equal(2, again.Threads.Count);

        // Choosing another thread before the first one's messages arrive shows only its own.
        var second = again.SelectedThread!;
        // Switching away and straight back starts two message loads; after Settle, only the second
        // thread's two messages may remain.
        again.SelectedThread = again.Threads.Single(t => t.Id != second.Id);
        again.SelectedThread = second;
        await Settle(() => !again.IsBusy);
        Assert.Equal(2, again.Messages.Count);

        // A failed reload of the threads is told to the user and keeps the list.
        await host.Get<IAuthenticationService>().LogoutAsync();
        await again.LoadThreadsCommand.ExecuteAsync(null);
        Assert.StartsWith("Не удалось загрузить диалоги", host.MessageBox.Shown[^1]);
        Assert.Equal(2, again.Threads.Count);
    }

    /// <summary>A signed-in user whose Student+ plan is paid (its bonus баллы pay for the runs).</summary>
    private static async Task<ClientHost> StartSubscribedAsync()
    {
        var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        // A fresh GUID string is used for each purchase. The payment is then marked paid through
        // the stub-only route and client state refreshed, since the plan stays unset until
        // payment.
        var purchase = await host.Get<ISubscriptionClient>().PurchaseAsync("student_plus", Guid.NewGuid().ToString(), default);
        using var http = new HttpClient { BaseAddress = new Uri(host.ApiUrl) };
        (await http.PostAsync($"/stub/payments/{purchase.InternalPaymentId}/paid", null)).EnsureSuccessStatusCode();
        await host.Get<ISubscriptionStateService>().RefreshAsync();
        return host;
    }

    private static string StudyFile()
    {
        // A new temporary folder is made on each call, and it holds the text under the same file
        // name every time.
        var path = Path.Combine(Directory.CreateTempSubdirectory("zenvevan-study-").FullName, "биология.txt");
        File.WriteAllText(path, StudyText);
        return path;
    }

    /// <summary>Waits for the condition, then lets any answer still on its way arrive.</summary>
    private static async Task Settle(Func<bool> condition)
    {
        await WaitUntil(condition);
        // A fixed 300 ms after the condition holds. If the condition never holds, WaitUntil's
        // assertion ends the test first.
        await Task.Delay(300);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // At most 250 polls of 20 ms, about 5 seconds. The final Assert fails the test if the
        // condition is still false.
        for (var i = 0; i < 250 && !condition(); i++)
            await Task.Delay(20);
        Assert.True(condition());
    }
}
