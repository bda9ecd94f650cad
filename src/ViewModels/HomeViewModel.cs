/*
 * Feeds the home screen: quick-action tiles built once from the assistant feature flags, a
 * greeting taken from the signed-in email, and a recent list filled on refresh. RefreshAsync
 * clears the recent list, adds up to three newest history entries, then, when the assistant is
 * enabled, up to three newest assistant sessions, so history items always come first. Each tile
 * and recent item carries a route that Navigate passes to the shared navigation state. A failure
 * in either source leaves only the items from the other, instead of an error.
 */
using System.Collections.ObjectModel;
using ZENVEVAN.Core;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Models.Assistant;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ZENVEVAN.Core.Services;
using ZENVEVAN.Core.Utilities;
using Microsoft.Extensions.Options;

namespace ZenveVan.Mac.ViewModels;

/// <summary>ViewModel домашнего экрана: приветствие, быстрый старт и последние результаты.</summary>
public partial class HomeViewModel : ViewModelBase
{
    private readonly IAuthenticationService _auth;
    private readonly IHistoryReadRepository _history;
    private readonly IAssistantWorkflowOrchestrator _assistant;
    private readonly AssistantOptions _assistantOptions;
    /// <summary>
    /// Shared navigation state; this class only requests routes on it and never reads it.
    /// </summary>
    private readonly AssistantNavigationState _navigation;

    public HomeViewModel(
        IAuthenticationService auth,
        IHistoryReadRepository history,
        IAssistantWorkflowOrchestrator assistant,
        AssistantOptions assistantOptions,
        AssistantNavigationState navigation)
    {
        _auth = auth;
        _history = history;
        _assistant = assistant;
        _assistantOptions = assistantOptions;
        _navigation = navigation;
        // Both collections must exist before BuildQuickActions runs, since it fills QuickActions
        // directly.
        QuickActions = new ObservableCollection<HomeQuickAction>();
        RecentItems = new ObservableCollection<HomeRecentItem>();
        BuildQuickActions();
    }

    public ObservableCollection<HomeQuickAction> QuickActions { get; }

    public ObservableCollection<HomeRecentItem> RecentItems { get; }

    public string WelcomeTitle
    {
        get
        {
            // Uses the part of the email before '@'; a null email or an email starting with '@'
            // gives an empty or null name and the plain greeting.
            var name = _auth.UserEmail?.Split('@').FirstOrDefault();
            return string.IsNullOrWhiteSpace(name) ? "Добро пожаловать" : $"Добро пожаловать, {name}";
        }
    }

    /// <summary>
    /// Computed from BallotBalance and raised with it, so the card follows every balance change.
    /// </summary>
    public string BalanceLabel => $"{BallotBalance} баллов";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BalanceLabel))]
    private int _ballotBalance;

    [RelayCommand]
    private void Navigate(AppRoute? route)
    {
        // A null route is ignored, so items without a route do nothing.
        if (route is { } target)
            _navigation.RequestNavigate(target);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            // Cleared before any await, so the list stays empty until new items arrive and a
            // refresh never duplicates them.
            RecentItems.Clear();

            List<GenerationHistoryEntry> history;
            try
            {
                history = await _history.GetAllAsync().ConfigureAwait(true);
            }
            catch (HttpRequestException ex)
            {
                // An unavailable history leaves the recent list to the assistant sessions instead of
                // failing the home page and, at startup, the whole shell.
                Log.Debug(ex, "Home: history unavailable");
                history = [];
            }
            // Every history item opens the History route, whatever its work type.
            foreach (var entry in history.OrderByDescending(g => g.Timestamp).Take(3))
            {
                RecentItems.Add(new HomeRecentItem
                {
                    Title = entry.Theme,
                    Subtitle = $"{entry.WorkType} · {entry.Timestamp:dd.MM.yyyy}",
                    NavigateRoute = AppRoute.History
                });
            }

            // Sessions are requested only when the assistant is enabled; the page size and the
            // local sort plus Take together cap them at three.
            if (_assistantOptions.Enabled)
            {
                try
                {
                    var sessions = await _assistant.GetSessionsAsync(pageSize: 3).ConfigureAwait(true);
                    foreach (var session in sessions.Items.OrderByDescending(s => s.CreatedAt).Take(3))
                    {
                        RecentItems.Add(new HomeRecentItem
                        {
                            Title = session.Title,
                            Subtitle = $"{AssistantHistoryViewModel.GetTaskLabel(session.TaskType)} · {session.CreatedAt:dd.MM.yyyy}",
                            NavigateRoute = session.TaskType switch
                            {
                                AssistantTaskType.DocumentAnalysis => AppRoute.DocumentAnalysis,
                                AssistantTaskType.DefensePrep => AppRoute.DefensePrep,
                                _ => AppRoute.History
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Home: assistant sessions unavailable");
                }
            }

            // Both properties are computed, so they are raised here to pick up an email or balance
            // that changed since the last refresh.
            OnPropertyChanged(nameof(WelcomeTitle));
            OnPropertyChanged(nameof(BalanceLabel));
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void BuildQuickActions()
    {
        QuickActions.Clear();
        // Generation is always enabled; each other tile is enabled only when the assistant is on
        // and its own feature flag is set.
        AddAction(AppRoute.Generation, "Генерация работы", "Создайте реферат, курсовую или отчёт.", true);
        AddAction(AppRoute.DocumentAnalysis, "Анализ документа", "Разбор сильных и слабых сторон работы.",
            IsFeature(f => f.DocumentAnalysis));
        AddAction(AppRoute.DefensePrep, "Подготовка к защите", "Вопросы, ответы и защитная речь.",
            IsFeature(f => f.DefensePrep));
        AddAction(AppRoute.PracticePack, "Практика", "Отчёт, дневник, характеристика.",
            IsFeature(f => f.PracticePack));
        AddAction(AppRoute.Exam, "Экзамены", "Билеты и тесты для подготовки.",
            IsFeature(f => f.Exam));
        AddAction(AppRoute.Presentation, "Презентации", "Слайды для защиты и экспорт в PowerPoint.",
            IsFeature(f => f.Presentation));
        AddAction(AppRoute.Resume, "Резюме", "Конструктор резюме и письма.",
            IsFeature(f => f.Resume));
        AddAction(AppRoute.Interview, "Собеседование", "Тренажёр Q&A и симуляция.",
            IsFeature(f => f.Interview));
    }

    private void AddAction(AppRoute route, string title, string description, bool enabled) =>
        QuickActions.Add(new HomeQuickAction
        {
            Route = route,
            Title = title,
            Description = description,
            IsEnabled = enabled
        });

    /// <summary>
    /// With the assistant disabled this returns false without calling the selector, so every
    /// flag-based tile is disabled.
    /// </summary>
    private bool IsFeature(Func<AssistantFeatureFlags, bool> selector) =>
        _assistantOptions.Enabled && selector(_assistantOptions.Features);
}

public sealed class HomeQuickAction
{
    public required AppRoute Route { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Defaults to true, though AddAction always sets it explicitly.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
}

public sealed class HomeRecentItem
{
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    /// <summary>
    /// Nullable, so Navigate skips an item that has no route.
    /// </summary>
    public AppRoute? NavigateRoute { get; init; }
}
