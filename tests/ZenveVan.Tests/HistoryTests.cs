/*
 * Tests for the history hub, local dictionaries, support messages and moderator grants run a
 * client host against a stub server. Data is produced through the client's own services. The tests
 * then steer the stub through its /stub HTTP endpoints to age entries, mark payments paid, review
 * suggestions, and post replies or grants. Polling background workers are started, waited on with
 * a bounded loop, and stopped in finally blocks. Persistence is checked by starting a second host
 * over the first host's data folder.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using ZenveVan.Mac.ViewModels;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Models.Moderation;
using ZENVEVAN.Infrastructure.History;
using ZENVEVAN.Infrastructure.Moderation;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Tests;

/// <summary>History, dictionaries and support (issue 7) through their view models against the stub.</summary>
public class HistoryTests
{
    /// <summary>
    /// Builds a new client aimed at the host's API URL. Each caller disposes the client it gets.
    /// </summary>
    private static HttpClient Stub(ClientHost host) => new() { BaseAddress = new Uri(host.ApiUrl) };

    /// <summary>A real generation through the client's orchestrator; the server stores it in the history.</summary>
    private static async Task<string> GenerateAsync(ClientHost host, string theme, string student, string workType)
    {
        // Goes through the orchestrator instead of the page, with fixed form fields and the
        // catalog's default model. The progress reports are discarded.
        var result = await host.Get<IWorkflowOrchestrator>().GenerateAsync(new GenerationRequest
        {
            Theme = theme, WorkType = workType, Discipline = "Экономика", StudentName = student, StudentGroup = "ЭБ-21",
            TeacherName = "Орлов Пётр Ильич", TeacherPosition = "доцент", TemplateName = "Стандартный",
            AiModelId = host.Get<IAiModelCatalog>().DefaultModelId, SelectedUniversity = "СПбГЭУ"
        }, new Progress<int>(), CancellationToken.None);
        // The ! assumes the run succeeded. If there is no text, a null is returned and the
        // caller's later use of it fails.
        return result.GeneratedText!;
    }

    private static async Task<HistoryViewModel> OpenHistoryAsync(ClientHost host)
    {
        // The hub's initialization loads its tabs. Only the works tab's view model is returned
        // here.
        var hub = host.Get<HistoryHubViewModel>();
        await hub.InitializeAsync();
        return hub.WorksHistory;
    }

    private static string DocxText(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        // InnerText joins the runs of all paragraphs without separators, so checks match
        // substrings only.
        return doc.MainDocumentPart!.Document!.Body!.InnerText;
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Checks up to 400 times, 25 ms apart (about 10 seconds). It then asserts once more, so a
        // condition that never holds fails the test.
        for (var i = 0; i < 400 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }

    private static async Task<JsonElement> InboxAsync(ClientHost host)
    {
        using var http = Stub(host);
        // The inbox JSON has suggestions and messages arrays, which the tests filter by
        // fingerprint.
        return await http.GetFromJsonAsync<JsonElement>("/stub/moderation/inbox");
    }

    [Fact]
    public async Task History_ListsGenerationsNewestFirst_SearchFilters_TagSurvivesRestartAndFilters()
    {
        string dataDir;
        Guid firstId;
        using (var host = await ClientHost.StartAsync())
        {
            dataDir = host.DataDir;
            await host.SignInNewUserAsync();
            await host.CreditAsync(100);
            await GenerateAsync(host, "Инфляция в России", "Анна Смирнова", "Реферат");
            await GenerateAsync(host, "Рынок труда", "Борис Кузнецов", "Курсовая работа");

            var history = await OpenHistoryAsync(host);
            // The two runs come back newest first.
            Assert.Equal(["Рынок труда", "Инфляция в России"], history.FilteredEntries.Select(e => e.Entry.Theme));
            var newest = history.FilteredEntries[0];
            Assert.Equal(("Курсовая работа", "Борис Кузнецов"), (newest.Entry.WorkType, newest.StudentName));
            // The timestamp is in UTC and recent, within the last five minutes.
            Assert.True(newest.Entry.Timestamp > DateTime.UtcNow.AddMinutes(-5));

            // The lower-case fragment matches the capitalised theme, so search ignores case.
            history.SearchQuery = "инфляц";
            Assert.Equal(["Инфляция в России"], history.FilteredEntries.Select(e => e.Entry.Theme));
            history.SearchQuery = "";

            history.SelectedEntry = history.FilteredEntries.Single(e => e.Entry.Theme == "Инфляция в России");
            firstId = history.SelectedEntry.Entry.Id;
            var changed = new List<string?>();
            // Watched to show that the row raises TagsText after a tag is added, which lets a
            // bound view refresh.
            history.SelectedEntry.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            // Surrounding spaces are trimmed, and the row shows the tag with its #.
            history.NewTagText = " #экзамен ";
            history.AddTagCommand.Execute(null);
            Assert.Equal("#экзамен", history.SelectedEntry.TagsText);
            Assert.Contains("TagsText", changed);
            // The same word in capitals and without # counts as a duplicate and is refused.
            history.NewTagText = "ЭКЗАМЕН";
            history.AddTagCommand.Execute(null);
            Assert.Contains("Такая метка уже есть у этой записи.", host.MessageBox.Shown);
        }

        using (var restarted = await ClientHost.StartAsync(dataDir))
        {
            // The persisted session is restored first, so the restarted host is signed in before
            // history loads.
            await restarted.Get<IAuthenticationService>().TryRestorePersistedSessionAsync();
            var history = await OpenHistoryAsync(restarted);
            // Stored tags are listed without the #, while the filter label shows it. The filter
            // leaves only the entry tagged before the restart.
            Assert.Equal(["экзамен"], history.AvailableTags);
            history.SetTagFilterCommand.Execute("экзамен");
            Assert.Equal("Метка: #экзамен", history.ActiveTagFilterLabel);
            Assert.Equal([firstId], history.FilteredEntries.Select(e => e.Entry.Id));
        }
    }

    [Fact]
    public async Task History_DownloadsDocxAndMarkdown_PreviewsDocx_DeletesFromListAndServer()
    {
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        await host.CreditAsync(100);
        var text = await GenerateAsync(host, "Цифровые валюты центральных банков", "Вера Орлова", "Эссе");
        var history = await OpenHistoryAsync(host);
        var item = Assert.Single(history.FilteredEntries);
        // Splits the text into trimmed non-empty lines and takes the second one as a content
        // marker. It throws if the text has fewer than two lines.
        var firstLine = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[1];

        var dir = Directory.CreateTempSubdirectory("zenvevan-history-").FullName;
        // The paths are queued in the order the two download commands ask: DOCX first, then
        // Markdown.
        host.Dialogs.SaveAnswers.Enqueue(Path.Combine(dir, "work.docx"));
        host.Dialogs.SaveAnswers.Enqueue(Path.Combine(dir, "work.md"));
        await history.DownloadDocxCommand.ExecuteAsync(item);
        await history.DownloadMarkdownCommand.ExecuteAsync(item);
        Assert.Contains(firstLine, DocxText(Path.Combine(dir, "work.docx")));
        Assert.Contains("Вера Орлова", DocxText(Path.Combine(dir, "work.docx")));
        Assert.Contains(firstLine, await File.ReadAllTextAsync(Path.Combine(dir, "work.md")));
        Assert.Equal(2, host.MessageBox.Shown.Count(m => m == "Файл сохранён."));

        await history.PreviewDocxCommand.ExecuteAsync(item);
        // Single checks that the preview launched exactly one file.
        var preview = Assert.Single(host.Launcher.Opened);
        Assert.EndsWith(".docx", preview);
        Assert.Contains(firstLine, DocxText(preview));

        // The rendered files sit in the history cache until the entry's retention period is over.
        var cached = HistoryLocalCache.PathFor(item.Entry.Id, "docx");
        Assert.True(File.Exists(cached));
        // Only the DOCX is backdated 31 days. Cleanup removes it and keeps the Markdown file, so
        // expiry is judged per file by its write time.
        File.SetLastWriteTimeUtc(cached, DateTime.UtcNow.AddDays(-31));
        host.Get<IHistoryLocalCacheCleanup>().CleanupExpiredFiles();
        Assert.False(File.Exists(cached));
        Assert.True(File.Exists(HistoryLocalCache.PathFor(item.Entry.Id, "md")));

        // Deleting removes the row and the server's copy alike.
        await history.DeleteCommand.ExecuteAsync(item);
        Assert.Empty(history.FilteredEntries);
        Assert.Contains("Запись удалена.", host.MessageBox.Shown);
        Assert.Empty(await host.Get<IHistoryReadRepository>().GetAllAsync());

        // Deleting what the server no longer has is reported, not thrown.
        history.Entries.Add(item);
        // The row is put back so the command can target an id the server has already deleted.
        await history.DeleteCommand.ExecuteAsync(item);
        Assert.Contains(host.MessageBox.Shown, m => m.StartsWith("Не удалось удалить запись: 404"));
    }

    [Fact]
    public async Task History_ExpiredEntryRefusesDownload_EmptyAndErrorStatesShowTheirTexts()
    {
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        var history = await OpenHistoryAsync(host);
        // The empty state has its own text before anything is generated.
        Assert.Equal("История пуста. Записи появятся после успешной генерации.", history.StatusMessage);

        await host.CreditAsync(100);
        await GenerateAsync(host, "Налоговая политика", "Глеб Соколов", "Реферат");
        var id = (await host.Get<IHistoryReadRepository>().GetAllAsync()).Single().Id;
        using (var http = Stub(host))
            (await http.PostAsync($"/stub/history/{id}/age?days=31", null)).EnsureSuccessStatusCode();
        await history.LoadAsync();
        var item = Assert.Single(history.FilteredEntries);
        // The command is disabled, but running it anyway only shows the expiry message. Filters
        // stays empty, which shows no save dialog was opened.
        Assert.False(history.DownloadDocxCommand.CanExecute(item));
        await history.DownloadDocxCommand.ExecuteAsync(item);
        Assert.Contains("Срок хранения истёк или текст генерации недоступен.", host.MessageBox.Shown);
        Assert.Empty(host.Dialogs.Filters);

        // After logout, loading shows the access message and clears the list.
        await host.Get<IAuthenticationService>().LogoutAsync();
        await history.LoadAsync();
        Assert.Equal("Нет доступа к истории. Войдите в аккаунт снова.", history.StatusMessage);
        Assert.Empty(history.FilteredEntries);
    }

    [AvaloniaFact]
    public async Task HistoryHub_TabsShowWorksAssistantSessionsAndSearch()
    {
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        // The subscription purchase is marked paid through the stub before the assistant run.
        var purchase = await host.Get<ISubscriptionClient>().PurchaseAsync("student_plus", Guid.NewGuid().ToString("N"), default);
        using (var http = Stub(host))
            (await http.PostAsync($"/stub/payments/{purchase.InternalPaymentId}/paid", null)).EnsureSuccessStatusCode();
        await host.CreditAsync(100);
        await GenerateAsync(host, "Маркетинг услуг", "Дарья Лебедева", "Реферат");
        await GenerateAsync(host, "Логистика склада", "Дарья Лебедева", "Курсовая работа");
        var resume = await host.Get<IAssistantWorkflowOrchestrator>().RunResumeAsync(new ResumeRequest
        {
            FullName = "Дарья Лебедева", TargetRole = "Младший аналитик", Summary = "Студентка экономического факультета", Skills = "Excel, SQL"
        });
        // On failure, the assertion reports the run's error message.
        Assert.True(resume.Success, resume.ErrorMessage);

        var hub = host.Get<HistoryHubViewModel>();
        await hub.InitializeAsync();
        Assert.True(hub.IsWorksTab);
        Assert.Equal(2, hub.WorksHistory.FilteredEntries.Count);

        hub.SelectTabCommand.Execute("assistant");
        Assert.True(hub.IsAssistantTab);
        var session = Assert.Single(hub.AssistantHistory.FilteredSessions);
        Assert.Equal("Резюме", AssistantHistoryViewModel.GetTaskLabel(session.TaskType));

        // Search reloads both lists; switching on to Works at once must not add the rows twice.
        hub.SelectTabCommand.Execute("search");
        hub.SelectTabCommand.Execute("works");
        hub.SelectTabCommand.Execute("search");
        // The test waits for both loads to finish, then allows 200 ms more for any late reload
        // before counting the works rows.
        await WaitUntilAsync(() => !hub.WorksHistory.IsLoading && !hub.AssistantHistory.IsLoading);
        await Task.Delay(200);
        Assert.Equal(2, hub.WorksHistory.Entries.Count);
        // The hub's query filters both lists: the fragment matches one work and no assistant
        // session, and the second query matches the single session.
        hub.SearchQuery = "логист";
        Assert.Equal(["Логистика склада"], hub.WorksHistory.FilteredEntries.Select(e => e.Entry.Theme));
        Assert.Empty(hub.AssistantHistory.FilteredSessions);
        hub.SearchQuery = "резюме";
        Assert.Single(hub.AssistantHistory.FilteredSessions);
    }

    [AvaloniaFact]
    public async Task Dictionaries_AddEditDeleteLocalEntries_ShownInGenerationLists_BlankRefused()
    {
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        // Uses the first catalog university that passes IsSpbGeu.
        var university = UniversityCatalog.All.First(UniversityCatalog.IsSpbGeu);
        var dict = host.Get<DictionariesViewModel>();
        await dict.LoadAsync();

        dict.TeacherFullName = "   ";
        await dict.AddTeacherCommand.ExecuteAsync(null);
        dict.WorkTypeName = "\t";
        await dict.AddWorkTypeCommand.ExecuteAsync(null);
        // A blank name and a tab-only name are each refused with their own message, in order. No
        // other message appears.
        Assert.Equal(["Укажите ФИО преподавателя.", "Укажите тип работы."], host.MessageBox.Shown);

        dict.TeacherFullName = "Зайцева Ольга Игоревна";
        dict.TeacherPosition = "профессор";
        dict.TeacherFaculty = "Экономический";
        dict.TeacherUniversity = university;
        await dict.AddTeacherCommand.ExecuteAsync(null);
        dict.WorkTypeName = "Аналитическая записка";
        dict.WorkTypeStructure = "Введение; Анализ; Выводы";
        await dict.AddWorkTypeCommand.ExecuteAsync(null);
        Assert.Contains("Преподаватель отправлен на модерацию.", host.MessageBox.Shown);
        Assert.Contains("Тип работы отправлен на модерацию.", host.MessageBox.Shown);
        var teacher = dict.Teachers.Single(t => t.FullName == "Зайцева Ольга Игоревна");
        // Locally added entries get negative ids, while server entries have positive ones.
        Assert.True(teacher.Id < 0);

        var generation = host.Get<GenerationViewModel>();
        await generation.InitializeAsync();
        // Generation lists include the local teacher for its university. Switching to the
        // other-university entry drops it.
        Assert.Single(generation.Teachers, t => t.FullName == "Зайцева Ольга Игоревна");
        Assert.Contains("Аналитическая записка", generation.WorkTypes);
        generation.SelectedUniversity = UniversityCatalog.All.First(UniversityCatalog.IsOther);
        await generation.ReloadDictionariesAsync();
        Assert.DoesNotContain(generation.Teachers, t => t.FullName == "Зайцева Ольга Игоревна");

        dict.SelectedTeacher = teacher;
        Assert.True(dict.CanEditSelectedTeacher);
        dict.TeacherFullName = "Зайцева-Орлова Ольга Игоревна";
        await dict.UpdateTeacherCommand.ExecuteAsync(null);
        // Editing keeps the local entry's id.
        Assert.Contains(dict.Teachers, t => t.FullName == "Зайцева-Орлова Ольга Игоревна" && t.Id == teacher.Id);
        dict.SelectedWorkType = dict.WorkTypes.Single(w => w.Name == "Аналитическая записка");
        await dict.DeleteWorkTypeCommand.ExecuteAsync(null);
        Assert.DoesNotContain(dict.WorkTypes, w => w.Name == "Аналитическая записка");

        // A server teacher, with a positive id, cannot be edited. If no such teacher exists, the
        // selection is null and the check still reads false.
        dict.SelectedTeacher = dict.Teachers.FirstOrDefault(t => t.Id > 0);
        Assert.False(dict.CanEditSelectedTeacher);
    }

    [Fact]
    public async Task Dictionaries_WorkerUploadsPendingSuggestions_ApprovedTeacherJoinsServerList()
    {
        string dataDir;
        var university = UniversityCatalog.All.First(UniversityCatalog.IsSpbGeu);
        // Cuts a unique name to 24 characters: the 13-character prefix keeps 11 hex digits of the
        // GUID.
        var name = $"Лавров Игорь {Guid.NewGuid():N}"[..24];
        // The API URL points at a local address the stub is not on, so the suggestion cannot
        // upload and stays Pending.
        using (var offline = await ClientHost.StartAsync(settings: new() { ["ApiServer:BaseUrl"] = "http://127.0.0.1:9" }))
        {
            dataDir = offline.DataDir;
            var dict = offline.Get<DictionariesViewModel>();
            dict.TeacherFullName = name;
            dict.TeacherUniversity = university;
            await dict.AddTeacherCommand.ExecuteAsync(null);
            Assert.Equal(LocalUploadStatus.Pending, (await offline.Get<ILocalDictionaryStore>().GetLocalTeachersAsync()).Single().UploadStatus);
        }

        using var host = await ClientHost.StartAsync(dataDir);
        // The fingerprint picks this client's items out of the stub's shared inbox.
        var fingerprint = host.Get<IClientFingerprintService>().GetFingerprint();
        var worker = host.Get<SuggestionSyncBackgroundWorker>();
        worker.Start();
        try
        {
            // The condition blocks on the store call with Result, because WaitUntilAsync takes a
            // synchronous check.
            await WaitUntilAsync(() => host.Get<ILocalDictionaryStore>().GetLocalTeachersAsync().Result.Single().UploadStatus == LocalUploadStatus.Uploaded);
        }
        finally
        {
            worker.Stop();
        }
        // The uploaded suggestion keeps its kind, title and university.
        var suggestion = (await InboxAsync(host)).GetProperty("suggestions").EnumerateArray()
            .Single(s => s.GetProperty("fingerprint").GetString() == fingerprint);
        Assert.Equal(("Teacher", name, university),
            (suggestion.GetProperty("kind").GetString(), suggestion.GetProperty("title").GetString(), suggestion.GetProperty("university").GetString()));

        // Approved through the stub's review endpoint, with a comment that comes back as the
        // reply.
        using (var http = Stub(host))
            (await http.PostAsJsonAsync($"/stub/moderation/suggestions/{suggestion.GetProperty("id").GetString()}/review",
                new { status = "Approved", comment = "Добавлен в справочник" })).EnsureSuccessStatusCode();
        // After sign-in, the server's teacher list holds the approved name with a positive id.
        await host.SignInNewUserAsync();
        Assert.Contains(await host.Get<ITeacherRepository>().GetAllAsync(university), t => t.FullName == name && t.Id > 0);

        var support = host.Get<ModerationViewModel>();
        await support.LoadFeedbackAsync();
        // The support page's history shows the suggestion's title, its approval status and the
        // moderator's comment.
        var item = Assert.Single(support.HistoryItems);
        Assert.Equal(($"Преподаватель: {name}", "Одобрено", "Добавлен в справочник"), (item.Title, item.StatusLabel, item.Reply));
    }

    [AvaloniaFact]
    public async Task Support_SendsEachType_RefusesBlank_ReplyRaisesBadgeUntilPageOpened()
    {
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        var shell = host.Get<MainShellViewModel>();
        await shell.NavigateCommand.ExecuteAsync("feedback");
        // Navigating to feedback makes the support view model the current page.
        var support = Assert.IsType<ModerationViewModel>(shell.CurrentPage);

        foreach (var type in support.MessageTypes)
        {
            support.SelectedType = type;
            support.MessageText = $"Сообщение типа {type}: не открывается экспорт";
            await support.SendCommand.ExecuteAsync(null);
        }
        support.MessageText = "  \n ";
        await support.SendCommand.ExecuteAsync(null);
        // One success per message type, four in all. The blank message is refused instead.
        Assert.Equal(4, host.MessageBox.Shown.Count(m => m == "Сообщение отправлено."));
        Assert.Contains("Введите текст сообщения.", host.MessageBox.Shown);
        // Titles are sorted ordinally so the check ignores the list's own order.
        Assert.Equal(["Сообщение · Запрос", "Сообщение · Отзыв", "Сообщение · Ошибка", "Сообщение · Предложение"],
            support.HistoryItems.Select(i => i.Title).Order(StringComparer.Ordinal));
        Assert.All(support.HistoryItems, i => Assert.Equal("Ожидает ответа", i.StatusLabel));

        var fingerprint = host.Get<IClientFingerprintService>().GetFingerprint();
        // The stub replies to this client's Bug message.
        await ReplyAsync("Bug", "Исправлено в версии 1.1");

        var toasts = new List<string>();
        // Subscribed before the worker starts, so the first toast is caught.
        host.Get<InAppToastService>().ToastRequested += (_, t) => toasts.Add(t.Title);
        var worker = host.Get<ModeratorReplyNotificationWorker>();
        worker.Start();
        try
        {
            await WaitUntilAsync(() => shell.HasUnreadModerationReplies);
        }
        finally
        {
            worker.Stop();
        }
        // The single reply counts as one unread item and shows a toast.
        Assert.Equal(1, host.Get<IModerationReplyNotificationTracker>().UnreadCount);
        Assert.Contains("Ответ поддержки", toasts);

        // Opening the page clears both the badge and the unread count. The replied message is
        // first in the list.
        await shell.NavigateCommand.ExecuteAsync("feedback");
        Assert.False(shell.HasUnreadModerationReplies);
        Assert.Equal(0, host.Get<IModerationReplyNotificationTracker>().UnreadCount);
        var replied = support.HistoryItems[0];
        Assert.Equal(("Сообщение · Ошибка", "Есть ответ модератора", "Исправлено в версии 1.1"), (replied.Title, replied.StatusLabel, replied.Reply));

        // A reply seen on the page before the worker polls does not raise the badge afterwards.
        await ReplyAsync("Feedback", "Спасибо за отзыв");
        await shell.NavigateCommand.ExecuteAsync("feedback");
        Assert.Equal("Спасибо за отзыв", support.HistoryItems[0].Reply);
        worker.Start();
        // Gives the worker 500 ms to poll. The badge stays off because the reply was already seen.
        await Task.Delay(500);
        worker.Stop();
        Assert.False(shell.HasUnreadModerationReplies);

        // Finds this client's message of the given type in the inbox and posts the reply text
        // through the stub.
        async Task ReplyAsync(string type, string reply)
        {
            var message = (await InboxAsync(host)).GetProperty("messages").EnumerateArray()
                .Single(m => m.GetProperty("fingerprint").GetString() == fingerprint && m.GetProperty("type").GetString() == type);
            using var http = Stub(host);
            (await http.PostAsJsonAsync($"/stub/moderation/messages/{message.GetProperty("id").GetString()}/reply", new { reply }))
                .EnsureSuccessStatusCode();
        }
    }

    [Fact]
    public async Task ModeratorGrant_CreditsBallotsAndShowsToastOnce()
    {
        using var host = await ClientHost.StartAsync();
        // The grant is addressed by the email of the account that just signed in.
        var email = await host.SignInNewUserAsync();
        using (var http = Stub(host))
            (await http.PostAsJsonAsync("/stub/moderation/grants", new { email, ballots = 50, reason = "Компенсация за сбой" })).EnsureSuccessStatusCode();
        var toasts = new List<string>();
        host.Get<InAppToastService>().ToastRequested += (_, t) => toasts.Add(t.Message);
        var worker = host.Get<ModeratorGrantNotificationWorker>();
        worker.Start();
        try
        {
            await WaitUntilAsync(() => toasts.Count > 0);
        }
        finally
        {
            worker.Stop();
        }
        // Asserted after the worker stops: exactly one toast with the amount and reason.
        Assert.Equal(["+50 баллов: Компенсация за сбой"], toasts);
        // The new account's balance equals the granted 50.
        Assert.Equal(50, await host.Get<IBallotService>().GetBalanceAsync(host.Get<ICurrentUserAccessor>().GetRequiredUserId()));
    }
}
