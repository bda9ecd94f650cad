/*
 * Backs a resume form. It holds text fields and editable experience and education lists, rebuilds
 * a local markdown preview as the text fields change, asks the assistant orchestrator for a cost
 * estimate, runs generation, and exports the result to a Word file. Every operation starts from
 * BuildRequest, which takes a snapshot of the current fields. Changes to the busy flags, FullName
 * and EstimatedCost go through NotifyCommands, which keeps the derived properties and command
 * enablement current. Call InitializeFromSettingsAsync once to seed FullName from saved settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Infrastructure.Export;
using ZENVEVAN.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenveVan.Mac.ViewModels;

public partial class ResumeViewModel : AssistantPremiumViewModel
{
    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly ISettingsPersistence _settings;
    private readonly IUserNotificationService _notifications;
    private readonly IProductAnalyticsTracker _analytics;
    private readonly IErrorHandler _errorHandler;
    private readonly IDialogService _dialogs;

    [ObservableProperty]
    private string _fullName = string.Empty;

    [ObservableProperty]
    private string _targetRole = string.Empty;

    [ObservableProperty]
    private string _summary = string.Empty;

    [ObservableProperty]
    private string _skills = string.Empty;

    [ObservableProperty]
    private bool _includeCoverLetter;

    [ObservableProperty]
    private ResumeTemplate _template;

    [ObservableProperty]
    private string _livePreviewMarkdown = string.Empty;

    [ObservableProperty]
    private string _generatedResumeMarkdown = string.Empty;

    [ObservableProperty]
    private string _coverLetterMarkdown = string.Empty;

    [ObservableProperty]
    private bool _hasGeneratedResult;

    [ObservableProperty]
    private int _estimatedCost;

    [ObservableProperty]
    private bool _isEstimating;

    [ObservableProperty]
    private bool _isTaskRunning;

    public ResumeViewModel(
        IAssistantWorkflowOrchestrator assistant,
        ISettingsPersistence settings,
        IUserNotificationService notifications,
        IProductAnalyticsTracker analytics,
        IErrorHandler errorHandler,
        IDialogService dialogs,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base("Resume", subscriptionAccess, subscriptionUi)
    {
        _assistant = assistant;
        _settings = settings;
        _notifications = notifications;
        _analytics = analytics;
        _errorHandler = errorHandler;
        _dialogs = dialogs;
        // Each list starts with one empty row so the form shows an editable entry. Rows left blank
        // are dropped later in BuildRequest.
        ExperienceItems = new ObservableCollection<ResumeExperienceItem> { new() };
        EducationItems = new ObservableCollection<ResumeEducationItem> { new() };
    }

    public ObservableCollection<ResumeExperienceItem> ExperienceItems { get; }
    public ObservableCollection<ResumeEducationItem> EducationItems { get; }

    /// <summary>
    /// A name of only spaces blocks estimating, and so does any running estimate or generation.
    /// </summary>
    public bool CanEstimate => !string.IsNullOrWhiteSpace(FullName) && !IsEstimating && !IsTaskRunning;
    /// <summary>
    /// The idle check is passed to the base class's CanRunWhenSubscribed, which makes the final
    /// decision.
    /// </summary>
    public bool CanGenerate => CanRunWhenSubscribed(!IsEstimating && !IsTaskRunning);

    /// <summary>
    /// A cost of 0 or less shows a dash. A cost of 12 shows as "12 баллов".
    /// </summary>
    public string EstimatedCostLabel => EstimatedCost > 0 ? $"{EstimatedCost} баллов" : "—";

    public async Task InitializeFromSettingsAsync()
    {
        // Settings must finish loading before Get reads them. ConfigureAwait(true) resumes on the
        // captured context, so the property setters that follow raise their change events there.
        await _settings.LoadAsync().ConfigureAwait(true);
        // A missing setting returns null, so the current name is kept. RefreshPreview still runs
        // afterward because the change hook does not fire when the value is the same.
        FullName = _settings.Get<string>("StudentFullName") ?? FullName;
        RefreshPreview();
    }

    [RelayCommand]
    private void AddExperience() => ExperienceItems.Add(new ResumeExperienceItem());

    [RelayCommand]
    private void AddEducation() => EducationItems.Add(new ResumeEducationItem());

    [RelayCommand(CanExecute = nameof(CanEstimate))]
    private async Task EstimateAsync()
    {
        // Setting this flag fires NotifyCommands, so both commands are disabled for the duration
        // of the call.
        IsEstimating = true;
        try
        {
            var estimate = await _assistant.EstimateResumeAsync(BuildRequest()).ConfigureAwait(true);
            EstimatedCost = estimate.EstimatedBallots;
            // The change hook on EstimatedCost already notifies. This call also covers an estimate
            // that equals the previous value.
            NotifyCommands();
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось оценить стоимость").ConfigureAwait(true);
        }
        finally
        {
            // This runs even after a failure, so the commands become available again.
            IsEstimating = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task GenerateAsync()
    {
        IsTaskRunning = true;
        // Start time used to report the task duration to analytics.
        var started = DateTime.UtcNow;
        try
        {
            // This call is inside the try block. If it throws, generation is skipped and the error
            // handler reports the exception.
            await AssistantTaskAnalytics.TrackFirstTaskOnceAsync(
                    _analytics,
                    AssistantTaskType.Resume,
                    "avalonia")
                .ConfigureAwait(true);

            var request = BuildRequest();
            var outcome = await _assistant.RunResumeAsync(request).ConfigureAwait(true);
            // On failure the earlier result and HasGeneratedResult are left unchanged. The finally
            // block still clears IsTaskRunning.
            if (!outcome.Success || outcome.Result is null)
            {
                _notifications.ShowError(AssistantTaskAnalytics.MapCommonError(outcome.ErrorMessage));
                return;
            }

            GeneratedResumeMarkdown = outcome.Result.ResumeMarkdown;
            CoverLetterMarkdown = outcome.Result.CoverLetterMarkdown;
            // The generated resume replaces the local preview. A later edit to FullName,
            // TargetRole, Summary or Skills rebuilds the local preview over it.
            LivePreviewMarkdown = outcome.Result.ResumeMarkdown;
            HasGeneratedResult = true;
            await AssistantTaskAnalytics.TrackCompletedAsync(
                    _analytics,
                    "assistant_task_completed",
                    AssistantTaskType.Resume.ToString(),
                    "avalonia",
                    outcome.ChargedBallots,
                    (int)(DateTime.UtcNow - started).TotalMilliseconds)
                .ConfigureAwait(true);
            _notifications.ShowSuccess("Резюме готово.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Ошибка генерации резюме").ConfigureAwait(true);
        }
        finally
        {
            IsTaskRunning = false;
        }
    }

    /// <summary>
    /// Export is enabled only once a generation has succeeded. OnHasGeneratedResultChanged
    /// re-evaluates this condition.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasGeneratedResult))]
    private async Task ExportDocxAsync()
    {
        var path = await _dialogs.SaveFileDialogAsync("Word|*.docx", "resume.docx").ConfigureAwait(true);
        // A null or blank path means no file was chosen, so nothing is written.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var sections = new List<AssistantReportSection>
        {
            new() { Heading = "Резюме", Paragraph = GeneratedResumeMarkdown },
        };
        // The cover letter section is added only when it has text, whether or not
        // IncludeCoverLetter was set.
        if (!string.IsNullOrWhiteSpace(CoverLetterMarkdown))
        {
            sections.Add(new AssistantReportSection { Heading = "Сопроводительное письмо", Paragraph = CoverLetterMarkdown });
        }

        try
        {
            await AssistantSimpleDocxExporter.ExportAsync(path, "Резюме", sections).ConfigureAwait(true);
            _notifications.ShowSuccess("Файл сохранён.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось сохранить файл").ConfigureAwait(true);
        }
    }

    private void RefreshPreview()
    {
        LivePreviewMarkdown = ResumePreviewBuilder.BuildLocalPreview(BuildRequest());
    }

    /// <summary>
    /// The computed properties have no change events of their own, so they are raised by hand here,
    /// and the commands are told to re-query CanExecute.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanEstimate));
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(EstimatedCostLabel));
        EstimateCommand.NotifyCanExecuteChanged();
        GenerateCommand.NotifyCanExecuteChanged();
    }

    partial void OnFullNameChanged(string value)
    {
        RefreshPreview();
        NotifyCommands();
    }

    partial void OnTargetRoleChanged(string value) => RefreshPreview();
    partial void OnSummaryChanged(string value) => RefreshPreview();
    partial void OnSkillsChanged(string value) => RefreshPreview();
    partial void OnHasGeneratedResultChanged(bool value) => ExportDocxCommand.NotifyCanExecuteChanged();
    partial void OnEstimatedCostChanged(int value) => NotifyCommands();
    partial void OnIsEstimatingChanged(bool value) => NotifyCommands();
    partial void OnIsTaskRunningChanged(bool value) => NotifyCommands();

    /// <summary>
    /// A new request is built on every call. Experience rows are kept when they have a title or a
    /// company. Education rows need an institution, so a row with only other fields filled in is
    /// left out.
    /// </summary>
    private ResumeRequest BuildRequest() => new()
    {
        FullName = FullName,
        TargetRole = TargetRole,
        Summary = Summary,
        Skills = Skills,
        IncludeCoverLetter = IncludeCoverLetter,
        Template = Template,
        Experience = ExperienceItems.Where(i => !string.IsNullOrWhiteSpace(i.Title) || !string.IsNullOrWhiteSpace(i.Company)).ToList(),
        Education = EducationItems.Where(i => !string.IsNullOrWhiteSpace(i.Institution)).ToList(),
    };
}
