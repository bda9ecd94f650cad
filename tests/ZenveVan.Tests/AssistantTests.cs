/*
 * Runs the document analysis, defense preparation, practice pack and resume tools end to end. Each
 * test signs in a new user and pays the Student+ plan through the stub's payment hook, then drives
 * the page view models' commands; files go in through queued dialog answers. Input papers have
 * headed sections that repeat one topic and one term, so the assertions can look for that topic,
 * term or heading in the produced summaries, questions, answers and speeches. Results are exported
 * to Markdown and DOCX in fresh temporary folders and read back with the OpenXML SDK.
 */
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;
using ZenveVan.Mac.ViewModels;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Services;

namespace ZenveVan.Tests;

/// <summary>The assistant's study tools (issue 8) through their view models against the stub.</summary>
public class AssistantTests
{
    /// <summary>
    /// Paper writes the sections in this order, so the paper's first sentence always belongs to
    /// «Введение».
    /// </summary>
    private static readonly string[] Sections = ["Введение", "Теоретические основы", "Практическая часть", "Заключение"];

    /// <summary>A study paper of about 3600 characters: four headed sections about the term.</summary>
    private static string Paper(string topic, string term)
    {
        // Each heading line is followed by six sentences that name the section and the topic and
        // use the term twice. The group number i*6+k runs from 1 to 24 across the paper; for
        // example i=2, k=3 gives group 15, so no two sentences are identical.
        var sb = new StringBuilder();
        for (var i = 0; i < Sections.Length; i++)
        {
            sb.AppendLine(Sections[i]);
            for (var k = 1; k <= 6; k++)
                sb.AppendLine($"В разделе «{Sections[i]}» работы «{topic}» рассматривается {term} как инструмент номер {k}, и показано, что {term} влияет на результаты исследования в группе {i * 6 + k}.");
        }
        return sb.ToString();
    }

