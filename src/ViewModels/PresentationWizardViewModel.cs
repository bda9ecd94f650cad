/*
 * Drives a three-step wizard that turns a local document into generated slides and then into a
 * saved PPTX file. Picking a file loads its text into private fields. An optional estimate and the
 * generation both send that text through BuildRequest to the assistant orchestrator. A successful
 * generation fills Slides and stores the session id that export later downloads by. Most computed
 * flags are plain getters, so the Notify helpers and the partial change hooks at the end raise
 * their change events and refresh the commands' can-execute state. Changing the theme or slide
 * count discards the current estimate.
 */
using System.Collections.ObjectModel;
using System.IO;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenveVan.Mac.ViewModels;

public partial class PresentationWizardViewModel : AssistantPremiumViewModel
{
    /// <summary>
    /// Passed to AttachFromPathAsync with the path; the result's PreviewText is what gets shown,
    /// while PlainText, not the preview, goes into requests.
    /// </summary>
    private const int PreviewLimit = 2000;

    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly ILocalDocumentAttachService _documentAttach;
    private readonly IDialogService _dialogs;
    private readonly IUserNotificationService _notifications;
    private readonly IProductAnalyticsTracker _analytics;
    private readonly IErrorHandler _errorHandler;
    private readonly IBallotBalanceRefreshSignal _balanceRefresh;

