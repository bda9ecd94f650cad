/*
 * A four-step wizard collects student, organization and practice parameters, then estimates and
 * generates a practice document pack through the assistant orchestrator. CurrentStep drives
 * navigation, and every change to it or to a guarding field re-raises the dependent flags and
 * command CanExecute states through NotifyStepProperties and NotifyCommands. BuildRequest turns
 * the current field values into the request used by both estimating and generating. A successful
 * run is kept in _result and shown through the text properties and DiaryEntries, which are
 * refreshed by hand because they are not generated properties. InitializeFromSettingsAsync
 * overwrites student fields whenever a stored value exists, so calling it after the user has typed
 * replaces their input.
 */
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace ZenveVan.Mac.ViewModels;

public partial class PracticeWizardViewModel : AssistantPremiumViewModel
{
    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly ISettingsPersistence _settings;
    private readonly IUserNotificationService _notifications;
    private readonly IProductAnalyticsTracker _analytics;
    private readonly IErrorHandler _errorHandler;
    /// <summary>
    /// Holds the last successful pack; it is replaced only on success, so the text properties keep
    /// showing the previous result after a failed run.
    /// </summary>
    private PracticePackResult? _result;

    [ObservableProperty]
    private PracticeWizardStep _currentStep;

    [ObservableProperty]
    private bool _hasResult;

    [ObservableProperty]
    private int _estimatedCost;

    [ObservableProperty]
    private bool _isEstimating;

    [ObservableProperty]
    private bool _isTaskRunning;

    [ObservableProperty]
    private bool _includeReport = true;

    [ObservableProperty]
    private bool _includeDiary = true;

    [ObservableProperty]
    private bool _includeCharacteristic = true;

    [ObservableProperty]
    private bool _includeAssignment = true;

    [ObservableProperty]
    private string _studentFullName = string.Empty;

    [ObservableProperty]
    private string _studentGroup = string.Empty;

    [ObservableProperty]
    private string _specialty = string.Empty;

    [ObservableProperty]
    private string _organization = string.Empty;

    [ObservableProperty]
    private string _supervisorName = string.Empty;

    [ObservableProperty]
    private string _supervisorTitle = string.Empty;

    [ObservableProperty]
    private string _period = string.Empty;

    [ObservableProperty]
    private string _theme = string.Empty;

    [ObservableProperty]
    private string _notes = string.Empty;

