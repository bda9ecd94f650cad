/*
 * Drives a mentor chat screen: it loads and saves a study profile, lists server-side threads,
 * sends messages and quick actions, and fetches a learning plan through IMentorApiClient.
 * InitializeAsync is meant to run first, filling the profile fields and the thread list. Each
 * long-running call sets IsBusy, and its change handler re-raises the Can* properties and
 * refreshes every command's CanExecute. CurrentThreadId ties each chat request to a thread.
 * Assigning SelectedThread reloads Messages from the server, and ChatAsync does that after each
 * successful reply.
 */
using System.Collections.ObjectModel;
using System.Linq;
using ZenveVan.Mac.ViewModels;
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Mentor;
using ZENVEVAN.Core.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenveVan.Mac.ViewModels;

public partial class MentorMessageItem : ObservableObject
{
    [ObservableProperty]
    private string _role = "assistant";

    [ObservableProperty]
    private string _text = string.Empty;

    /// <summary>
    /// Both flags are false for any role other than these two strings, and roles copied from
    /// responses are used as given.
    /// </summary>
    public bool IsAssistant => Role == "assistant";
    public bool IsUser => Role == "user";

    /// <summary>
    /// The two flags are computed from Role, so they must be raised here or bindings would keep
    /// showing the old side.
    /// </summary>
    partial void OnRoleChanged(string value)
    {
        OnPropertyChanged(nameof(IsAssistant));
        OnPropertyChanged(nameof(IsUser));
    }
}

public partial class MentorChatViewModel : AssistantPremiumViewModel
{
    private readonly IMentorApiClient _mentor;
    private readonly IUserNotificationService _notifications;
    private readonly IErrorHandler _errorHandler;

    [ObservableProperty]
    private string _university = string.Empty;

    [ObservableProperty]
    private string _specialty = string.Empty;

    [ObservableProperty]
    private string _disciplines = string.Empty;

    [ObservableProperty]
    private string _draftMessage = string.Empty;

    /// <summary>
    /// Null makes the next chat request go out without a thread id, and ChatAsync then stores the
    /// id that the response carries.
    /// </summary>
    [ObservableProperty]
    private Guid? _currentThreadId;

    [ObservableProperty]
    private MentorThreadDto? _selectedThread;