    public PresentationWizardViewModel(
        IAssistantWorkflowOrchestrator assistant,
        ILocalDocumentAttachService documentAttach,
        IDialogService dialogs,
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        IBallotBalanceRefreshSignal balanceRefresh,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base("Presentation", subscriptionAccess, subscriptionUi)
    {
        _assistant = assistant;
        _documentAttach = documentAttach;
        _dialogs = dialogs;
        _notifications = notifications;
        _analytics = analytics;
        _errorHandler = errorHandler;
        _balanceRefresh = balanceRefresh;
        // Slides is created once and afterwards only cleared and refilled, so views bound to this
        // instance keep working.
        Slides = [];
    }

    public ObservableCollection<PresentationSlide> Slides { get; }

    public string? SelectedFilePath => _selectedFilePath;

    public string PreviewText => _previewText;

    public bool HasPreview => !string.IsNullOrWhiteSpace(_selectedFilePath);

    /// <summary>
    /// N0 groups digits by the current culture, so 12345 becomes something like "12,345 символов";
    /// zero or below means no file is loaded.
    /// </summary>
    public string CharCountLabel =>
        _charCount <= 0 ? "Файл не выбран" : $"{_charCount:N0} символов";

    /// <summary>
    /// Zero means there is no estimate to show; the file, theme and slide-count paths all reset it
    /// to zero.
    /// </summary>
    public string EstimatedCostLabel => EstimatedCost <= 0 ? "—" : $"{EstimatedCost} баллов";

    /// <summary>
    /// Any step other than Source or Slides falls through to the export title.
    /// </summary>
    public string StepTitle => CurrentStep switch
    {
        PresentationWizardStep.Source => "Шаг 1 из 3: Документ",
        PresentationWizardStep.Slides => "Шаг 2 из 3: Слайды",
        _ => "Шаг 3 из 3: Экспорт",
    };

    /// <summary>
    /// Returns null rather than throwing when the index is out of range, for example index 0 while
    /// Slides is empty.
    /// </summary>
    public PresentationSlide? CurrentSlide =>
        CurrentSlideIndex < 0 || CurrentSlideIndex >= Slides.Count ? null : Slides[CurrentSlideIndex];

    /// <summary>
    /// The index is zero-based, so index 2 of five slides shows "3 / 5".
    /// </summary>
    public string SlidePositionLabel =>
        Slides.Count == 0 ? "—" : $"{CurrentSlideIndex + 1} / {Slides.Count}";

    public bool IsSourceStep => CurrentStep == PresentationWizardStep.Source;

    public bool IsSlidesStep => CurrentStep == PresentationWizardStep.Slides;

    public bool IsExportStep => CurrentStep == PresentationWizardStep.Export;

    /// <summary>
    /// Compares the enum values, so any step valued above Source counts as able to go back.
    /// </summary>
    public bool CanGoBack => CurrentStep > PresentationWizardStep.Source;

    /// <summary>
    /// Export has no next step, and leaving Source needs slides from an earlier generation.
    /// </summary>
    public bool CanGoNext => CurrentStep switch
    {
        PresentationWizardStep.Source => HasSlides,
        PresentationWizardStep.Slides => HasSlides,
        _ => false,
    };

    /// <summary>
    /// At 499 characters the estimate stays disabled and at 500 it opens, unless an estimate or a
    /// generation is already running.
    /// </summary>
    public bool CanEstimateOnSource =>
        CurrentStep == PresentationWizardStep.Source && _charCount >= 500 && !IsEstimating && !IsTaskRunning;

    /// <summary>
    /// The local condition (Source step, nothing running) is handed to the base class check, which
    /// decides the final value.
    /// </summary>
    public bool CanGenerate =>
        CanRunWhenSubscribed(
            CurrentStep == PresentationWizardStep.Source
            && !IsTaskRunning
            && !IsEstimating);

    /// <summary>
    /// The session id exists only after a successful generation, so export cannot open before that.
    /// </summary>
    public bool CanExport =>
        IsExportStep && _lastSessionId.HasValue && !IsTaskRunning;

    public bool CanPreviousSlide => CurrentSlideIndex > 0;

    /// <summary>
    /// With an empty Slides, Count - 1 is -1, so index 0 is not below it and the forward arrow
    /// stays disabled.
    /// </summary>
    public bool CanNextSlide => CurrentSlideIndex < Slides.Count - 1;

    /// <summary>
    /// These file fields are not observable, so every change to them must be followed by NotifyUi.
    /// </summary>
    private string? _selectedFilePath;

    private string _previewText = string.Empty;
    private string _plainText = string.Empty;
    private int _charCount;

    [ObservableProperty]
    private string _theme = string.Empty;

    [ObservableProperty]
    private int _slideCount = 10;

    [ObservableProperty]
    private PresentationWizardStep _currentStep = PresentationWizardStep.Source;

    [ObservableProperty]
    private int _currentSlideIndex;

    [ObservableProperty]
    private bool _hasSlides;

    [ObservableProperty]
    private int _estimatedCost;

    [ObservableProperty]
    private bool _isEstimating;

    [ObservableProperty]
    private bool _isTaskRunning;

    /// <summary>
    /// Set only by a successful GenerateAsync and used as the key for the PPTX download.
    /// </summary>
    private Guid? _lastSessionId;

    [RelayCommand]
    private async Task BrowseFileAsync()
    {
        // Only the first selected path is used; a cancelled dialog or an empty selection leaves
        // path null and ends the method.
        var path = (await _dialogs.OpenFileDialogAsync(_documentAttach.OpenFileDialogFilter).ConfigureAwait(true))
            ?.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            var res = await _documentAttach.AttachFromPathAsync(path, PreviewLimit).ConfigureAwait(true);
            if (!res.Success)
            {
                if (!string.IsNullOrWhiteSpace(res.UserMessage))
                {
                    _notifications.ShowWarning(res.UserMessage);
                }
                // A failed attach clears the previous file and its estimate as well, so the estimate
                // and generate gates (which read _charCount) close at once rather than running on
                // stale text.
                _selectedFilePath = null;
                _previewText = string.Empty;
                _plainText = string.Empty;
                _charCount = 0;
                EstimatedCost = 0;
                NotifyUi();
                return;
            }

            _selectedFilePath = res.FilePath;
            _plainText = res.PlainText;
            _charCount = res.CharCount;
            _previewText = res.PreviewText;
            // Slides built from the previous document are dropped and the index reset, so nothing
            // on screen refers to the old text.
            HasSlides = false;
            Slides.Clear();
            CurrentSlideIndex = 0;
            NotifySlideNav();
            EstimatedCost = 0;
            NotifyUi();
        }
        catch (Exception ex)
        {
            // A thrown exception goes to the error handler and leaves the previously loaded file
            // and slides as they were.
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить файл").ConfigureAwait(true);
        }
    }

