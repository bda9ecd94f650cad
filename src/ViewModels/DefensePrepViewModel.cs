/*
 * Drives a defense-preparation screen: the user picks a source (a local file, a completed
 * document-analysis session or a generation history entry), can estimate the cost, runs the
 * preparation through the assistant orchestrator, views the result by tab and exports it to DOCX.
 * BuildRequest turns the current source mode and selection into the single request used by both
 * estimate and run. Changes to the source, the selection, the cost or the busy flags pass through
 * partial change hooks into NotifyCommands, which re-raises the derived flags and every command's
 * CanExecute. OnNavigatedToAsync takes a pending session id from the shared navigation state,
 * reloads the sources and preselects that session.
 */
using System.Collections.ObjectModel;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Export;
using ZENVEVAN.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenveVan.Mac.ViewModels;

/// <summary>Подготовка к защите (Avalonia).</summary>
public partial class DefensePrepViewModel : AssistantPremiumViewModel
{
    /// <summary>
    /// Passed to AttachFromPathAsync as the preview length; the text sent in the request is the
    /// full plain text, not the preview.
    /// </summary>
    private const int PreviewLimit = 2000;

    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly ILocalDocumentAttachService _documentAttach;
    private readonly IHistoryReadRepository _history;
    private readonly IDialogService _dialogs;
    private readonly IUserNotificationService _notifications;
    private readonly IProductAnalyticsTracker _analytics;
    private readonly IErrorHandler _errorHandler;
    private readonly AssistantNavigationState _navigationState;

    /// <summary>
    /// File-source state, written only by BrowseFileAsync; _charCount also gates HasValidSource in
    /// file mode.
    /// </summary>
    private string? _selectedFilePath;
    private string _previewText = string.Empty;
    private string _plainText = string.Empty;
    private int _charCount;
    /// <summary>
    /// Last successful result, read by ResultContent and the export; a newly attached file resets
    /// it to null.
    /// </summary>
    private DefensePrepResult? _result;
    private DefensePrepResultTab _selectedTab;

    /// <summary>
    /// Setting this runs OnSourceModeChanged, which refreshes the three Is*Source flags and the
    /// commands.
    /// </summary>
    [ObservableProperty] private DefensePrepSourceMode _sourceMode;
    [ObservableProperty] private AssistantSessionDto? _selectedAnalysisSession;
    [ObservableProperty] private GenerationHistoryEntry? _selectedHistoryEntry;
    [ObservableProperty] private string _discipline = string.Empty;
    [ObservableProperty] private string _workType = string.Empty;
    [ObservableProperty] private int _estimatedCost;
    /// <summary>
    /// IsEstimating and IsRunning each appear in both CanEstimate and CanPrepare, so an estimate
    /// and a run cannot overlap.
    /// </summary>
    [ObservableProperty] private bool _isEstimating;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _hasResult;