    [ObservableProperty]
    private string _planMarkdown = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    public MentorChatViewModel(
        IMentorApiClient mentor,
        IUserNotificationService notifications,
        IErrorHandler errorHandler,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base("Mentor", subscriptionAccess, subscriptionUi)
    {
        _mentor = mentor;
        _notifications = notifications;
        _errorHandler = errorHandler;
        Messages = new ObservableCollection<MentorMessageItem>();
        Threads = new ObservableCollection<MentorThreadDto>();
    }

    public ObservableCollection<MentorMessageItem> Messages { get; }
    public ObservableCollection<MentorThreadDto> Threads { get; }

    public bool HasPlanMarkdown => !string.IsNullOrWhiteSpace(PlanMarkdown);

    /// <summary>
    /// Computed, so it gets no change notification of its own; OnDraftMessageChanged and
    /// NotifyCommands raise it. The local condition is passed through the base class's
    /// CanRunWhenSubscribed.
    /// </summary>
    public bool CanSend =>
        CanRunWhenSubscribed(!IsBusy && !string.IsNullOrWhiteSpace(DraftMessage));

    public bool CanSaveProfile => !IsBusy;
    public bool CanNewThread => !IsBusy;
    public bool CanQuickAction => CanRunWhenSubscribed(!IsBusy);
    public bool CanLoadThreads => !IsBusy;

    public async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            // If the profile request fails, the thread list is not loaded either. LoadThreadsAsync
            // catches its own failures, so those never reach the profile message below.
            var profile = await _mentor.GetProfileAsync().ConfigureAwait(true);
            University = profile.University;
            Specialty = profile.Specialty;
            Disciplines = profile.Disciplines;
            await LoadThreadsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить профиль наставника").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSaveProfile))]
    private async Task SaveProfileAsync()
    {
        IsBusy = true;
        try
        {
            // Sends the three fields as they currently stand in the form.
            await _mentor.UpdateProfileAsync(new MentorProfileDto
            {
                University = University,
                Specialty = Specialty,
                Disciplines = Disciplines
            }).ConfigureAwait(true);
            _notifications.ShowSuccess("Профиль сохранён.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось сохранить профиль").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendMessageAsync()
    {
        // Trimmed so surrounding whitespace is not sent. CanSend already rules out blank drafts,
        // but the check guards calls that skip CanExecute.
        var text = DraftMessage.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return;

        // The draft is cleared before the request so the input empties at once, and the text lives
        // on in the local variable.
        DraftMessage = string.Empty;
        await ChatAsync(text).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanNewThread))]
    private Task NewThreadAsync()
    {
        // Only local state is reset and no server call is made, so the next send goes out without
        // a thread id. Setting SelectedThread to null also runs its change handler, which clears
        // the same state again.
        CurrentThreadId = null;
        SelectedThread = null;
        Messages.Clear();
        PlanMarkdown = string.Empty;
        _notifications.ShowInfo("Новый диалог. Отправьте первое сообщение.");
        // Returns a completed task so the method fits the async command pattern while doing only
        // synchronous work.
        return Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanQuickAction))]
    private async Task QuickActionAsync(string? action)
    {
        if (string.IsNullOrWhiteSpace(action))
            return;

        // Action strings other than these three do nothing.
        switch (action)
        {
            case "plan":
                // GeneratePlanAsync reads DraftMessage itself as the plan goal.
                await GeneratePlanAsync().ConfigureAwait(true);
                return;
            case "explain":
                var explainPrompt = !string.IsNullOrWhiteSpace(DraftMessage)
                    ? DraftMessage
                    : "Объясни тему из моего последнего вопроса простыми словами.";
                // The prompt is written into DraftMessage so the input shows what is being sent.
                // It is cleared after the call whether the chat succeeded or not, because
                // ChatAsync handles its own errors.
                DraftMessage = explainPrompt;
                await ChatAsync(DraftMessage.Trim(), action).ConfigureAwait(true);
                DraftMessage = string.Empty;
                return;
            case "prepare":
                var prepPrompt = !string.IsNullOrWhiteSpace(DraftMessage)
                    ? DraftMessage
                    : "Помоги подготовиться к занятию по моей специальности.";
                // Same flow as explain, with a preparation prompt as the default and the action
                // name passed as QuickAction.
                DraftMessage = prepPrompt;
                await ChatAsync(DraftMessage.Trim(), action).ConfigureAwait(true);
                DraftMessage = string.Empty;
                return;
        }
    }

    /// <summary>
    /// A failed request goes to the error handler and leaves the list as it was, also when run as a
    /// command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLoadThreads))]
    private async Task LoadThreadsAsync()
    {
        try
        {
            // This method does not touch IsBusy itself; when called from InitializeAsync and
            // ChatAsync, those callers hold it.
            var items = await _mentor.GetThreadsAsync().ConfigureAwait(true);
            Threads.Clear();
            foreach (var item in items)
                Threads.Add(item);
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить диалоги").ConfigureAwait(true);
        }
    }

    private async Task GeneratePlanAsync()
    {
        // With an empty draft and Specialty "Физика", the goal becomes "План обучения по
        // специальности Физика"; otherwise the trimmed draft is used.
        var goal = string.IsNullOrWhiteSpace(DraftMessage)
            ? $"План обучения по специальности {Specialty}"
            : DraftMessage.Trim();

        IsBusy = true;
        try
        {
            // The plan length is fixed at four weeks.
            var response = await _mentor.GeneratePlanAsync(new MentorPlanRequest
            {
                Goal = goal,
                Weeks = 4
            }).ConfigureAwait(true);

            // On a failed response the draft and the current plan are kept, and the return still
            // runs the finally block that clears IsBusy.
            if (!response.Success)
            {
                _notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            PlanMarkdown = response.PlanMarkdown;
            // The draft served as the goal, so it is cleared only once the plan is in place.
            DraftMessage = string.Empty;
            _notifications.ShowSuccess("План обучения готов.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось сформировать план").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ChatAsync(string message, string? quickAction = null)
    {
        IsBusy = true;
        try
        {
            // The user's message is shown before the request and stays in the list even if the
            // request fails.
            Messages.Add(new MentorMessageItem { Role = "user", Text = message });

            var response = await _mentor.ChatAsync(new MentorChatRequest
            {
                ThreadId = CurrentThreadId,
                Message = message,
                QuickAction = quickAction
            }).ConfigureAwait(true);

            // A success flag without an assistant message counts as failure, and CurrentThreadId
            // then stays as it was.
            if (!response.Success || response.AssistantMessage is null)
            {
                _notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            // For a new dialog this is where the server-assigned id is first stored, so later
            // sends continue the same thread.
            CurrentThreadId = response.ThreadId;
            Messages.Add(new MentorMessageItem
            {
                Role = response.AssistantMessage.Role,
                Text = response.AssistantMessage.Content
            });

            // The thread list is refreshed so a newly created thread is present before it is
            // selected.
            await LoadThreadsAsync().ConfigureAwait(true);
            // When this changes SelectedThread, the change handler clears Messages and reloads
            // them from the server, replacing the two locally added items. If the thread is
            // missing from the refreshed list, SelectedThread becomes null and the handler clears
            // Messages and CurrentThreadId.
            SelectedThread = Threads.FirstOrDefault(t => t.Id == response.ThreadId);
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Ошибка чата с наставником").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedThreadChanged(MentorThreadDto? value)
    {
        // The load is started without awaiting because partial change hooks are synchronous, and
        // request errors are handled inside the method.
        _ = LoadMessagesForThreadAsync();
    }

    private async Task LoadMessagesForThreadAsync()
    {
        // Messages and plan are cleared at once so the previous thread's content is not shown
        // while the new one loads.
        Messages.Clear();
        PlanMarkdown = string.Empty;

        if (SelectedThread == null)
        {
            CurrentThreadId = null;
            return;
        }

        // The selection is captured so that, after the await, it can be compared with whatever is
        // selected by then.
        var thread = SelectedThread;
        CurrentThreadId = thread.Id;
        IsBusy = true;
        try
        {
            var messages = await _mentor.GetMessagesAsync(thread.Id).ConfigureAwait(true);
            // A newer selection has already cleared the list for its own thread, so this answer is
            // dropped.
            if (!ReferenceEquals(thread, SelectedThread))
                return;
            foreach (var msg in messages)
            {
                Messages.Add(new MentorMessageItem { Role = msg.Role, Text = msg.Content });
            }
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить сообщения").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnDraftMessageChanged(string value)
    {
        // Only sending depends on the draft, so only that command is refreshed here.
        OnPropertyChanged(nameof(CanSend));
        SendMessageCommand.NotifyCanExecuteChanged();
    }

    partial void OnPlanMarkdownChanged(string value)
    {
        OnPropertyChanged(nameof(HasPlanMarkdown));
    }

    partial void OnIsBusyChanged(bool value)
    {
        NotifyCommands();
    }

    /// <summary>
    /// The Can* properties are computed, so each is raised by hand alongside its command's
    /// CanExecute. A new gated command needs an entry in both lists.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanSend));
        OnPropertyChanged(nameof(CanSaveProfile));
        OnPropertyChanged(nameof(CanNewThread));
        OnPropertyChanged(nameof(CanQuickAction));
        OnPropertyChanged(nameof(CanLoadThreads));
        SaveProfileCommand.NotifyCanExecuteChanged();
        SendMessageCommand.NotifyCanExecuteChanged();
        NewThreadCommand.NotifyCanExecuteChanged();
        QuickActionCommand.NotifyCanExecuteChanged();
        LoadThreadsCommand.NotifyCanExecuteChanged();
    }
}