    [RelayCommand(CanExecute = nameof(CanEstimateOnSource))]
    private async Task EstimateAsync()
    {
        // Setting this runs NotifyCommands through its hook, which disables estimate and generate
        // until the finally block clears it.
        IsEstimating = true;
        try
        {
            // BuildRequest snapshots the current text, theme and clamped slide count at this
            // moment.
            var est = await _assistant.EstimatePresentationAsync(BuildRequest()).ConfigureAwait(true);
            EstimatedCost = est.EstimatedBallots;
            // Called explicitly because the EstimatedCost hook only fires when the value actually
            // changes, and an identical estimate would otherwise refresh nothing.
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
        // Start time for the duration reported with the completed event.
        var started = DateTime.UtcNow;
        try
        {
            await AssistantTaskAnalytics.TrackFirstTaskOnceAsync(
                _analytics,
                AssistantTaskType.Presentation,
                "avalonia").ConfigureAwait(true);
            await AssistantTaskAnalytics.TrackStartedAsync(
                _analytics,
                "assistant_task_started",
                AssistantTaskType.Presentation.ToString(),
                "avalonia").ConfigureAwait(true);

            var response = await _assistant.RunPresentationAsync(BuildRequest()).ConfigureAwait(true);
            // On failure nothing is changed: the slides, step and session id keep their earlier
            // values and only the mapped error message is shown.
            if (!response.Success || response.Result is null)
            {
                await AssistantTaskAnalytics.TrackFailedAsync(
                    _analytics,
                    "assistant_task_failed",
                    AssistantTaskType.Presentation.ToString(),
                    "avalonia",
                    response.ErrorMessage).ConfigureAwait(true);
                _notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            _lastSessionId = response.SessionId;
            Slides.Clear();
            foreach (var slide in response.Result.Slides)
            {
                Slides.Add(slide);
            }

            // The HasSlides setter refreshes the step flags; an empty result still moves to the
            // Slides step, but CanGoNext then stays false.
            HasSlides = Slides.Count > 0;
            CurrentSlideIndex = 0;
            NotifySlideNav();
            // Generation runs only on the Source step, so this assignment always changes the step
            // and fires OnCurrentStepChanged.
            CurrentStep = PresentationWizardStep.Slides;
            await AssistantTaskAnalytics.TrackCompletedAsync(
                _analytics,
                "assistant_task_completed",
                AssistantTaskType.Presentation.ToString(),
                "avalonia",
                response.ChargedBallots,
                (int)(DateTime.UtcNow - started).TotalMilliseconds).ConfigureAwait(true);

            // The balance is asked to refresh only when ballots were actually charged.
            if (response.ChargedBallots > 0)
            {
                _balanceRefresh.RequestRefresh();
            }
            _notifications.ShowSuccess(
                response.ChargedBallots > 0
                    ? $"Презентация сгенерирована. Списано {response.ChargedBallots} баллов."
                    : "Презентация сгенерирована.");

            // IsTaskRunning is still true here, so CanExport reads false; it flips to true when
            // the finally setter runs NotifyCommands.
            NotifyStepProperties();
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Ошибка генерации презентации").ConfigureAwait(true);
        }
        finally
        {
            IsTaskRunning = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportPptxAsync()
    {
        // Guards a direct invocation that bypasses CanExport while no session exists.
        if (_lastSessionId is not { } sessionId)
        {
            return;
        }

        var path = await _dialogs.SaveFileDialogAsync("PowerPoint|*.pptx", "presentation.pptx").ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Set only after the dialog, so cancelling the save never touches the busy state.
        IsTaskRunning = true;
        try
        {
            // File.Create creates the file or truncates an existing one, and the stream is
            // disposed when the try block ends, after the download has finished.
            await using var stream = File.Create(path);
            await _assistant.DownloadPresentationPptxAsync(sessionId, stream).ConfigureAwait(true);
            await AssistantTaskAnalytics.TrackExportAsync(
                _analytics,
                AssistantTaskType.Presentation.ToString(),
                "pptx",
                "avalonia").ConfigureAwait(true);
            _notifications.ShowSuccess("Файл PPTX сохранён.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось экспортировать презентацию").ConfigureAwait(true);
        }
        finally
        {
            IsTaskRunning = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void NextStep()
    {
        // Slides moves to Export, and Source moves to Slides only when slides exist; on Export
        // nothing changes.
        if (CurrentStep == PresentationWizardStep.Slides)
        {
            CurrentStep = PresentationWizardStep.Export;
        }
        else if (CurrentStep == PresentationWizardStep.Source && HasSlides)
        {
            CurrentStep = PresentationWizardStep.Slides;
        }

        // When the step changed, the hook has already refreshed everything; this call also covers
        // the case where the step stays the same.
        NotifyStepProperties();
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void PreviousStep()
    {
        // Repeats the CanExecute condition for callers that invoke the method directly.
        if (!CanGoBack)
        {
            return;
        }

        // Export goes back to Slides, and Slides goes back to Source.
        CurrentStep = CurrentStep == PresentationWizardStep.Export
            ? PresentationWizardStep.Slides
            : PresentationWizardStep.Source;

        NotifyStepProperties();
    }

    [RelayCommand(CanExecute = nameof(CanPreviousSlide))]
    private void PreviousSlide()
    {
        // Each index change fires OnCurrentSlideIndexChanged, which refreshes the shown slide and
        // the arrows.
        if (CurrentSlideIndex > 0)
        {
            CurrentSlideIndex--;
        }
    }

    [RelayCommand(CanExecute = nameof(CanNextSlide))]
    private void NextSlide()
    {
        if (CurrentSlideIndex < Slides.Count - 1)
        {
            CurrentSlideIndex++;
        }
    }

    /// <summary>
    /// Only the file name without its directory is sent, and a fixed name is used when no file is
    /// chosen. The slide count is clamped: 50 becomes 30, 1 becomes 3, and 10 stays 10.
    /// </summary>
    private PresentationRequest BuildRequest() =>
        new()
        {
            PlainText = _plainText,
            FileName = string.IsNullOrWhiteSpace(_selectedFilePath)
                ? "presentation-source.txt"
                : Path.GetFileName(_selectedFilePath),
            Theme = Theme,
            SlideCount = Math.Clamp(SlideCount, 3, 30),
        };

    /// <summary>
    /// Announces the non-observable file fields after they change, plus the gates and commands that
    /// depend on them.
    /// </summary>
    private void NotifyUi()
    {
        OnPropertyChanged(nameof(SelectedFilePath));
        OnPropertyChanged(nameof(PreviewText));
        OnPropertyChanged(nameof(CharCountLabel));
        OnPropertyChanged(nameof(HasPreview));
        OnPropertyChanged(nameof(CanEstimateOnSource));
        OnPropertyChanged(nameof(CanGenerate));
        NotifyCommands();
    }

    /// <summary>
    /// Raises every flag that depends on the current step or on HasSlides, then refreshes the
    /// commands.
    /// </summary>
    private void NotifyStepProperties()
    {
        OnPropertyChanged(nameof(StepTitle));
        OnPropertyChanged(nameof(IsSourceStep));
        OnPropertyChanged(nameof(IsSlidesStep));
        OnPropertyChanged(nameof(IsExportStep));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanEstimateOnSource));
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(CanExport));
        NotifyCommands();
        NextStepCommand.NotifyCanExecuteChanged();
        PreviousStepCommand.NotifyCanExecuteChanged();
        ExportPptxCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Needed whenever Slides is refilled, because the computed slide properties do not follow
    /// collection changes.
    /// </summary>
    private void NotifySlideNav()
    {
        OnPropertyChanged(nameof(CurrentSlide));
        OnPropertyChanged(nameof(SlidePositionLabel));
        OnPropertyChanged(nameof(CanPreviousSlide));
        OnPropertyChanged(nameof(CanNextSlide));
        PreviousSlideCommand.NotifyCanExecuteChanged();
        NextSlideCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Central refresh for everything that depends on the busy flags or the estimate; every
    /// command's can-execute is re-queried.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanEstimateOnSource));
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(EstimatedCostLabel));
        BrowseFileCommand.NotifyCanExecuteChanged();
        EstimateCommand.NotifyCanExecuteChanged();
        GenerateCommand.NotifyCanExecuteChanged();
        NextStepCommand.NotifyCanExecuteChanged();
        PreviousStepCommand.NotifyCanExecuteChanged();
        ExportPptxCommand.NotifyCanExecuteChanged();
    }

    partial void OnCurrentStepChanged(PresentationWizardStep value) => NotifyStepProperties();

    /// <summary>
    /// A new theme or slide count invalidates the estimate; the reset refreshes the label through
    /// OnEstimatedCostChanged only when the value was nonzero.
    /// </summary>
    partial void OnThemeChanged(string value) => EstimatedCost = 0;

    partial void OnSlideCountChanged(int value) => EstimatedCost = 0;

    /// <summary>
    /// Keeps the current slide, position label and arrow buttons in step with the index; changing
    /// the collection alone does not refresh them, so refilling Slides calls NotifySlideNav itself.
    /// </summary>
    partial void OnCurrentSlideIndexChanged(int value) => NotifySlideNav();

    /// <summary>
    /// CanGoNext depends on HasSlides, so its change must refresh the step flags.
    /// </summary>
    partial void OnHasSlidesChanged(bool value) => NotifyStepProperties();

    partial void OnEstimatedCostChanged(int value) => NotifyCommands();

    partial void OnIsEstimatingChanged(bool value) => NotifyCommands();

    partial void OnIsTaskRunningChanged(bool value) => NotifyCommands();
}
