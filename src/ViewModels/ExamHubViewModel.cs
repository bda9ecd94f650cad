/*
 * Backs the exam-preparation screen: the user picks a local document, can ask for a cost estimate,
 * and then generates tickets, tests, flashcards and open questions from the document's text. The
 * file command loads the document through the attach service into private fields that later feed
 * every request. The four format switches decide which flags are sent. Results are copied into
 * four observable collections. Computed labels and command states are not generated properties, so
 * NotifyUi and NotifyCommands raise their change events by hand after each state change.
 */
using ZenveVan.Mac.ViewModels;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace ZenveVan.Mac.ViewModels;

public partial class ExamHubViewModel : AssistantPremiumViewModel
{
    /// <summary>
    /// Passed to the attach service as the preview limit. The full text still goes to _plainText.
    /// </summary>
    private const int PreviewLimit = 2000;
    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly ILocalDocumentAttachService _documentAttach;
    private readonly IDialogService _dialogs;
    private readonly IUserNotificationService _notifications;
    private readonly IProductAnalyticsTracker _analytics;
    private readonly IErrorHandler _errorHandler;
    private string? _selectedFilePath;
    private string _previewText = string.Empty;
    /// <summary>
    /// The full extracted text sent in every request. _previewText is only what the screen shows.
    /// </summary>
    private string _plainText = string.Empty;
    private int _charCount;

    [ObservableProperty] private bool _includeTickets = true;
    [ObservableProperty] private bool _includeTests = true;
    [ObservableProperty] private bool _includeFlashcards = true;
    [ObservableProperty] private bool _includeOpenQuestions = true;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private int _estimatedCost;
    [ObservableProperty] private bool _isEstimating;
    [ObservableProperty] private bool _isTaskRunning;

    public ExamHubViewModel(
        IAssistantWorkflowOrchestrator assistant,
        ILocalDocumentAttachService documentAttach,
        IDialogService dialogs,
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base("Exam", subscriptionAccess, subscriptionUi)
    {
        _assistant = assistant;
        _documentAttach = documentAttach;
        _dialogs = dialogs;
        _notifications = notifications;
        _analytics = analytics;
        _errorHandler = errorHandler;
        TicketItems = [];
        TestItems = [];
        FlashcardItems = [];
        OpenQuestionItems = [];
    }

    public ObservableCollection<ExamTicketItem> TicketItems { get; }
    public ObservableCollection<ExamTestItem> TestItems { get; }
    public ObservableCollection<ExamFlashcardItem> FlashcardItems { get; }
    public ObservableCollection<ExamOpenQuestionItem> OpenQuestionItems { get; }

    public string? SelectedFilePath => _selectedFilePath;
    public string PreviewText => _previewText;
    public bool HasPreview => !string.IsNullOrWhiteSpace(_selectedFilePath);
    public string CharCountLabel => _charCount > 0 ? $"{_charCount:N0} символов" : "Файл не выбран";
    public string EstimatedCostLabel => EstimatedCost > 0 ? $"{EstimatedCost} баллов" : "—";
    public string StudyStatsLabel => $"Изучено 0/{TotalStudyItems}";
    public int TotalStudyItems => TicketItems.Count + TestItems.Count + FlashcardItems.Count + OpenQuestionItems.Count;
    public bool HasAnyFormat => IncludeTickets || IncludeTests || IncludeFlashcards || IncludeOpenQuestions;

    /// <summary>
    /// For example, a 499-character file keeps estimation disabled, while a 500-character file with
    /// one format selected enables it.
    /// </summary>
    public bool CanEstimate => _charCount >= 500 && HasAnyFormat && !IsEstimating && !IsTaskRunning;
    /// <summary>
    /// Unlike CanEstimate, this has no length or file check. It passes its local conditions to the
    /// base class's subscription gate.
    /// </summary>
    public bool CanGenerate => CanRunWhenSubscribed(HasAnyFormat && !IsTaskRunning && !IsEstimating);

    /// <summary>
    /// A new file clears the results, so no file is taken while a run would refill them.
    /// </summary>
    private bool CanBrowseFile => !IsTaskRunning;

    [RelayCommand(CanExecute = nameof(CanBrowseFile))]
    private async Task BrowseFileAsync()
    {
        var paths = await _dialogs.OpenFileDialogAsync(
            _documentAttach.OpenFileDialogFilter, allowMultiple: false).ConfigureAwait(true);
        // A cancelled dialog gives a null or empty result, and the method returns without touching
        // the current file or results.
        var path = paths?.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            var local = await _documentAttach.AttachFromPathAsync(path, PreviewLimit)
                .ConfigureAwait(true);
            if (!local.Success)
            {
                if (!string.IsNullOrWhiteSpace(local.UserMessage))
                {
                    _notifications.ShowWarning(local.UserMessage);
                }

                // A failed attach drops the loaded text and resets the count label. Existing
                // results and the estimate are left as they are.
                _selectedFilePath = null;
                _previewText = string.Empty;
                _plainText = string.Empty;
                _charCount = 0;
                NotifyUi();
                return;
            }

            _selectedFilePath = local.FilePath;
            _plainText = local.PlainText;
            _charCount = local.CharCount;
            _previewText = local.PreviewText;
            // Resetting to 0 raises OnEstimatedCostChanged, and the old estimate no longer applies
            // to the new text.
            EstimatedCost = 0;
            HasResult = false;
            ClearResults();
            NotifyUi();
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить файл").ConfigureAwait(true);
        }
    }