    public PracticeWizardViewModel(
        IAssistantWorkflowOrchestrator assistant,
        ISettingsPersistence settings,
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base("Practice", subscriptionAccess, subscriptionUi)
    {
        _assistant = assistant;
        _settings = settings;
        _notifications = notifications;
        _analytics = analytics;
        _errorHandler = errorHandler;
        DiaryEntries = new ObservableCollection<PracticeDiaryEntry>();
    }

    public ObservableCollection<PracticeDiaryEntry> DiaryEntries { get; }

    /// <summary>
    /// The default arm covers Results and any value outside the four wizard steps.
    /// </summary>
    public string StepTitle => CurrentStep switch
    {
        PracticeWizardStep.Student => "Шаг 1 из 4: Студент",
        PracticeWizardStep.Organization => "Шаг 2 из 4: Организация",
        PracticeWizardStep.Parameters => "Шаг 3 из 4: Параметры",
        PracticeWizardStep.Confirm => "Шаг 4 из 4: Подтверждение",
        _ => "Результаты"
    };

    /// <summary>
    /// Zero or negative shows a dash, e.g. 0 gives "—" and 120 gives "120 баллов".
    /// </summary>
    public string EstimatedCostLabel =>
        EstimatedCost > 0 ? $"{EstimatedCost} баллов" : "—";

    public string ReportText => _result?.Report ?? string.Empty;

    public string CharacteristicText => _result?.Characteristic ?? string.Empty;

    public string AssignmentText => _result?.IndividualAssignment ?? string.Empty;

    public bool IsStudentStep => CurrentStep == PracticeWizardStep.Student;

    public bool IsOrganizationStep => CurrentStep == PracticeWizardStep.Organization;

    public bool IsParametersStep => CurrentStep == PracticeWizardStep.Parameters;

    public bool IsConfirmStep => CurrentStep == PracticeWizardStep.Confirm;

    public bool IsResultsStep => CurrentStep == PracticeWizardStep.Results;

    public bool IsWizardStep => !IsResultsStep;

    /// <summary>
    /// Relies on the enum order Student &lt; Organization &lt; Parameters &lt; Confirm &lt;
    /// Results, so back is disabled on the first step and on Results.
    /// </summary>
    public bool CanGoBack => CurrentStep > PracticeWizardStep.Student
                             && CurrentStep < PracticeWizardStep.Results;

    /// <summary>
    /// Each input step requires one non-blank field; Confirm and Results return false, which keeps
    /// the Next command from moving past Confirm.
    /// </summary>
    public bool CanGoNext => CurrentStep switch
    {
        PracticeWizardStep.Student => !string.IsNullOrWhiteSpace(StudentFullName),
        PracticeWizardStep.Organization => !string.IsNullOrWhiteSpace(Organization),
        PracticeWizardStep.Parameters => !string.IsNullOrWhiteSpace(Theme),
        _ => false
    };

    public bool CanEstimateOnConfirm =>
        CurrentStep == PracticeWizardStep.Confirm && !IsEstimating && !IsTaskRunning;

    /// <summary>
    /// The local condition is passed through the base class subscription check, so the command can
    /// be disabled even on Confirm.
    /// </summary>
    public bool CanGenerate =>
        CanRunWhenSubscribed(CurrentStep == PracticeWizardStep.Confirm && !IsTaskRunning && !IsEstimating);

    public async Task InitializeFromSettingsAsync()
    {
        // ConfigureAwait(true) keeps the property setters below on the captured context, where
        // their change notifications are raised.
        await _settings.LoadAsync().ConfigureAwait(true);
        // A missing setting leaves the current value, but a stored empty string still replaces it;
        // the "StudentDirection" key feeds Specialty.
        StudentFullName = _settings.Get<string>("StudentFullName") ?? StudentFullName;
        StudentGroup = _settings.Get<string>("StudentGroup") ?? StudentGroup;
        Specialty = _settings.Get<string>("StudentDirection") ?? Specialty;
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void GoNext()
    {
        if (CurrentStep == PracticeWizardStep.Confirm)
            return;
        // Assumes consecutive enum values; the Confirm check repeats the CanGoNext guard for
        // direct calls.
        CurrentStep = CurrentStep + 1;
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void GoBack()
    {
        // Repeats the CanExecute guard because the method can run without the command checking
        // first.
        if (!CanGoBack)
            return;
        CurrentStep = CurrentStep - 1;
    }

    [RelayCommand(CanExecute = nameof(CanEstimateOnConfirm))]
    private async Task EstimateAsync()
    {
        // Through OnIsEstimatingChanged this disables both estimating and generating until the
        // finally block resets it.
        IsEstimating = true;
        try
        {
            var estimate = await _assistant.EstimatePracticePackAsync(BuildRequest()).ConfigureAwait(true);
            EstimatedCost = estimate.EstimatedBallots;
            // The setter raises no change when the new cost equals the old one, so this call still
            // refreshes the guards and the label.
            NotifyCommands();
        }
        catch (Exception ex)
        {
            // On failure EstimatedCost keeps its previous value.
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
        // Disables navigation-independent estimate and generate commands via
        // OnIsTaskRunningChanged; the finally block clears it on every path, including early
        // return.
        IsTaskRunning = true;
        // Start time for the duration reported on completion.
        var started = DateTime.UtcNow;
        try
        {
            await AssistantTaskAnalytics.TrackFirstTaskOnceAsync(
                _analytics,
                AssistantTaskType.PracticePack,
                "avalonia").ConfigureAwait(true);
            // BuildRequest is called separately here and for the run, each time snapshotting the
            // fields as they are at that moment.
            await AssistantTaskAnalytics.TrackStartedAsync(
                _analytics,
                "assistant_task_started",
                AssistantTaskType.PracticePack.ToString(),
                "avalonia",
                new Dictionary<string, string>
                {
                    ["artifacts"] = BuildRequest().Artifacts.ToString()
                }).ConfigureAwait(true);

            var response = await _assistant.RunPracticePackAsync(BuildRequest()).ConfigureAwait(true);
            // A failed or empty response is tracked, shown as a mapped message and returns without
            // touching _result or the step.
            if (!response.Success || response.Result == null)
            {
                await AssistantTaskAnalytics.TrackFailedAsync(
                    _analytics,
                    "assistant_task_failed",
                    AssistantTaskType.PracticePack.ToString(),
                    "avalonia",
                    response.ErrorMessage).ConfigureAwait(true);
                _notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            _result = response.Result;
            // Cleared and refilled in place so views bound to this collection instance see the new
            // entries.
            DiaryEntries.Clear();
            foreach (var entry in _result.DiaryEntries)
                DiaryEntries.Add(entry);
            HasResult = true;
            // The step change raises NotifyStepProperties, which switches the view to results and
            // disables back and next.
            CurrentStep = PracticeWizardStep.Results;

            // The three text properties read _result, so they must be raised after it is replaced.
            OnPropertyChanged(nameof(ReportText));
            OnPropertyChanged(nameof(CharacteristicText));
            OnPropertyChanged(nameof(AssignmentText));

            // Duration is sent in whole milliseconds, truncated by the int cast.
            await AssistantTaskAnalytics.TrackCompletedAsync(
                _analytics,
                "assistant_task_completed",
                AssistantTaskType.PracticePack.ToString(),
                "avalonia",
                response.ChargedBallots,
                (int)(DateTime.UtcNow - started).TotalMilliseconds).ConfigureAwait(true);
            _notifications.ShowSuccess("Пакет документов по практике готов.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Ошибка генерации практики").ConfigureAwait(true);
        }
        finally
        {
            IsTaskRunning = false;
        }
    }

    private PracticePackRequest BuildRequest()
    {
        // Each checked option adds its flag, e.g. report and diary only give Report | Diary.
        var artifacts = PracticePackArtifacts.None;
        if (IncludeReport)
            artifacts |= PracticePackArtifacts.Report;
        if (IncludeDiary)
            artifacts |= PracticePackArtifacts.Diary;
        if (IncludeCharacteristic)
            artifacts |= PracticePackArtifacts.Characteristic;
        if (IncludeAssignment)
            artifacts |= PracticePackArtifacts.Assignment;

        // With every option unchecked the request still asks for the report alone rather than an
        // empty pack.
        if (artifacts == PracticePackArtifacts.None)
            artifacts = PracticePackArtifacts.Report;

        return new PracticePackRequest
        {
            StudentFullName = StudentFullName,
            StudentGroup = StudentGroup,
            Specialty = Specialty,
            Organization = Organization,
            SupervisorName = SupervisorName,
            SupervisorTitle = SupervisorTitle,
            Period = Period,
            Theme = Theme,
            Notes = Notes,
            Artifacts = artifacts
        };
    }

    /// <summary>
    /// Refreshes everything computed from CurrentStep, then the command guards that also depend on
    /// it.
    /// </summary>
    private void NotifyStepProperties()
    {
        OnPropertyChanged(nameof(StepTitle));
        OnPropertyChanged(nameof(IsStudentStep));
        OnPropertyChanged(nameof(IsOrganizationStep));
        OnPropertyChanged(nameof(IsParametersStep));
        OnPropertyChanged(nameof(IsConfirmStep));
        OnPropertyChanged(nameof(IsResultsStep));
        OnPropertyChanged(nameof(IsWizardStep));
        NotifyCommands();
    }

    /// <summary>
    /// Raises the Can* and label properties for bindings and asks each generated command to
    /// re-query its CanExecute method.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(CanEstimateOnConfirm));
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(EstimatedCostLabel));
        GoNextCommand.NotifyCanExecuteChanged();
        GoBackCommand.NotifyCanExecuteChanged();
        EstimateCommand.NotifyCanExecuteChanged();
        GenerateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Generated hook from the ObservableProperty setter, called only when the step actually
    /// changes.
    /// </summary>
    partial void OnCurrentStepChanged(PracticeWizardStep value)
    {
        NotifyStepProperties();
    }

    partial void OnEstimatedCostChanged(int value)
    {
        NotifyCommands();
    }

    partial void OnIsEstimatingChanged(bool value)
    {
        NotifyCommands();
    }

    partial void OnIsTaskRunningChanged(bool value)
    {
        NotifyCommands();
    }

    /// <summary>
    /// StudentFullName, Organization and Theme each gate one step in CanGoNext, so their edits must
    /// re-evaluate the Next command.
    /// </summary>
    partial void OnStudentFullNameChanged(string value)
    {
        NotifyCommands();
    }

    partial void OnOrganizationChanged(string value)
    {
        NotifyCommands();
    }

    partial void OnThemeChanged(string value)
    {
        NotifyCommands();
    }
}
