/*
 * Shows a list of past assistant sessions and lets the user search, open or delete them.
 * RefreshAsync loads the newest 50 into Sessions. FilteredSessions is a view computed on each
 * read, so every step that changes Sessions or SearchQuery raises its change notice by hand. A
 * change of SelectedSession re-checks both commands. Opening maps the task type to a route for the
 * navigation state, and deleting removes the local item only after the orchestrator reports
 * success.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZenveVan.Mac.ViewModels;

/// <summary>
/// История сессий AI-помощника.
/// </summary>
public sealed partial class AssistantHistoryViewModel : ViewModelBase
{
    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly AssistantNavigationState _navigation;
    private readonly IErrorHandler _errorHandler;

    [ObservableProperty]
    private bool _isLoading;
    [ObservableProperty]
    private string _searchQuery = string.Empty;
    [ObservableProperty]
    private AssistantSessionDto? _selectedSession;

    public AssistantHistoryViewModel(
        IAssistantWorkflowOrchestrator assistant,
        AssistantNavigationState navigation,
        IErrorHandler errorHandler)
    {
        _assistant = assistant;
        _navigation = navigation;
        _errorHandler = errorHandler;
        Sessions = [];
    }

    public ObservableCollection<AssistantSessionDto> Sessions { get; }

    /// <summary>
    /// A session matches when the query is in its title or in its display label, ignoring case. For
    /// example, the query "резю" finds Resume sessions through the label "Резюме" even if the title
    /// lacks that word. An empty or whitespace query returns Sessions as it is.
    /// </summary>
    public IEnumerable<AssistantSessionDto> FilteredSessions =>
        string.IsNullOrWhiteSpace(SearchQuery)
            ? Sessions
            : Sessions.Where(s =>
                s.Title.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase)
                || GetTaskLabel(s.TaskType).Contains(SearchQuery, StringComparison.OrdinalIgnoreCase));

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            // Only the first page of 50 is requested, with a null first argument, so older
            // sessions beyond that are not listed. ConfigureAwait(true) resumes on the UI context,
            // so Sessions is changed on the UI thread.
            var page = await _assistant.GetSessionsAsync(null, 1, 50).ConfigureAwait(true);
            Sessions.Clear();
            // Sorting by CreatedAt here puts the newest session first, whatever order the page
            // arrives in.
            foreach (var session in page.Items.OrderByDescending(s => s.CreatedAt))
            {
                Sessions.Add(session);
            }

            OnPropertyChanged(nameof(FilteredSessions));
        }
        catch (Exception ex)
        {
            // The error goes to the handler and is not rethrown. If the fetch throws, the previous
            // list stays in place.
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить историю помощника").ConfigureAwait(true);
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSearchQueryChanged(string value) => OnPropertyChanged(nameof(FilteredSessions));

    /// <summary>
    /// Both CanExecute checks read SelectedSession, so the commands must be re-queried whenever it
    /// changes.
    /// </summary>
    partial void OnSelectedSessionChanged(AssistantSessionDto? value)
    {
        OpenSessionCommand.NotifyCanExecuteChanged();
        DeleteSelectedCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanOpenSession))]
    private void OpenSession()
    {
        if (SelectedSession == null)
        {
            return;
        }

        // Task types with no route map to null, and then nothing happens.
        var route = SelectedSession.TaskType switch
        {
            AssistantTaskType.DocumentAnalysis => AppRoute.DocumentAnalysis,
            AssistantTaskType.Presentation => AppRoute.Presentation,
            AssistantTaskType.DefensePrep => AppRoute.DefensePrep,
            AssistantTaskType.Exam => AppRoute.Exam,
            AssistantTaskType.Resume => AppRoute.Resume,
            AssistantTaskType.Interview => AppRoute.Interview,
            AssistantTaskType.PracticePack => AppRoute.PracticePack,
            AssistantTaskType.KnowledgeBase => AppRoute.KnowledgeBase,
            AssistantTaskType.Mentor => AppRoute.Mentor,
            _ => (AppRoute?)null
        };
        if (route.HasValue)
        {
            _navigation.RequestNavigate(route.Value);
        }
    }

    /// <summary>
    /// A null selection gives false because null is not equal to Completed.
    /// </summary>
    private bool CanOpenSession() => SelectedSession?.Status == AssistantSessionStatus.Completed;

    [RelayCommand(CanExecute = nameof(CanDeleteSession))]
    private async Task DeleteSelectedAsync()
    {
        if (SelectedSession == null)
        {
            return;
        }

        // The id is captured before the await, so a selection change during the call cannot
        // redirect the removal.
        var id = SelectedSession.Id;
        if (await _assistant.DeleteSessionAsync(id).ConfigureAwait(true))
        {
            // The lookup uses the Id rather than the object reference.
            var item = Sessions.FirstOrDefault(s => s.Id == id);
            if (item != null)
            {
                Sessions.Remove(item);
            }

            // Clearing the selection runs OnSelectedSessionChanged, which disables both commands.
            SelectedSession = null;
            OnPropertyChanged(nameof(FilteredSessions));
        }
    }

    private bool CanDeleteSession() => SelectedSession != null;

    /// <summary>
    /// Unmapped values fall back to the enum name. FilteredSessions also searches these labels.
    /// </summary>
    public static string GetTaskLabel(AssistantTaskType taskType) => taskType switch
    {
        AssistantTaskType.DocumentAnalysis => "Анализ документа",
        AssistantTaskType.DefensePrep => "Подготовка к защите",
        AssistantTaskType.PracticePack => "Практика",
        AssistantTaskType.Resume => "Резюме",
        AssistantTaskType.Interview => "Собеседование",
        AssistantTaskType.Exam => "Экзамены",
        AssistantTaskType.Presentation => "Презентация",
        AssistantTaskType.KnowledgeBase => "База знаний",
        AssistantTaskType.Mentor => "AI-наставник",
        _ => taskType.ToString()
    };

    public static string GetStatusLabel(AssistantSessionStatus status) => status switch
    {
        AssistantSessionStatus.Completed => "Завершено",
        AssistantSessionStatus.Running => "Выполняется",
        AssistantSessionStatus.Failed => "Ошибка",
        _ => status.ToString()
    };
}
