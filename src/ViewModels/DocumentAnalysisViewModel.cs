/*
 * Drives a screen that loads a local document, asks for a cost estimate, runs an assistant
 * analysis and exports the result. A file is picked through the dialog service, and its plain
 * text, preview and character count are held in fields that BuildRequest sends to the
 * orchestrator. A successful analysis stores the result and session id, fills six bound string
 * collections and enables the defence-preparation and export commands. Picking a new file clears
 * the estimate, result, session and collections. Busy flags and result state flow through
 * NotifyCommands, which re-raises the computed properties and every command's CanExecute.
 */
using System.Collections.ObjectModel;
using System.Text;
using ZenveVan.Mac.Services;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Export;
using ZENVEVAN.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenveVan.Mac.ViewModels;

public partial class DocumentAnalysisViewModel : AssistantPremiumViewModel
{
    /// <summary>
    /// Passed to the attach service as the preview limit argument; the full text is still kept
    /// separately in _plainText.
    /// </summary>
    private const int PreviewLimit = 2000;

    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly ILocalDocumentAttachService _documentAttach;
    private readonly IDialogService _dialogs;
    private readonly IUserNotificationService _notifications;
    private readonly IProductAnalyticsTracker _analytics;
    private readonly IErrorHandler _errorHandler;
    private readonly AssistantNavigationState _navigationState;

    private string? _selectedFilePath;
    /// <summary>
    /// What the screen shows, while _plainText is what BuildRequest sends for estimation and
    /// analysis.
    /// </summary>
    private string _previewText = string.Empty;
    private string _plainText = string.Empty;
    /// <summary>
    /// Count reported by the attach service; it drives both CharCountLabel and the 500-character
    /// gate in CanEstimate.
    /// </summary>
    private int _charCount;
    private DocumentAnalysisResult? _result;
    /// <summary>
    /// Set only by a successful analysis and cleared when a new file loads; its presence alone
    /// enables OpenDefensePrep.
    /// </summary>
    private Guid? _lastSessionId;

    [ObservableProperty]
    private int _estimatedCost;

    [ObservableProperty]
    private bool _isEstimating;

    [ObservableProperty]
    private bool _isAnalyzing;

    [ObservableProperty]
    private bool _hasResult;