    /// <summary>
    /// CreateTempSubdirectory makes a new folder on each call, so files from different calls never
    /// overwrite each other yet keep the requested name. That name is what the defense page later
    /// shows as «Анализ: kursovaya.docx».
    /// </summary>
    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("zenvevan-doc-").FullName, name);

    /// <summary>
    /// Each non-empty line becomes one paragraph with its text trimmed. DocxText joins the
    /// paragraphs with \n, so a paper whose line endings were normalised first comes back
    /// unchanged.
    /// </summary>
    private static string WriteDocx(string text)
    {
        var path = TempFile("kursovaya.docx");
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new Document(new Body(
            text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => new Paragraph(new Run(new Text(l.Trim()))))));
        return path;
    }

    private static string DocxText(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        return string.Join("\n", doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().Select(p => p.InnerText));
    }

    /// <summary>
    /// Counts runs of letters only, so digits are ignored and a hyphenated word counts as two. The
    /// stub's own word pattern keeps hyphens inside a word, so counts can differ; the speech ranges
    /// below are measured this way.
    /// </summary>
    private static int Words(string text) => Regex.Matches(text, @"\p{L}+").Count;

    /// <summary>Buys the Student+ plan (400 bonus баллы) and marks it paid through the stub-only hook.</summary>
    private static async Task PayPlanAsync(ClientHost host)
    {
        // A fresh GUID is used for each purchase, and the returned InternalPaymentId is what the
        // stub-only route marks paid. The stub leaves the plan unset until then, so RefreshAsync
        // must come after the POST for the client to see it.
        var purchase = await host.Get<ISubscriptionClient>().PurchaseAsync("student_plus", Guid.NewGuid().ToString("N"), default);
        using var http = new HttpClient { BaseAddress = new Uri(host.ApiUrl) };
        (await http.PostAsync($"/stub/payments/{purchase.InternalPaymentId}/paid", null)).EnsureSuccessStatusCode();
        await host.Get<ISubscriptionStateService>().RefreshAsync();
    }

    private static async Task<ClientHost> PaidUserAsync()
    {
        // The host is returned undisposed; callers own it and dispose it with using.
        var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        await PayPlanAsync(host);
        return host;
    }

    private static async Task<T> WaitForAsync<T>(Func<T?> probe) where T : class
    {
        // At most 400 probes 25 ms apart, about 10 seconds, returning the first non-null value.
        // Used where a page change lands after a synchronous Execute.
        for (var i = 0; i < 400; i++)
        {
            if (probe() is { } value)
                return value;
            await Task.Delay(25);
        }
        throw new TimeoutException();
    }

    [AvaloniaFact]
    public async Task DocumentAnalysis_Docx_EstimateAnalyseExport_OpensDefenseWithIt_RefusesShortText()
    {
        using var host = await PaidUserAsync();
        var shell = host.Get<MainShellViewModel>();
        var da = host.Get<DocumentAnalysisViewModel>();
        // Normalised and trimmed the way WriteDocx and DocxText treat lines, so the preview can
        // match the first 2000 characters exactly.
        var paper = Paper("Нейросети в медицине", "нейросеть").ReplaceLineEndings("\n").Trim();
        host.Dialogs.OpenAnswers.Enqueue([WriteDocx(paper)]);
        await da.BrowseFileCommand.ExecuteAsync(null);
        Assert.Equal(paper[..2000], da.PreviewText);
        // Both sides format with N0 in the current culture, so the group separator agrees
        // whichever culture runs the test.
        Assert.Equal($"{paper.Length:N0} символов", da.CharCountLabel);

        await da.EstimateCommand.ExecuteAsync(null);
        Assert.Matches(@"^\d+ баллов$", da.EstimatedCostLabel);
        var balance = host.Get<IBallotService>();
        var userId = host.Get<AuthSessionStore>().Current!.UserId;
        var before = await balance.GetBalanceAsync(userId);
        await da.AnalyzeCommand.ExecuteAsync(null);
        Assert.Contains("Анализ завершён.", host.MessageBox.Shown);
        // The balance must drop by exactly the estimate shown. It is read for the signed-in user
        // before and after the run.
        Assert.Equal(before - da.EstimatedCost, await balance.GetBalanceAsync(userId));
        Assert.Contains("В разделе «Введение» работы «Нейросети в медицине»", da.Summary);
        Assert.All(new[] { da.ThesisItems, da.StrengthsItems, da.WeaknessesItems, da.RemarksItems, da.SuggestionsItems }, Assert.NotEmpty);
        Assert.Contains(da.TeacherQuestionsItems, q => q.Contains("«нейросеть»"));

        var md = TempFile("analysis-result.md");
        var docx = TempFile("analysis-result.docx");
        // The save answers are consumed in order: the Markdown export takes the first path and the
        // DOCX export the second.
        host.Dialogs.SaveAnswers.Enqueue(md);
        host.Dialogs.SaveAnswers.Enqueue(docx);
        await da.ExportMarkdownCommand.ExecuteAsync(null);
        await da.ExportDocxCommand.ExecuteAsync(null);
        Assert.Contains("## Вопросы преподавателя\n- Что вы понимаете под понятием «нейросеть»?", File.ReadAllText(md).ReplaceLineEndings("\n"));
        Assert.Contains(da.ThesisItems[0], DocxText(docx));

        da.OpenDefensePrepCommand.Execute(null);
        // Execute returns before the shell has switched pages, so CurrentPage is polled until it
        // is the defense view model.
        var dp = await WaitForAsync(() => shell.CurrentPage as DefensePrepViewModel);
        Assert.True(dp.IsAnalysisSource);
        Assert.Equal("Анализ: kursovaya.docx", dp.SelectedAnalysisSession?.Title);
        await dp.PrepareCommand.ExecuteAsync(null);
        Assert.Contains(dp.QuestionItems, q => q.Contains("«Теоретические основы»"));

        var shortText = TempFile("short.txt");
        // 300 letters plus ". Короткий текст." make 317 characters, under the 500 minimum. So
        // Estimate is disabled and Analyze refuses with that message.
        File.WriteAllText(shortText, new string('а', 300) + ". Короткий текст.");
        host.Dialogs.OpenAnswers.Enqueue([shortText]);
        await da.BrowseFileCommand.ExecuteAsync(null);
        Assert.False(da.EstimateCommand.CanExecute(null));
        await da.AnalyzeCommand.ExecuteAsync(null);
        Assert.Equal("Текст слишком короткий (минимум 500 символов).", host.MessageBox.Shown[^1]);
    }

    [Fact]
    public async Task DefensePrep_FromFileAndFromGenerationHistory_QuestionsAnswersSpeeches_ExportDocx()
    {
        using var host = await PaidUserAsync();
        var dp = host.Get<DefensePrepViewModel>();
        await dp.OnNavigatedToAsync();
        var txt = TempFile("diplom.txt");
        File.WriteAllText(txt, Paper("Блокчейн в логистике", "блокчейн"));
        host.Dialogs.OpenAnswers.Enqueue([txt]);
        // What the page's bindings hear: the Estimate button re-queried, the cost label raised.
        var estimateRequeried = false;
        dp.EstimateCommand.CanExecuteChanged += (_, _) => estimateRequeried = true;
        var raised = new List<string?>();
        dp.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        await dp.BrowseFileCommand.ExecuteAsync(null);
        Assert.True(estimateRequeried && dp.EstimateCommand.CanExecute(null));
        await dp.EstimateCommand.ExecuteAsync(null);
        Assert.Matches(@"^\d+ баллов$", dp.EstimatedCostLabel);
        Assert.Contains(nameof(dp.EstimatedCostLabel), raised);

        dp.Discipline = "Информационные системы";
        await dp.PrepareCommand.ExecuteAsync(null);
        Assert.Contains("Подготовка к защите завершена.", host.MessageBox.Shown);
        // IndexOf returns -1 if the exact question is missing, which then fails the AnswerItems
        // lookup. The expected answer opens with the paper's first sentence, which is the first
        // one that names the term.
        var termQuestion = dp.QuestionItems.IndexOf("Что означает понятие «блокчейн» в вашей работе?");
        Assert.Equal(dp.QuestionItems.Count, dp.AnswerItems.Count);
        Assert.StartsWith("В разделе «Введение» работы «Блокчейн в логистике»", dp.AnswerItems[termQuestion]);
        // Selecting a tab puts that tab's text into ResultContent, which is then counted with the
        // letters-only Words helper.
        int SpeechWords(string tab)
        {
            dp.SelectTabCommand.Execute(tab);
            return Words(dp.ResultContent);
        }
        Assert.InRange(SpeechWords("Speech1Min"), 120, 180);
        Assert.InRange(SpeechWords("Speech3Min"), 380, 450);
        Assert.InRange(SpeechWords("DefenseSpeech"), 640, 720);
        // ResultContent still holds the last tab selected, the defense speech, which must name the
        // discipline set earlier.
        Assert.Contains("«Информационные системы»", dp.ResultContent);

        var docx = TempFile("defense-prep.docx");
        host.Dialogs.SaveAnswers.Enqueue(docx);
        await dp.ExportDocxCommand.ExecuteAsync(null);
        Assert.Contains("Защитная речь", DocxText(docx));

        // A generation is made directly through the orchestrator so that the history source then
        // holds exactly one entry, as Single() below requires.
        var generated = await host.Get<IWorkflowOrchestrator>().GenerateAsync(
            new GenerationRequest { Theme = "Цифровые двойники предприятия", WorkType = "Курсовая работа", Discipline = "Экономика" },
            new Progress<int>(), default);
        Assert.False(string.IsNullOrEmpty(generated.GeneratedText));
        await dp.LoadSourcesCommand.ExecuteAsync(null);
        dp.SetSourceModeCommand.Execute("FromHistory");
        dp.SelectedHistoryEntry = dp.HistoryEntries.Single();
        await dp.PrepareCommand.ExecuteAsync(null);
        Assert.Equal("Подготовка к защите завершена.", host.MessageBox.Shown[^1]);
        // The second preparation must be built from the generated text, not the earlier paper, so
        // no question may mention блокчейн.
        Assert.DoesNotContain(dp.QuestionItems, q => q.Contains("блокчейн"));
        Assert.Contains("Цифровые двойники", string.Join(" ", dp.QuestionItems.Concat(dp.AnswerItems)) + dp.ResultContent);

        // «Перегенерировать» waits for a running preparation instead of starting a second paid one.
        var running = dp.PrepareCommand.ExecuteAsync(null);
        // The Task from PrepareCommand has not been awaited yet, so the preparation is still in
        // progress at this check.
        Assert.False(dp.RegenerateCommand.CanExecute(null));
        await running;
        Assert.True(dp.RegenerateCommand.CanExecute(null));
    }

    [Fact]
    public async Task PracticePack_WizardStepsNeedTheirFields_DocumentsNameStudentAndOrganisation()
    {
        using var host = await PaidUserAsync();
        var pw = host.Get<PracticeWizardViewModel>();
        await pw.InitializeFromSettingsAsync();
        // Each step's GoNext stays disabled until that step's fields are filled: first name and
        // group, then organisation and supervisor, then theme and period.
        Assert.False(pw.GoNextCommand.CanExecute(null));
        pw.StudentFullName = "Смирнова Анна Игоревна";
        pw.StudentGroup = "ИС-31";
        pw.GoNextCommand.Execute(null);
        Assert.True(pw.IsOrganizationStep);
        Assert.False(pw.GoNextCommand.CanExecute(null));
        pw.Organization = "ООО «Северсталь-Инфоком»";
        pw.SupervisorName = "Кузнецов П. А.";
        pw.SupervisorTitle = "начальник отдела";
        pw.GoNextCommand.Execute(null);
        Assert.False(pw.GoNextCommand.CanExecute(null));
        pw.Theme = "Автоматизация складского учёта";
        pw.Period = "01.09.2025 – 12.09.2025";
        pw.GoNextCommand.Execute(null);
        Assert.True(pw.IsConfirmStep);

        await pw.EstimateCommand.ExecuteAsync(null);
        Assert.Matches(@"^\d+ баллов$", pw.EstimatedCostLabel);
        await pw.GenerateCommand.ExecuteAsync(null);
        Assert.True(pw.IsResultsStep);
        Assert.Contains("Смирнова Анна Игоревна", pw.ReportText);
        Assert.Contains("ООО «Северсталь-Инфоком»", pw.ReportText);
        // Ten diary entries cover the period; the first is dated at its start, the last at its
        // end, and the third mentions the theme.
        Assert.Equal(10, pw.DiaryEntries.Count);
        Assert.Equal(("01.09.2025", "12.09.2025"), (pw.DiaryEntries[0].Date, pw.DiaryEntries[^1].Date));
        Assert.Contains("Автоматизация складского учёта", pw.DiaryEntries[2].Content);
        // The characteristic and the assignment must both name the student and the organisation,
        // and put the supervisor's title before the name.
        foreach (var text in new[] { pw.CharacteristicText, pw.AssignmentText })
        {
            Assert.Contains("Смирнова Анна Игоревна", text);
            Assert.Contains("ООО «Северсталь-Инфоком»", text);
            Assert.Contains("начальник отдела Кузнецов П. А.", text);
        }
    }

    [AvaloniaFact]
    public async Task Resume_PreviewFollowsForm_SubscribeThenGenerateWithCoverLetter_ExportDocx_SessionsListOpenDelete()
    {
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        await host.Get<ISubscriptionStateService>().RefreshAsync();
        var rs = host.Get<ResumeViewModel>();
        await rs.InitializeFromSettingsAsync();
        await rs.Subscription.RefreshAsync();
        // Signed in but not yet paid, so Generate is disabled.
        Assert.False(rs.GenerateCommand.CanExecute(null));
        // Subscribing while the page is open re-enables its Generate button.
        var generateRequeried = false;
        rs.GenerateCommand.CanExecuteChanged += (_, _) => generateRequeried = true;
        await PayPlanAsync(host);
        await rs.Subscription.RefreshAsync();
        Assert.True(generateRequeried && rs.GenerateCommand.CanExecute(null));

        rs.FullName = "Орлов Дмитрий";
        rs.TargetRole = "Аналитик данных";
        rs.Skills = "SQL, Python, Power BI";
        // The live preview follows the form fields with no command run, and comma-separated skills
        // become list items such as "- Power BI".
        Assert.StartsWith("# Орлов Дмитрий", rs.LivePreviewMarkdown);
        Assert.Contains("Аналитик данных", rs.LivePreviewMarkdown);
        Assert.Contains("- Power BI", rs.LivePreviewMarkdown);

        rs.ExperienceItems[0].Title = "Стажёр-аналитик";
        rs.ExperienceItems[0].Company = "Ростелеком";
        await rs.GenerateCommand.ExecuteAsync(null);
        Assert.Contains("Стажёр-аналитик — Ростелеком", rs.GeneratedResumeMarkdown);
        // With IncludeCoverLetter off the letter stays empty; the next generation, with it on,
        // fills it.
        Assert.Equal("", rs.CoverLetterMarkdown);
        rs.IncludeCoverLetter = true;
        await rs.GenerateCommand.ExecuteAsync(null);
        Assert.Contains("Меня зовут Орлов Дмитрий", rs.CoverLetterMarkdown);
        Assert.Contains("«Аналитик данных»", rs.CoverLetterMarkdown);

        var docx = TempFile("resume.docx");
        host.Dialogs.SaveAnswers.Enqueue(docx);
        // The second path places a folder under the docx file just saved, so it cannot be written
        // and the second export must report a failure.
        host.Dialogs.SaveAnswers.Enqueue(Path.Combine(docx, "no-such-folder", "resume.docx"));
        await rs.ExportDocxCommand.ExecuteAsync(null);
        Assert.Contains("Сопроводительное письмо", DocxText(docx));
        await rs.ExportDocxCommand.ExecuteAsync(null);
        Assert.StartsWith("Не удалось сохранить файл: ", host.MessageBox.Shown[^1]);

        // Assistant sessions: both runs in the History hub's assistant tab, newest first; open; delete.
        var hub = host.Get<HistoryHubViewModel>();
        var history = hub.AssistantHistory;
        hub.SelectTabCommand.Execute("Assistant");
        // The assistant tab loads its sessions asynchronously, so the test waits until they
        // appear. Both resume generations are listed under the same title.
        await WaitForAsync(() => history.Sessions.Count > 0 ? history : null);
        Assert.Equal(["Резюме: Орлов Дмитрий", "Резюме: Орлов Дмитрий"], history.Sessions.Select(s => s.Title));
        AppRoute? opened = null;
        host.Get<AssistantNavigationState>().NavigateRequested += r => opened = r;
        history.SelectedSession = history.Sessions[0];
        history.OpenSessionCommand.Execute(null);
        Assert.Equal(AppRoute.Resume, opened);
        var deleted = history.Sessions[0].Id;
        // An explicit refresh follows the delete, so the check reads the reloaded list rather than
        // only a local removal.
        await history.DeleteSelectedCommand.ExecuteAsync(null);
        await history.RefreshCommand.ExecuteAsync(null);
        Assert.DoesNotContain(history.Sessions, s => s.Id == deleted);
        Assert.Single(history.Sessions);
    }
}
