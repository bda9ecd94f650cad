/*
 * Runs a mock-interview flow. The user picks a track, level, mode and question count, can request
 * a cost estimate, starts a session, and in simulation mode submits answers one at a time. Each
 * successful server response replaces the local session state through ApplySession, which rebuilds
 * the transcript and the progress values. The IsEstimating and IsTaskRunning flags gate the
 * commands, and changes to them, to Mode or to EstimatedCost call NotifyCommands so bound controls
 * re-query availability. NextAsync needs the session id stored by a successful StartAsync.
 */
using ZenveVan.Mac.Services;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Services;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenveVan.Mac.ViewModels;

public partial class InterviewViewModel : AssistantPremiumViewModel
{
    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly IUserNotificationService _notifications;
    private readonly IErrorHandler _errorHandler;

    /// <summary>
    /// Stays null until a start succeeds; NextAsync returns early while it is null.
    /// </summary>
    private Guid? _sessionId;
    /// <summary>
    /// Copied from the latest session state. ProgressPercent and ProgressLabel derive from these
    /// plain fields, so ApplySession raises their change notifications by hand.
    /// </summary>
    private int _totalQuestions;
    private int _answeredCount;

    public InterviewViewModel(
        IAssistantWorkflowOrchestrator assistant,
        IUserNotificationService notifications,
        IErrorHandler errorHandler,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base("Interview", subscriptionAccess, subscriptionUi)
    {
        _assistant = assistant;
        _notifications = notifications;
        _errorHandler = errorHandler;
    }

    public ObservableCollection<InterviewMessageItem> Messages { get; } = [];

    [ObservableProperty]
    private InterviewTrack _track;

    [ObservableProperty]
    private InterviewLevel _level = InterviewLevel.Junior;

    [ObservableProperty]
    private InterviewMode _mode;

    [ObservableProperty]
    private int _questionCount = 10;

    [ObservableProperty]
    private string _userAnswer = string.Empty;

    [ObservableProperty]
    private bool _hasSession;

    [ObservableProperty]
    private bool _isCompleted;

    [ObservableProperty]
    private int _estimatedCost;

    [ObservableProperty]
    private bool _isEstimating;

    [ObservableProperty]
    private bool _isTaskRunning;

    public bool IsSimulation => Mode == InterviewMode.Simulation;

    public bool CanEstimate => !IsEstimating && !IsTaskRunning;

    /// <summary>
    /// Combines the local idle condition with the base class's subscription check.
    /// </summary>
    public bool CanStart => CanRunWhenSubscribed(!IsTaskRunning && !IsEstimating);

    /// <summary>
    /// Answers are only sent in simulation mode, on an open and unfinished session, and only when
    /// the answer has non-whitespace text.
    /// </summary>
    public bool CanNext =>
        HasSession && IsSimulation && !IsCompleted && !IsTaskRunning && !string.IsNullOrWhiteSpace(UserAnswer);

    /// <summary>
    /// Uses integer division, which truncates. For example, 3 of 10 answered gives 30, and 2 of 3
    /// gives 66. Min keeps the value at 100 if the answered count ever exceeds the total.
    /// </summary>
    public int ProgressPercent => _totalQuestions > 0
        ? Math.Min(100, _answeredCount * 100 / _totalQuestions)
        : 0;

    public string ProgressLabel => _totalQuestions > 0
        ? $"{_answeredCount}/{_totalQuestions}"
        : "—";

    public string EstimatedCostLabel => EstimatedCost > 0
        ? $"{EstimatedCost} баллов"
        : "—";

    partial void OnModeChanged(InterviewMode value) => NotifyCommands();

    /// <summary>
    /// Only CanNext depends on the answer text, so only NextCommand is refreshed here.
    /// </summary>
    partial void OnUserAnswerChanged(string value) => NextCommand.NotifyCanExecuteChanged();

    partial void OnEstimatedCostChanged(int value) => NotifyCommands();

    partial void OnIsEstimatingChanged(bool value) => NotifyCommands();

    partial void OnIsTaskRunningChanged(bool value) => NotifyCommands();

    [RelayCommand(CanExecute = nameof(CanEstimate))]
    private async Task EstimateAsync()
    {
        IsEstimating = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters that
            // follow raise their notifications there.
            var estimate = await _assistant.EstimateInterviewAsync(BuildStartRequest()).ConfigureAwait(true);
            EstimatedCost = estimate.EstimatedBallots;
            NotifyCommands();
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось оценить стоимость").ConfigureAwait(true);
        }
        finally
        {
            // Runs after success, after a handled exception, and after the error path alike, so
            // the Estimate and Start commands are never left disabled.
            IsEstimating = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        IsTaskRunning = true;
        try
        {
            var result = await _assistant.StartInterviewAsync(BuildStartRequest()).ConfigureAwait(true);
            // On failure, the mapped error message is shown and the previous session state is left
            // unchanged.
            if (!result.Success || result.Session is null)
            {
                _notifications.ShowError(
                    AssistantTaskAnalytics.MapCommonError(result.ErrorMessage));
                return;
            }

            ApplySession(result.Session);
            _notifications.ShowSuccess("Сессия собеседования начата.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось начать собеседование").ConfigureAwait(true);
        }
        finally
        {
            IsTaskRunning = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanNext))]
    private async Task NextAsync()
    {
        // Guards against a call before any session exists, even though CanNext already requires
        // HasSession.
        if (_sessionId is null)
            return;

        IsTaskRunning = true;
        try
        {
            var result = await _assistant.NextInterviewAsync(
                    _sessionId.Value,
                    new InterviewNextRequest { UserAnswer = UserAnswer })
                .ConfigureAwait(true);

            if (!result.Success || result.Session is null)
            {
                _notifications.ShowError(
                    AssistantTaskAnalytics.MapCommonError(result.ErrorMessage));
                return;
            }

            // The answer is cleared only after a successful submit, so a failed attempt keeps the
            // user's text for a retry.
            UserAnswer = string.Empty;
            ApplySession(result.Session);
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось получить следующий вопрос").ConfigureAwait(true);
        }
        finally
        {
            IsTaskRunning = false;
        }
    }

    private void ApplySession(InterviewSessionState session)
    {
        _sessionId = session.SessionId;
        _totalQuestions = session.TotalQuestions;
        _answeredCount = session.AnsweredCount;
        IsCompleted = session.IsCompleted;
        HasSession = true;

        // The whole transcript is rebuilt from the server's message list instead of being appended
        // to, so the view always mirrors the latest session state.
        Messages.Clear();
        foreach (var message in session.Messages)
        {
            Messages.Add(new InterviewMessageItem
            {
                Role = message.Role,
                Text = message.Text,
                ReferenceAnswer = message.ReferenceAnswer
            });
        }

        // These computed properties read the private counters, which raise no notifications of
        // their own.
        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(ProgressLabel));
        NotifyCommands();
    }

    /// <summary>
    /// Estimate and Start share this builder, so a shown estimate matches the selections that Start
    /// would send.
    /// </summary>
    private InterviewStartRequest BuildStartRequest() => new()
    {
        Track = Track,
        Level = Level,
        Mode = Mode,
        QuestionCount = QuestionCount
    };

    /// <summary>
    /// Raises both the property-change events for the Can* values and CanExecuteChanged on each
    /// command, so bindings that use either one stay current.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanEstimate));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanNext));
        OnPropertyChanged(nameof(IsSimulation));
        OnPropertyChanged(nameof(EstimatedCostLabel));
        EstimateCommand.NotifyCanExecuteChanged();
        StartCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
    }
}