    public DefensePrepViewModel(
        IAssistantWorkflowOrchestrator assistant,
        ILocalDocumentAttachService documentAttach,
        IHistoryReadRepository history,
        IDialogService dialogs,
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        AssistantNavigationState navigationState,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base("DefensePrep", subscriptionAccess, subscriptionUi)
    {
        _assistant = assistant;
        _documentAttach = documentAttach;
        _history = history;
        _dialogs = dialogs;
        _notifications = notifications;
        _analytics = analytics;
        _errorHandler = errorHandler;
        _navigationState = navigationState;
        // The collections are created once and then cleared and refilled in place, so bindings
        // keep the same instances.
        QuestionItems = new ObservableCollection<string>();
        AnswerItems = new ObservableCollection<string>();
        AnalysisSessions = new ObservableCollection<AssistantSessionDto>();
        HistoryEntries = new ObservableCollection<GenerationHistoryEntry>();
    }

    public ObservableCollection<string> QuestionItems { get; }
    public ObservableCollection<string> AnswerItems { get; }
    public ObservableCollection<AssistantSessionDto> AnalysisSessions { get; }
    public ObservableCollection<GenerationHistoryEntry> HistoryEntries { get; }

    public bool IsFileSource => SourceMode == DefensePrepSourceMode.File;
    public bool IsAnalysisSource => SourceMode == DefensePrepSourceMode.FromAnalysis;
    public bool IsHistorySource => SourceMode == DefensePrepSourceMode.FromHistory;
    public string? SelectedFilePath => _selectedFilePath;
    public string PreviewText => _previewText;
    /// <summary>
    /// N0 formats with the current culture's group separator, so 12345 becomes something like
    /// "12,345 символов".
    /// </summary>
    public string CharCountLabel => _charCount <= 0 ? "Источник не выбран" : $"{_charCount:N0} символов";
    /// <summary>
    /// Zero means no estimate yet; attaching a new file resets the cost to zero.
    /// </summary>
    public string EstimatedCostLabel => EstimatedCost <= 0 ? "—" : $"{EstimatedCost} баллов";
    public bool HasPreview => !string.IsNullOrWhiteSpace(_previewText);

    /// <summary>
    /// CanPrepare checks only the busy flags, through the base class's CanRunWhenSubscribed, and
    /// not HasValidSource; a bad source comes back as an error code that MapError translates.
    /// </summary>
    public bool CanEstimate => HasValidSource && !IsEstimating && !IsRunning;
    public bool CanPrepare => CanRunWhenSubscribed(!IsRunning && !IsEstimating);

    public DefensePrepResultTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            // SetProperty returns false when the value is unchanged, so reselecting the current
            // tab raises nothing.
            if (SetProperty(ref _selectedTab, value))
            {
                OnPropertyChanged(nameof(ResultContent));
                OnPropertyChanged(nameof(ShowQuestions));
                OnPropertyChanged(nameof(ShowAnswers));
                OnPropertyChanged(nameof(ShowTextResult));
            }
        }
    }

    /// <summary>
    /// Questions and Answers produce an empty string here because those tabs display QuestionItems
    /// and AnswerItems instead.
    /// </summary>
    public string ResultContent => SelectedTab switch
    {
        DefensePrepResultTab.Speech1Min => _result?.Speech1Min ?? string.Empty,
        DefensePrepResultTab.Speech3Min => _result?.Speech3Min ?? string.Empty,
        DefensePrepResultTab.DefenseSpeech => _result?.DefenseSpeech ?? string.Empty,
        _ => string.Empty
    };

    public bool ShowQuestions => SelectedTab == DefensePrepResultTab.Questions;
    public bool ShowAnswers => SelectedTab == DefensePrepResultTab.Answers;
    public bool ShowTextResult => SelectedTab is DefensePrepResultTab.Speech1Min or DefensePrepResultTab.Speech3Min or DefensePrepResultTab.DefenseSpeech;

    public async Task OnNavigatedToAsync()
    {
        // The id is read and then cleared, so a later visit to the page does not preselect the
        // same session again.
        var pendingSessionId = _navigationState.DefenseSourceSessionId;
        _navigationState.ClearDefenseSource();
        await LoadSourcesAsync().ConfigureAwait(true);
        // If the id is not in the loaded list, FirstOrDefault gives null: the mode becomes
        // FromAnalysis with no selection, and Estimate stays closed.
        if (pendingSessionId is { } sessionId)
        {
            SourceMode = DefensePrepSourceMode.FromAnalysis;
            // Looked up after LoadSourcesAsync, so the list already holds the new analysis.
            SelectedAnalysisSession = AnalysisSessions.FirstOrDefault(s => s.Id == sessionId);
        }
    }

    /// <summary>
    /// File mode needs at least 500 characters, the same minimum named in the text_too_short
    /// message; 499 characters keeps Estimate closed.
    /// </summary>
    private bool HasValidSource => SourceMode switch
    {
        DefensePrepSourceMode.File => _charCount >= 500,
        DefensePrepSourceMode.FromAnalysis => SelectedAnalysisSession != null,
        DefensePrepSourceMode.FromHistory => SelectedHistoryEntry != null,
        _ => false
    };

    [RelayCommand]
    private async Task BrowseFileAsync()
    {
        // Only the first chosen path is used; a cancelled dialog or a blank path returns with the
        // state unchanged.
        string[]? paths = await _dialogs.OpenFileDialogAsync(_documentAttach.OpenFileDialogFilter).ConfigureAwait(true);
        string? path = paths?.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            LocalDocumentAttachResult result = await _documentAttach.AttachFromPathAsync(path, PreviewLimit).ConfigureAwait(true);
            // A failed attach clears the file state but leaves SourceMode, the estimate and any
            // earlier result as they were.
            if (!result.Success)
            {
                if (!string.IsNullOrWhiteSpace(result.UserMessage))
                    _notifications.ShowWarning(result.UserMessage);
                _selectedFilePath = null;
                _previewText = string.Empty;
                _plainText = string.Empty;
                _charCount = 0;
                OnPropertyChanged(nameof(SelectedFilePath));
                OnPropertyChanged(nameof(PreviewText));
                OnPropertyChanged(nameof(CharCountLabel));
                OnPropertyChanged(nameof(HasPreview));
                // Every command is re-queried, so Estimate closes for the dropped text.
                NotifyCommands();
                return;
            }

            // Choosing a file switches to file mode from any other mode; the hook this triggers
            // runs before _charCount is updated.
            SourceMode = DefensePrepSourceMode.File;
            _selectedFilePath = result.FilePath;
            _plainText = result.PlainText;
            _charCount = result.CharCount;
            _previewText = result.PreviewText;
            // A new document invalidates the old estimate and result, and HasResult = false closes
            // Regenerate and Export.
            EstimatedCost = 0;
            HasResult = false;
            _result = null;
            QuestionItems.Clear();
            AnswerItems.Clear();
            OnPropertyChanged(nameof(SelectedFilePath));
            OnPropertyChanged(nameof(PreviewText));
            OnPropertyChanged(nameof(CharCountLabel));
            OnPropertyChanged(nameof(HasPreview));
            // SourceMode, cost and result are often unchanged here, so the commands are re-queried
            // for the new character count.
            NotifyCommands();
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось прочитать файл").ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task LoadSourcesAsync()
    {
        try
        {
            // Requests the first page of 30 analysis sessions; only completed ones are kept, so
            // the list can hold fewer than 30.
            AssistantSessionsPageDto sessions = await _assistant
                .GetSessionsAsync(AssistantTaskType.DocumentAnalysis, 1, 30)
                .ConfigureAwait(true);
            // The list is cleared only after the fetch succeeds, so a failed request leaves the
            // previous sessions in place.
            AnalysisSessions.Clear();
            foreach (AssistantSessionDto item in sessions.Items.Where(s => s.Status == AssistantSessionStatus.Completed))
                AnalysisSessions.Add(item);

            // The whole history is loaded and then cut to the 30 newest by Timestamp; if this call
            // fails, the sessions have already been refreshed.
            List<GenerationHistoryEntry> history = await _history.GetAllAsync().ConfigureAwait(true);
            HistoryEntries.Clear();
            foreach (GenerationHistoryEntry item in history.OrderByDescending(h => h.Timestamp).Take(30))
                HistoryEntries.Add(item);
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить источники").ConfigureAwait(true);
        }
    }

    [RelayCommand(CanExecute = nameof(CanEstimate))]
    private async Task EstimateAsync()
    {
        // Raising IsEstimating runs its hook, which disables Estimate and Prepare while the
        // request is in flight.
        IsEstimating = true;
        try
        {
            AssistantEstimateResponse estimate = await _assistant.EstimateDefensePrepAsync(BuildRequest()).ConfigureAwait(true);
            // On an exception this line is skipped, so EstimatedCost keeps its previous value.
            EstimatedCost = estimate.EstimatedBallots;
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

    [RelayCommand(CanExecute = nameof(CanPrepare))]
    private async Task PrepareAsync()
    {
        IsRunning = true;
        try
        {
            // Tracking is awaited before the run, and an exception here goes to the catch below,
            // so the run is not started.
            await _analytics.TrackAsync("assistant_defense_started", new Dictionary<string, string>
            {
                ["source"] = SourceMode.ToString(),
                ["client"] = "avalonia"
            }).ConfigureAwait(true);

            AssistantTaskResult<DefensePrepResult> result = await _assistant.RunDefensePrepAsync(BuildRequest()).ConfigureAwait(true);
            // A failed run shows the mapped message and leaves the previous result and HasResult
            // untouched; finally still clears IsRunning.
            if (!result.Success || result.Result == null)
            {
                _notifications.ShowError(MapError(result.ErrorMessage));
                return;
            }

            // The result is applied before HasResult becomes true, so the content is in place by
            // the time Regenerate and Export open.
            ApplyResult(result.Result);
            HasResult = true;
            _notifications.ShowSuccess("Подготовка к защите завершена.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Ошибка подготовки к защите").ConfigureAwait(true);
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// Regenerating is another paid run, so it waits, like Prepare, for a running one to end.
    /// </summary>
    private bool CanRegenerate => HasResult && CanPrepare;

    [RelayCommand(CanExecute = nameof(CanRegenerate))]
    private async Task RegenerateAsync() => await PrepareAsync().ConfigureAwait(true);

    [RelayCommand(CanExecute = nameof(HasResult))]
    private async Task ExportDocxAsync()
    {
        // Export needs a stored result; without one the command does nothing.
        if (_result == null)
            return;

        // A cancelled save dialog returns a blank path and nothing is written.
        string? path = await _dialogs.SaveFileDialogAsync("Word|*.docx", "defense-prep.docx").ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            await AssistantSimpleDocxExporter.ExportAsync(path, "Подготовка к защите", BuildExportSections()).ConfigureAwait(true);
            _notifications.ShowSuccess("Файл сохранён.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось сохранить файл").ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private void SetSourceMode(string? mode)
    {
        // Parsing ignores case; a null or unknown name leaves the mode unchanged.
        if (mode != null && Enum.TryParse(mode, true, out DefensePrepSourceMode parsed))
            SourceMode = parsed;
    }

    [RelayCommand]
    private void SelectTab(string? tabName)
    {
        if (tabName != null && Enum.TryParse(tabName, true, out DefensePrepResultTab tab))
            SelectedTab = tab;
    }

    /// <summary>
    /// Discipline and WorkType are always set; each mode fills only its own source field and leaves
    /// the others at their defaults.
    /// </summary>
    private DefensePrepRequest BuildRequest()
    {
        var request = new DefensePrepRequest
        {
            Discipline = Discipline,
            WorkType = WorkType
        };

        switch (SourceMode)
        {
            case DefensePrepSourceMode.File:
                request.PlainText = _plainText;
                // Sends only the file name without its directory; "document.txt" is the fallback
                // when no path is recorded.
                request.FileName = string.IsNullOrWhiteSpace(_selectedFilePath)
                    ? "document.txt"
                    : Path.GetFileName(_selectedFilePath);
                break;
            case DefensePrepSourceMode.FromAnalysis:
                // With no session selected the id stays null, and the service decides how to
                // handle that.
                request.SourceSessionId = SelectedAnalysisSession?.Id;
                break;
            case DefensePrepSourceMode.FromHistory:
                request.GenerationHistoryId = SelectedHistoryEntry?.Id;
                break;
        }

        return request;
    }

    private void ApplyResult(DefensePrepResult result)
    {
        _result = result;
        // Replace clears and refills each list, so the old questions and answers never mix with
        // the new ones.
        Replace(QuestionItems, result.Questions);
        Replace(AnswerItems, result.Answers);
        // Only ResultContent needs a manual notification, because the two collections raise their
        // own change events.
        OnPropertyChanged(nameof(ResultContent));
    }

    private static void Replace(ObservableCollection<string> target, IReadOnlyList<string> items)
    {
        target.Clear();
        foreach (string item in items)
            target.Add(item);
    }

    /// <summary>
    /// The sections are built in a fixed order: questions, answers, then the three speeches; with
    /// no stored result their content is null.
    /// </summary>
    private IReadOnlyList<AssistantReportSection> BuildExportSections() =>
        new[]
        {
            new AssistantReportSection { Heading = "Вопросы комиссии", Bullets = _result?.Questions },
            new AssistantReportSection { Heading = "Ответы", Bullets = _result?.Answers },
            new AssistantReportSection { Heading = "Выступление 1 мин", Paragraph = _result?.Speech1Min },
            new AssistantReportSection { Heading = "Выступление 3 мин", Paragraph = _result?.Speech3Min },
            new AssistantReportSection { Heading = "Защитная речь", Paragraph = _result?.DefenseSpeech }
        };

    /// <summary>
    /// Maps service error codes to Russian messages; a null or unrecognised code falls back to the
    /// generic failure message.
    /// </summary>
    private static string MapError(string? code) => code switch
    {
        "insufficient_balance" => "Недостаточно баллов.",
        "text_too_short" => "Текст слишком короткий (минимум 500 символов).",
        "text_too_long" => "Текст слишком длинный (максимум 100 000 символов).",
        "invalid_input" => "Не удалось получить текст из выбранного источника.",
        _ => "Не удалось выполнить подготовку."
    };

    /// <summary>
    /// Raises the bound flags and the cost label as properties and re-queries the CanExecute of all
    /// five commands in one place.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanEstimate));
        OnPropertyChanged(nameof(CanPrepare));
        OnPropertyChanged(nameof(EstimatedCostLabel));
        BrowseFileCommand.NotifyCanExecuteChanged();
        EstimateCommand.NotifyCanExecuteChanged();
        PrepareCommand.NotifyCanExecuteChanged();
        RegenerateCommand.NotifyCanExecuteChanged();
        ExportDocxCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Generated-property hook; a change of mode alters HasValidSource, so the commands are
    /// re-queried.
    /// </summary>
    partial void OnSourceModeChanged(DefensePrepSourceMode value)
    {
        OnPropertyChanged(nameof(IsFileSource));
        OnPropertyChanged(nameof(IsAnalysisSource));
        OnPropertyChanged(nameof(IsHistorySource));
        NotifyCommands();
    }

    /// <summary>
    /// Each of these hooks covers an input to CanEstimate, CanPrepare or EstimatedCostLabel.
    /// </summary>
    partial void OnSelectedAnalysisSessionChanged(AssistantSessionDto? value) => NotifyCommands();
    partial void OnSelectedHistoryEntryChanged(GenerationHistoryEntry? value) => NotifyCommands();
    partial void OnEstimatedCostChanged(int value) => NotifyCommands();
    partial void OnIsEstimatingChanged(bool value) => NotifyCommands();
    partial void OnIsRunningChanged(bool value) => NotifyCommands();
    /// <summary>
    /// Regenerate and export depend on HasResult in their CanExecute, so its change must re-query them.
    /// </summary>
    partial void OnHasResultChanged(bool value) => NotifyCommands();
}