    public DocumentAnalysisViewModel(
        IAssistantWorkflowOrchestrator assistant,
        ILocalDocumentAttachService documentAttach,
        IDialogService dialogs,
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        AssistantNavigationState navigationState,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base("DocumentAnalysis", subscriptionAccess, subscriptionUi)
    {
        _assistant = assistant;
        _documentAttach = documentAttach;
        _dialogs = dialogs;
        _notifications = notifications;
        _analytics = analytics;
        _errorHandler = errorHandler;
        _navigationState = navigationState;

        ThesisItems = new ObservableCollection<string>();
        StrengthsItems = new ObservableCollection<string>();
        WeaknessesItems = new ObservableCollection<string>();
        RemarksItems = new ObservableCollection<string>();
        SuggestionsItems = new ObservableCollection<string>();
        TeacherQuestionsItems = new ObservableCollection<string>();
    }

    public ObservableCollection<string> ThesisItems { get; }
    public ObservableCollection<string> StrengthsItems { get; }
    public ObservableCollection<string> WeaknessesItems { get; }
    public ObservableCollection<string> RemarksItems { get; }
    public ObservableCollection<string> SuggestionsItems { get; }
    public ObservableCollection<string> TeacherQuestionsItems { get; }

    public string? SelectedFilePath => _selectedFilePath;
    public string PreviewText => _previewText;
    public string Summary => _result?.Summary ?? string.Empty;

    /// <summary>
    /// N0 adds group separators from the current culture, so 12345 shows as "12,345" under an
    /// English culture.
    /// </summary>
    public string CharCountLabel =>
        _charCount <= 0 ? "Файл не выбран" : $"{_charCount:N0} символов";

    public string EstimatedCostLabel =>
        EstimatedCost <= 0 ? "—" : $"{EstimatedCost} баллов";

    /// <summary>
    /// Keyed on the path rather than the preview text, so a loaded file with empty text still
    /// counts as having a preview.
    /// </summary>
    public bool HasPreview => !string.IsNullOrWhiteSpace(_selectedFilePath);

    /// <summary>
    /// A document of 499 characters leaves estimation disabled, and 500 enables it. The limit
    /// matches the "text_too_short" message in MapError.
    /// </summary>
    public bool CanEstimate => _charCount >= 500 && !IsEstimating && !IsAnalyzing;

    /// <summary>
    /// Only the not-busy condition is checked here, with no character minimum; the base helper
    /// combines it with subscription state.
    /// </summary>
    public bool CanAnalyze => CanRunWhenSubscribed(!IsAnalyzing && !IsEstimating);

    public bool CanOpenDefense => _lastSessionId.HasValue;

    [RelayCommand]
    private async Task BrowseFileAsync()
    {
        // ConfigureAwait(true) in this class keeps continuations on the UI context, so the
        // property and collection notifications that follow are raised there.
        var files = await _dialogs.OpenFileDialogAsync(_documentAttach.OpenFileDialogFilter).ConfigureAwait(true);
        var path = files?.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            var attach = await _documentAttach.AttachFromPathAsync(path, PreviewLimit).ConfigureAwait(true);
            // On failure only the file fields are reset; any earlier estimate, result, session id
            // and collections stay as they were.
            if (!attach.Success)
            {
                if (!string.IsNullOrWhiteSpace(attach.UserMessage))
                    _notifications.ShowWarning(attach.UserMessage);

                _selectedFilePath = null;
                _previewText = string.Empty;
                _plainText = string.Empty;
                _charCount = 0;
                // These fields are plain backing fields, not generated observable properties, so
                // each dependent binding must be notified by hand.
                OnPropertyChanged(nameof(SelectedFilePath));
                OnPropertyChanged(nameof(PreviewText));
                OnPropertyChanged(nameof(CharCountLabel));
                OnPropertyChanged(nameof(HasPreview));
                NotifyCommands();
                return;
            }

            _selectedFilePath = attach.FilePath;
            _plainText = attach.PlainText;
            _charCount = attach.CharCount;
            _previewText = attach.PreviewText;
            // The estimate, result and session belong to the previous file, so they are dropped
            // before the new text can be estimated or analysed.
            EstimatedCost = 0;
            HasResult = false;
            _result = null;
            _lastSessionId = null;
            ClearCollections();

            OnPropertyChanged(nameof(SelectedFilePath));
            OnPropertyChanged(nameof(PreviewText));
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(CharCountLabel));
            OnPropertyChanged(nameof(HasPreview));
            OnPropertyChanged(nameof(CanOpenDefense));
            NotifyCommands();
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось прочитать файл").ConfigureAwait(true);
        }
    }

    [RelayCommand(CanExecute = nameof(CanEstimate))]
    private async Task EstimateAsync()
    {
        // Setting the flag runs OnIsEstimatingChanged, which disables Estimate and Analyze until
        // the finally block clears it.
        IsEstimating = true;
        try
        {
            var estimate = await _assistant.EstimateDocumentAnalysisAsync(BuildRequest()).ConfigureAwait(true);
            EstimatedCost = estimate.EstimatedBallots;
            OnPropertyChanged(nameof(EstimatedCostLabel));
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось оценить стоимость").ConfigureAwait(true);
        }
        finally
        {
            IsEstimating = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanAnalyze))]
    private async Task AnalyzeAsync()
    {
        IsAnalyzing = true;
        try
        {
            // This is awaited before the analysis call, so an exception thrown here goes to the
            // catch block and the analysis does not run.
            await _analytics.TrackOnceAsync(
                "assistant_first_task_tracked",
                "assistant_first_task",
                new Dictionary<string, string>
                {
                    ["task_type"] = "document_analysis",
                    ["client"] = "avalonia"
                }).ConfigureAwait(true);

            var response = await _assistant.RunDocumentAnalysisAsync(BuildRequest()).ConfigureAwait(true);
            // A failed response keeps the previous result on screen and maps the error code to a
            // message through MapError.
            if (!response.Success || response.Result is null)
            {
                _notifications.ShowError(MapError(response.ErrorMessage));
                return;
            }

            _lastSessionId = response.SessionId;
            ApplyResult(response.Result);
            HasResult = true;
            OnPropertyChanged(nameof(CanOpenDefense));
            // Raised explicitly because setting HasResult to true calls NotifyCommands only when
            // the value changes; on a repeat analysis it is already true.
            OpenDefensePrepCommand.NotifyCanExecuteChanged();
            _notifications.ShowSuccess("Анализ завершён.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Ошибка анализа документа").ConfigureAwait(true);
        }
        finally
        {
            IsAnalyzing = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenDefense))]
    private void OpenDefensePrep()
    {
        // Repeats the CanExecute check, since the command can also be invoked directly without it.
        if (_lastSessionId is not { } id)
            return;

        _navigationState.OpenDefenseFromAnalysis(id);
    }

    [RelayCommand(CanExecute = nameof(HasResult))]
    private async Task ExportMarkdownAsync()
    {
        // The command is gated on HasResult, but the file is built from _result, so a null result
        // exits before any dialog opens.
        if (_result is null)
            return;

        var path = await _dialogs.SaveFileDialogAsync(
            "Markdown|*.md",
            "analysis-result.md").ConfigureAwait(true);
        // A cancelled dialog yields no path and ends the command silently.
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            await File.WriteAllTextAsync(path, BuildMarkdown(), Encoding.UTF8).ConfigureAwait(true);
            _notifications.ShowSuccess("Файл сохранён.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось сохранить файл").ConfigureAwait(true);
        }
    }

    [RelayCommand(CanExecute = nameof(HasResult))]
    private async Task ExportDocxAsync()
    {
        if (_result is null)
            return;

        var path = await _dialogs.SaveFileDialogAsync(
            "Word|*.docx",
            "analysis-result.docx").ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(path))
            return;

        // Built outside the try, so only the export call itself is routed to the error handler.
        var sections = BuildExportSections();
        try
        {
            await AssistantSimpleDocxExporter.ExportAsync(path, "Анализ документа", sections).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось сохранить файл").ConfigureAwait(true);
            return;
        }
        // The export is tracked only after the file has been written; a failed write returns above.
        await _analytics.TrackAsync("assistant_export_docx", new Dictionary<string, string>
        {
            ["task_type"] = "document_analysis",
            ["format"] = "docx",
            ["client"] = "avalonia"
        }).ConfigureAwait(true);
        _notifications.ShowSuccess("Файл сохранён.");
    }

    /// <summary>
    /// Path.GetFileName drops directories, so "/docs/thesis.pdf" is sent as "thesis.pdf". With no
    /// selected path, "document.txt" is used.
    /// </summary>
    private DocumentAnalysisRequest BuildRequest() => new()
    {
        PlainText = _plainText,
        FileName = string.IsNullOrWhiteSpace(_selectedFilePath)
            ? "document.txt"
            : Path.GetFileName(_selectedFilePath)
    };

    /// <summary>
    /// Existing collection instances are refilled rather than replaced, so views bound to them keep
    /// their bindings.
    /// </summary>
    private void ApplyResult(DocumentAnalysisResult result)
    {
        _result = result;
        OnPropertyChanged(nameof(Summary));
        Replace(ThesisItems, result.Thesis);
        Replace(StrengthsItems, result.Strengths);
        Replace(WeaknessesItems, result.Weaknesses);
        Replace(RemarksItems, result.Remarks);
        Replace(SuggestionsItems, result.Suggestions);
        Replace(TeacherQuestionsItems, result.TeacherQuestions);
    }

    private void ClearCollections()
    {
        ThesisItems.Clear();
        StrengthsItems.Clear();
        WeaknessesItems.Clear();
        RemarksItems.Clear();
        SuggestionsItems.Clear();
        TeacherQuestionsItems.Clear();
    }

    private static void Replace(ObservableCollection<string> target, IReadOnlyList<string> items)
    {
        // Clearing and then adding raises one reset and then one add notification per item. A null
        // list would throw in the foreach.
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    private string BuildMarkdown()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Анализ документа");
        sb.AppendLine();
        sb.AppendLine("## Краткое содержание");
        // The summary line is always written; a null summary appends just a line break under the
        // heading.
        sb.AppendLine(_result?.Summary);
        // AppendSection skips empty lists, so a result with no weaknesses produces no "Слабые
        // стороны" heading.
        AppendSection(sb, "Основные тезисы", _result?.Thesis);
        AppendSection(sb, "Сильные стороны", _result?.Strengths);
        AppendSection(sb, "Слабые стороны", _result?.Weaknesses);
        AppendSection(sb, "Замечания", _result?.Remarks);
        AppendSection(sb, "Рекомендации", _result?.Suggestions);
        AppendSection(sb, "Вопросы преподавателя", _result?.TeacherQuestions);
        return sb.ToString();
    }

    /// <summary>
    /// Unlike BuildMarkdown, all seven sections are passed to the exporter, including those whose
    /// lists are null or empty.
    /// </summary>
    private IReadOnlyList<AssistantReportSection> BuildExportSections() =>
    [
        new AssistantReportSection { Heading = "Краткое содержание", Paragraph = _result?.Summary },
        new AssistantReportSection { Heading = "Основные тезисы", Bullets = _result?.Thesis },
        new AssistantReportSection { Heading = "Сильные стороны", Bullets = _result?.Strengths },
        new AssistantReportSection { Heading = "Слабые стороны", Bullets = _result?.Weaknesses },
        new AssistantReportSection { Heading = "Замечания", Bullets = _result?.Remarks },
        new AssistantReportSection { Heading = "Рекомендации", Bullets = _result?.Suggestions },
        new AssistantReportSection { Heading = "Вопросы преподавателя", Bullets = _result?.TeacherQuestions }
    ];

    private static void AppendSection(StringBuilder sb, string title, IReadOnlyList<string>? items)
    {
        // True for both a null list and an empty one.
        if (items is not { Count: > 0 })
            return;

        sb.AppendLine();
        // Each section is preceded by a blank line and written as a level-two heading with one "-
        // " bullet per item.
        sb.AppendLine($"## {title}");
        foreach (var item in items)
            sb.AppendLine($"- {item}");
    }

    /// <summary>
    /// Only three known codes get specific text; null or any other code falls back to the generic
    /// failure message.
    /// </summary>
    private static string MapError(string? code) =>
        code switch
        {
            "insufficient_balance" => "Недостаточно баллов.",
            "text_too_short" => "Текст слишком короткий (минимум 500 символов).",
            "text_too_long" => "Текст слишком длинный (максимум 100 000 символов).",
            _ => "Не удалось выполнить анализ."
        };

    /// <summary>
    /// The toolkit calls these hooks only when the generated setter sees a new value, so assigning
    /// the same value does not re-notify.
    /// </summary>
    partial void OnEstimatedCostChanged(int value) => NotifyCommands();

    partial void OnIsEstimatingChanged(bool value) => NotifyCommands();

    partial void OnIsAnalyzingChanged(bool value) => NotifyCommands();

    partial void OnHasResultChanged(bool value) => NotifyCommands();

    /// <summary>
    /// Re-raises every computed gate and label plus each command's CanExecute, so one call
    /// refreshes the whole screen after any state change.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanEstimate));
        OnPropertyChanged(nameof(CanAnalyze));
        OnPropertyChanged(nameof(EstimatedCostLabel));
        BrowseFileCommand.NotifyCanExecuteChanged();
        EstimateCommand.NotifyCanExecuteChanged();
        AnalyzeCommand.NotifyCanExecuteChanged();
        OpenDefensePrepCommand.NotifyCanExecuteChanged();
        ExportMarkdownCommand.NotifyCanExecuteChanged();
        ExportDocxCommand.NotifyCanExecuteChanged();
    }
}
