/*
 * Headless Avalonia tests drive the generation page's view model and its file list through a
 * freshly started client host. They fill the form, attach DOCX, PDF and text files built on disk,
 * then check the view model's state and the host's fake dialogs, launcher and message box. Helpers
 * sign in, credit баллы, open the page and write files into new temp folders. Each test starts and
 * disposes its own host. Persistence checks save settings, keep the host's data folder and start a
 * second host over that folder.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using ZenveVan.Mac.ViewModels;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;

namespace ZenveVan.Tests;

/// <summary>The generation page (GenerationViewModel, FileManagementViewModel) against the stub.</summary>
public class GenerationTests
{
    /// <summary>
    /// Used both as form input and as the quoted theme expected in the generated text and the saved
    /// documents.
    /// </summary>
    private const string Theme = "Рынок труда молодёжи";
    /// <summary>
    /// The generation test looks for its second sentence in the output, which shows the
    /// attachment's content reaches the text. The estimate test repeats it to make the attachment
    /// large.
    /// </summary>
    private const string Attached = "Уровень безработицы среди выпускников вырос на три процента. Стажировки помогают найти первую работу.";

    /// <summary>
    /// Resolves the page and awaits its initialization before any test reads its lists or
    /// selections.
    /// </summary>
    private static async Task<GenerationViewModel> OpenPageAsync(ClientHost host)
    {
        var vm = host.Get<GenerationViewModel>();
        await vm.InitializeAsync();
        return vm;
    }

    /// <summary>A signed-in page with баллы, the form filled in and a text file attached.</summary>
    private static async Task<GenerationViewModel> FilledPageAsync(ClientHost host, int ballots = 100)
    {
        await host.SignInNewUserAsync();
        if (ballots > 0)
            await host.CreditAsync(ballots);
        var vm = await OpenPageAsync(host);
        vm.StudentFullName = "Смирнова Анна Олеговна";
        vm.StudentGroup = "ЭБ-21";
        vm.Theme = Theme;
        vm.Discipline = "Экономика труда";
        vm.RequestText = "Опиши причины молодёжной безработицы. Предложи меры поддержки.";
        // First throws if the stub's dictionary lacks this teacher, so this fixture depends on
        // that seed entry.
        vm.SelectedTeacher = vm.Teachers.First(t => t.FullName == "Белов Сергей Павлович");
        // The file name заметки.txt is checked again later as a ZIP entry name.
        vm.Files.AddFilesFromPaths([Write(TempDir(), "заметки.txt", Attached)]);
        // The balance is refreshed after the credit, and the estimate runs next. This sets
        // EstimatedCost before any test compares the charge against it.
        await vm.RefreshBalanceAsync();
        await vm.EstimateCommand.ExecuteAsync(null);
        return vm;
    }

    /// <summary>
    /// Makes a new uniquely named folder on every call, so file names from different tests never
    /// collide.
    /// </summary>
    private static string TempDir() => Directory.CreateTempSubdirectory("zenvevan-gen-").FullName;

    private static string Write(string dir, string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    private static string MakeDocx(string dir, string name, string text)
    {
        var path = Path.Combine(dir, name);
        // The using declaration disposes the package when the method returns, which writes the
        // file before its path is handed out.
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text(text)))));
        return path;
    }

    private static string MakePdf(string dir, string name, string text)
    {
        // Builds one A4 page in points (595 × 842) with 12 pt Helvetica text near the top (y = 780
        // from the bottom), so text extraction finds the marker.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(595, 842).AddText(text, 12, new PdfPoint(50, 780), font);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    private static string DocxText(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        // Opens the file read-only and joins paragraphs with newlines, so an assertion can match
        // text inside any one paragraph.
        return string.Join("\n", doc.MainDocumentPart!.Document!.Body!.Descendants<Paragraph>().Select(p => p.InnerText));
    }

    // Job: the form — typed values survive a restart, teachers per university with search, «другой вуз» asks for the teacher, pickers filled.
    [AvaloniaFact]
    public async Task Form_KeepsValuesAcrossRestart_ListsTeachersOfUniversity_OtherUniversityAsksForTeacher()
    {
        // Captured inside the first block so that the second host opens the same folder after the
        // first host is disposed.
        string dataDir;
        using (var host = await ClientHost.StartAsync())
        {
            var vm = await OpenPageAsync(host);
            Assert.Contains(vm.Teachers, t => t.FullName == "Белов Сергей Павлович");
            Assert.All(vm.Teachers, t => Assert.Equal("СПбГЭУ", t.University));
            // The lower-case fragment matching a capitalised surname shows the teacher search
            // ignores case. Exactly one teacher is left.
            vm.TeacherSearch = "бел";
            Assert.Equal(["Белов Сергей Павлович"], vm.FilteredTeachers.Select(t => t.FullName));
            Assert.Contains("Курсовая работа", vm.WorkTypes);
            Assert.NotNull(vm.SelectedAiModel);
            Assert.Equal("Стандартный", vm.SelectedTemplate);
            Assert.Contains("Стандартный", vm.TemplateNames);
            // Only these two formats are offered, in this order.
            Assert.Equal([ExportFormat.Docx, ExportFormat.Markdown], vm.ExportFormats);

            vm.StudentFullName = "Иванов Иван";
            vm.Theme = Theme;
            vm.SelectedWorkType = "Эссе";
            // Selecting the other-university entry empties the teacher list. The explicit reload
            // is awaited so the assertions below see the finished state.
            vm.SelectedUniversity = "Другой вуз";
            await vm.ReloadDictionariesAsync();
            Assert.True(vm.IsOtherUniversity);
            Assert.Empty(vm.Teachers);
            Assert.Equal(vm.WorkTypes.Distinct(), vm.WorkTypes); // the setter's reload overlapped the awaited one
            // With no teacher name typed for the other university, Generate stays disabled.
            // Filling in the teacher name and the university name enables it.
            Assert.False(vm.GenerateCommand.CanExecute(null));
            vm.ManualTeacherName = "Петров Пётр Петрович";
            vm.CustomUniversityName = "Новосибирский государственный университет";
            Assert.True(vm.GenerateCommand.CanExecute(null));
            // Saved explicitly so the typed values are on disk before the host is disposed.
            await host.Get<ISettingsPersistence>().SaveAsync();
            dataDir = host.DataDir;
        }

        using var restarted = await ClientHost.StartAsync(dataDir);
        var again = await OpenPageAsync(restarted);
        Assert.Equal("Иванов Иван", again.StudentFullName);
        Assert.Equal(Theme, again.Theme);
        Assert.Equal("Эссе", again.SelectedWorkType);
        Assert.Equal("Другой вуз", again.SelectedUniversity);
        Assert.Equal("Петров Пётр Петрович", again.ManualTeacherName);
        Assert.Equal("Новосибирский государственный университет", again.CustomUniversityName);
    }

    // Job: attach files — listed with count and size, limits and refused types warned, text read from each, remove/clear/open.
    [AvaloniaFact]
    public async Task AttachFiles_ListsReadsAndWarns_RemoveClearOpen()
    {
        // Sets limits of 5 files and 2 MB (2,097,152 bytes) total, low enough that later steps can
        // hit each one.
        using var host = await ClientHost.StartAsync(settings: new()
        {
            ["FileLimits:MaxFiles"] = "5",
            ["FileLimits:MaxTotalSizeBytes"] = (2 * 1024 * 1024).ToString()
        });
        var files = (await OpenPageAsync(host)).Files;
        var dir = TempDir();
        var docx = MakeDocx(dir, "глава.docx", "Docx marker: рынок труда.");
        var pdf = MakePdf(dir, "source.pdf", "Pdf marker about the labour market");
        var txt = Write(dir, "notes.txt", "Txt marker: заметки.");
        var rtf = Write(dir, "old.rtf", @"{\rtf1\ansi\ansicpg1251 Rtf marker \'e7\'e0\'ec\'e5\'f2\'ea\'e0\par}");
        var doc = Write(dir, "old.doc", "binary");

        // One dialog answer carries four paths. The .exe is refused with a warning, and the other
        // three are kept.
        host.Dialogs.OpenAnswers.Enqueue([docx, pdf, txt, Write(dir, "tool.exe", "x")]);
        await files.AddFilesCommand.ExecuteAsync(null);
        Assert.Equal(3, files.FileCount);
        Assert.Contains("Недопустимый тип файла: .exe", host.MessageBox.Shown);
        // The total is the sum of the accepted files' lengths on disk.
        Assert.Equal(new[] { docx, pdf, txt }.Sum(p => new FileInfo(p).Length), files.TotalFileSize);
        // Only the limit part of the status is checked, because the used size depends on the
        // generated DOCX and PDF.
        Assert.Contains(" MB / 2 MB", files.SizeLimitStatus);

        // Adding by path skips the dialog. The RTF and .doc files are accepted, which brings the
        // count to five, the configured limit.
        files.AddFilesFromPaths([rtf, doc]);
        var texts = string.Join("\n", await files.ExtractTextsAsync(CancellationToken.None));
        // Each of the four readable formats gives back its marker. The .doc file stays in the
        // list, but a warning naming it is shown instead of its text.
        foreach (var marker in new[] { "Docx marker", "Pdf marker", "Txt marker", "Rtf marker заметка" })
            Assert.Contains(marker, texts);
        Assert.Contains(host.MessageBox.Shown, m => m.StartsWith("Не удалось прочитать old.doc"));
        // A cancelled extraction stops at once: no warning per file, and the caller learns of it.
        var warned = host.MessageBox.Shown.Count;
        // The token is cancelled before the call. An unchanged message count shows that no
        // per-file warning was raised before the cancellation surfaced.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => files.ExtractTextsAsync(new CancellationToken(true)));
        Assert.Equal(warned, host.MessageBox.Shown.Count);

        // A sixth file is refused because five are already attached.
        files.AddFilesFromPaths([Write(dir, "extra.txt", "extra")]);
        Assert.Contains("Достигнут лимит файлов (5).", host.MessageBox.Shown);
        // Removing the .doc file frees one slot and leaves four files.
        files.SelectedFile = doc;
        files.RemoveSelectedFileCommand.Execute(null);
        Assert.Equal(4, files.FileCount);
        Assert.DoesNotContain(doc, files.Files);
        // At 2,200,000 bytes this file alone exceeds the 2 MB cap, so it is refused even though a
        // file slot is free.
        files.AddFilesFromPaths([Write(dir, "big.txt", new string('x', 2_200_000))]);
        Assert.Contains("Превышен лимит размера (2 MB).", host.MessageBox.Shown);
        Assert.Equal(4, files.FileCount);

        files.SelectedFile = pdf;
        files.OpenSelectedFileCommand.Execute(null);
        // Last is used because the launcher keeps every path opened so far.
        Assert.Equal(pdf, host.Launcher.Opened.Last());
        files.ClearCommand.Execute(null);
        Assert.False(files.HasFiles);
    }

    // Job: estimate — whole баллы growing with the attached text; a cost above the balance is shown.
    [AvaloniaFact]
    public async Task Estimate_GrowsWithAttachedText_ShowsCostAboveBalance()
    {
        // No баллы are credited here, so the balance is 0 and any positive estimate is out of
        // reach.
        using var host = await ClientHost.StartAsync();
        await host.SignInNewUserAsync();
        var vm = await OpenPageAsync(host);
        vm.Theme = Theme;
        await vm.EstimateCommand.ExecuteAsync(null);
        var small = vm.EstimatedCost;
        Assert.True(small > 0);
        Assert.Equal(0, vm.BallotBalance);
        Assert.False(vm.IsCostWithinBalance);

        // Six hundred copies of the attached sentences make a file large enough to raise the
        // estimate.
        var text = string.Concat(Enumerable.Repeat(Attached + " ", 600));
        vm.Files.AddFilesFromPaths([Write(TempDir(), "большой.txt", text)]);
        await vm.EstimateCommand.ExecuteAsync(null);
        Assert.True(vm.EstimatedCost > small);

        // The view model's balance changes only after RefreshBalanceAsync. The 100 баллы cover the
        // larger estimate.
        await host.CreditAsync(100);
        await vm.RefreshBalanceAsync();
        Assert.True(vm.IsCostWithinBalance);
    }

    // Job: generate — stages, text from the theme and the attached file, temp DOCX, charge, stored entry.
    [AvaloniaFact]
    public async Task Generate_MovesThroughStages_BuildsTextFromInput_ChargesAndStoresEntry()
    {
        using var host = await ClientHost.StartAsync();
        var vm = await FilledPageAsync(host);
        // Read before generating, because the charge is checked against this exact estimate.
        var cost = vm.EstimatedCost;
        var statuses = new List<string>();
        // Records each Status change and skips a value equal to the previous one, so the list
        // holds the distinct stages in order.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.Status) && (statuses.Count == 0 || statuses[^1] != vm.Status))
                statuses.Add(vm.Status);
        };

        await vm.GenerateCommand.ExecuteAsync(null);

        Assert.Equal(["Проверка данных…", "Анализ файлов…", "Генерация…", "Завершение…", "Готово."], statuses);
        Assert.Contains($"«{Theme}»", vm.GeneratedText);
        Assert.Contains("Стажировки помогают найти первую работу", vm.GeneratedText);
        Assert.Contains("Экономика труда", vm.GeneratedText);
        Assert.True(vm.CanOpenDocx);
        // The charge equals the estimate exactly: 100 − cost.
        Assert.Equal(100 - cost, vm.BallotBalance);
        // The run is stored in history with the same text, and the last 50 ballot transactions
        // include one of −cost.
        var entries = await host.Get<IHistoryReadRepository>().GetAllAsync();
        Assert.Contains(entries, e => e.Theme == Theme && e.GeneratedText == vm.GeneratedText);
        var userId = host.Get<ICurrentUserAccessor>().GetRequiredUserId();
        Assert.Contains(await host.Get<IBallotService>().GetHistoryAsync(userId, 50), t => t.Amount == -cost);

        // A theme that is only whitespace disables Generate again.
        vm.Theme = " ";
        Assert.False(vm.GenerateCommand.CanExecute(null));
    }

    // Job: generate — a new account has no баллы and sees the refusal.
    [AvaloniaFact]
    public async Task Generate_NewAccountWithoutBallots_SeesRefusal()
    {
        using var host = await ClientHost.StartAsync();
        // With 0 баллы the refusal message quotes the estimate, nothing is generated, and the
        // balance stays at 0.
        var vm = await FilledPageAsync(host, ballots: 0);

        await vm.GenerateCommand.ExecuteAsync(null);

        Assert.Contains($"Генерация: Недостаточно баллов (нужно {vm.EstimatedCost}). Пополните баланс.", host.MessageBox.Shown);
        Assert.Empty(vm.GeneratedText);
        Assert.Equal(0, vm.BallotBalance);
    }

    // Job: cancel stops a run; regenerate runs again from the current fields.
    [AvaloniaFact]
    public async Task Cancel_StopsRun_Regenerate_RunsAgain()
    {
        using var host = await ClientHost.StartAsync();
        var vm = await FilledPageAsync(host);

        // The run is not awaited. ExecuteAsync returns while it is still going, so IsGenerating is
        // already true and the cancel lands mid-run.
        var run = vm.GenerateCommand.ExecuteAsync(null);
        Assert.True(vm.IsGenerating);
        vm.CancelCommand.Execute(null);
        // The awaited run completes rather than throwing. The cancellation is reported through the
        // message box instead.
        await run;
        Assert.Contains("Генерация отменена.", host.MessageBox.Shown);
        Assert.False(vm.IsGenerating);
        Assert.Empty(vm.GeneratedText);

        await vm.GenerateCommand.ExecuteAsync(null);
        var first = vm.GeneratedText;
        var balance = vm.BallotBalance;
        // Regenerate picks up the changed request text, and the lower balance shows it charges
        // again.
        vm.RequestText = "Добавь главу о цифровых навыках выпускников.";
        await vm.RegenerateCommand.ExecuteAsync(null);
        Assert.NotEqual(first, vm.GeneratedText);
        Assert.Contains("цифровых навыках выпускников", vm.GeneratedText);
        Assert.True(vm.BallotBalance < balance);

        // «Повторить» while a run is going starts no second one beside it.
        var shown = host.MessageBox.Shown.Count;
        // The first run is left in flight while Regenerate is awaited. Only one success message
        // follows the snapshot count.
        var running = vm.GenerateCommand.ExecuteAsync(null);
        await vm.RegenerateCommand.ExecuteAsync(null);
        await running;
        Assert.Equal(["Работа сгенерирована."], host.MessageBox.Shown.Skip(shown));
    }

    // Job: save as DOCX and Markdown, preview, open the DOCX, ZIP with the attachments.
    [AvaloniaFact]
    public async Task SavePreviewOpenAndZip_WriteTheWork()
    {
        using var host = await ClientHost.StartAsync();
        var vm = await FilledPageAsync(host);
        await vm.GenerateCommand.ExecuteAsync(null);
        var dir = TempDir();

        var docx = Path.Combine(dir, "work.docx");
        // The queued path is the answer to the save dialog that SaveCommand opens.
        host.Dialogs.SaveAnswers.Enqueue(docx);
        await vm.SaveCommand.ExecuteAsync(null);
        var saved = DocxText(docx);
        // These checks cover the title page (university, work type, theme, student with group,
        // teacher), the introduction heading, and the attached text carried into the body.
        foreach (var part in new[] { "Санкт-Петербургский государственный экономический университет", "РЕФЕРАТ",
                     $"на тему: «{Theme}»", "Смирнова Анна Олеговна, группа ЭБ-21", "Белов Сергей Павлович", "Введение",
                     "Стажировки помогают найти первую работу" })
            Assert.Contains(part, saved);

        // Markdown output starts with the theme as a level-one heading and uses the same level for
        // section headings such as the introduction.
        vm.ExportFormat = ExportFormat.Markdown;
        var md = Path.Combine(dir, "work.md");
        host.Dialogs.SaveAnswers.Enqueue(md);
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.StartsWith($"# {Theme}", File.ReadAllText(md));
        Assert.Contains("# Введение", File.ReadAllText(md));
        // A place that cannot be written (the name is a folder's) is told, not thrown.
        host.Dialogs.SaveAnswers.Enqueue(Directory.CreateDirectory(Path.Combine(dir, "папка.md")).FullName);
        await vm.SaveCommand.ExecuteAsync(null);
        // Index ^1 reads the most recent message, the one the failed save produced.
        Assert.StartsWith("Не удалось сохранить файл: ", host.MessageBox.Shown[^1]);

        // Preview and Open each write a DOCX to a different path and pass it to the launcher. Both
        // files hold the generated work.
        await vm.PreviewDocxCommand.ExecuteAsync(null);
        var preview = host.Launcher.Opened.Last();
        Assert.Contains($"на тему: «{Theme}»", DocxText(preview));
        await vm.OpenDocxCommand.ExecuteAsync(null);
        var temp = host.Launcher.Opened.Last();
        Assert.NotEqual(preview, temp);
        Assert.Contains("Стажировки помогают найти первую работу", DocxText(temp));

        var zip = Path.Combine(dir, "work.zip");
        host.Dialogs.SaveAnswers.Enqueue(zip);
        await vm.ExportZipCommand.ExecuteAsync(null);
        using var archive = ZipFile.OpenRead(zip);
        // The ZIP holds exactly two entries, in this order: the DOCX under the same name as the
        // file Open produced, then the attachment under its own name.
        Assert.Equal([Path.GetFileName(temp), "заметки.txt"], archive.Entries.Select(e => e.FullName));
    }

    // Job: the page in the main window — attached files render as rows whose ✕ removes that file;
    // leaving for «История» and coming back keeps the chosen work type and teacher.
    [AvaloniaFact]
    public async Task PageInWindow_RowRemovesItsFile_ReturnKeepsWorkTypeAndTeacher()
    {
        using var host = await ClientHost.StartAsync();
        // Shows the real main window headlessly, so the test can search the rendered controls.
        var (shell, main) = await host.ShowMainWindowAsync();
        await shell.NavigateCommand.ExecuteAsync("generation");
        var vm = shell.Generation;
        vm.SelectedWorkType = "Эссе";
        vm.SelectedTeacher = vm.FilteredTeachers.First(t => t.FullName == "Белов Сергей Павлович");
        var dir = TempDir();
        var (txt, md) = (Write(dir, "план.txt", "План"), Write(dir, "заметки.md", "# Заметки"));
        vm.Files.AddFilesFromPaths([txt, md]);
        // Runs queued UI work and forces a render tick, so the file list's rows exist in the
        // visual tree before the search.
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();

        // Each row's DataContext is the file's path string. Single picks exactly the ✕ button of
        // the .txt row.
        var remove = main.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "✕") && Equals(b.DataContext, txt));
        // Running the button's command with its own parameter stands in for a click.
        remove.Command!.Execute(remove.CommandParameter);
        Assert.Equal([md], vm.Files.Files);

        // Navigating away and back reuses the same view model, so the chosen work type and teacher
        // survive.
        await shell.NavigateCommand.ExecuteAsync("history");
        await shell.NavigateCommand.ExecuteAsync("generation");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Эссе", vm.SelectedWorkType);
        Assert.Equal("Белов Сергей Павлович", vm.SelectedTeacher?.FullName);
        main.Close();
    }
}