    [RelayCommand(CanExecute = nameof(CanEstimate))]
    private async Task EstimateAsync()
    {
        // Setting this flag runs NotifyCommands through the change hook, so both Estimate and
        // Generate are disabled until the finally block clears it.
        IsEstimating = true;
        try
        {
            var estimate = await _assistant.EstimateExamAsync(BuildRequest()).ConfigureAwait(true);
            EstimatedCost = estimate.EstimatedBallots;
            NotifyCommands();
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

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task GenerateAsync()
    {
        IsTaskRunning = true;
        // Taken before the analytics calls, so the reported duration also includes their time.
        var started = DateTime.UtcNow;
        try
        {
            await AssistantTaskAnalytics.TrackFirstTaskOnceAsync(
                _analytics, AssistantTaskType.Exam, "avalonia").ConfigureAwait(true);
            await AssistantTaskAnalytics.TrackStartedAsync(
                _analytics, "assistant_task_started", nameof(AssistantTaskType.Exam),
                "avalonia",
                new Dictionary<string, string> { ["formats"] = BuildRequest().Formats.ToString() })
                .ConfigureAwait(true);

            var response = await _assistant.RunExamAsync(BuildRequest()).ConfigureAwait(true);
            // On failure the method returns early, so earlier results stay on screen; the finally
            // block still clears IsTaskRunning.
            if (!response.Success || response.Result is null)
            {
                await AssistantTaskAnalytics.TrackFailedAsync(
                    _analytics, "assistant_task_failed", nameof(AssistantTaskType.Exam),
                    "avalonia", response.ErrorMessage).ConfigureAwait(true);
                _notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            ApplyResult(response.Result);
            HasResult = true;
            NotifyUi();
            await AssistantTaskAnalytics.TrackCompletedAsync(
                _analytics, "assistant_task_completed", nameof(AssistantTaskType.Exam),
                "avalonia", response.ChargedBallots,
                (int)(DateTime.UtcNow - started).TotalMilliseconds).ConfigureAwait(true);
            _notifications.ShowSuccess("Материалы для подготовки готовы.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Ошибка генерации экзаменационных материалов")
                .ConfigureAwait(true);
        }
        finally
        {
            IsTaskRunning = false;
        }
    }

    partial void OnIncludeTicketsChanged(bool value) => OnFormatChanged();
    partial void OnIncludeTestsChanged(bool value) => OnFormatChanged();
    partial void OnIncludeFlashcardsChanged(bool value) => OnFormatChanged();
    partial void OnIncludeOpenQuestionsChanged(bool value) => OnFormatChanged();
    /// <summary>
    /// TotalStudyItems changes together with the collections, so the stats label is refreshed here
    /// as well as in ApplyResult and ClearResults.
    /// </summary>
    partial void OnHasResultChanged(bool value)
    {
        OnPropertyChanged(nameof(StudyStatsLabel));
        GenerateCommand.NotifyCanExecuteChanged();
    }
    partial void OnEstimatedCostChanged(int value) => NotifyCommands();
    partial void OnIsEstimatingChanged(bool value) => NotifyCommands();
    partial void OnIsTaskRunningChanged(bool value) => NotifyCommands();

    /// <summary>
    /// Any estimate was computed for the old set of formats, so switching a format clears it and
    /// updates the command states.
    /// </summary>
    private void OnFormatChanged()
    {
        EstimatedCost = 0;
        NotifyCommands();
    }

    /// <summary>
    /// With no file chosen, the request uses an empty text and a fixed fallback file name.
    /// Otherwise only the file name is sent, never the full path.
    /// </summary>
    private ExamRequest BuildRequest() => new()
    {
        PlainText = _plainText,
        FileName = string.IsNullOrWhiteSpace(_selectedFilePath)
            ? "exam-material.txt"
            : Path.GetFileName(_selectedFilePath),
        Formats = BuildFormatFlags()
    };

    /// <summary>
    /// Each enabled switch ORs in its flag; for example, Tests and Flashcards give Tests |
    /// Flashcards. If nothing is set, the method sends All instead of None.
    /// </summary>
    private ExamFormatFlags BuildFormatFlags()
    {
        var flags = ExamFormatFlags.None;
        if (IncludeTickets) flags |= ExamFormatFlags.Tickets;
        if (IncludeTests) flags |= ExamFormatFlags.Tests;
        if (IncludeFlashcards) flags |= ExamFormatFlags.Flashcards;
        if (IncludeOpenQuestions) flags |= ExamFormatFlags.OpenQuestions;
        return flags != ExamFormatFlags.None ? flags : ExamFormatFlags.All;
    }

    /// <summary>
    /// Each collection is replaced in full rather than merged. The totals are refreshed afterwards
    /// because they are counted from the collections.
    /// </summary>
    private void ApplyResult(ExamResult result)
    {
        Replace(TicketItems, result.Tickets);
        Replace(TestItems, result.Tests);
        Replace(FlashcardItems, result.Flashcards);
        Replace(OpenQuestionItems, result.OpenQuestions);
        OnPropertyChanged(nameof(StudyStatsLabel));
        OnPropertyChanged(nameof(TotalStudyItems));
    }

    private void ClearResults()
    {
        TicketItems.Clear();
        TestItems.Clear();
        FlashcardItems.Clear();
        OpenQuestionItems.Clear();
        OnPropertyChanged(nameof(StudyStatsLabel));
        OnPropertyChanged(nameof(TotalStudyItems));
    }

    /// <summary>
    /// Clearing first and then adding one item at a time raises a reset and then one add event per
    /// item to bound views.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>
    /// The file-related properties are plain fields behind getters, so their change events must be
    /// raised here after the fields change.
    /// </summary>
    private void NotifyUi()
    {
        OnPropertyChanged(nameof(SelectedFilePath));
        OnPropertyChanged(nameof(PreviewText));
        OnPropertyChanged(nameof(CharCountLabel));
        OnPropertyChanged(nameof(HasPreview));
        NotifyCommands();
    }

    /// <summary>
    /// Generated commands only re-check their CanExecute methods when NotifyCanExecuteChanged is
    /// called. Without these calls, buttons would stay stuck in their old enabled state.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanEstimate));
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(EstimatedCostLabel));
        OnPropertyChanged(nameof(HasAnyFormat));
        BrowseFileCommand.NotifyCanExecuteChanged();
        EstimateCommand.NotifyCanExecuteChanged();
        GenerateCommand.NotifyCanExecuteChanged();
    }
}
