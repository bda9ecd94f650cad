/*
 * Holds the state of the main window shell: the page object being shown and its title, the current
 * route, the sidebar's collapsed layout, the balance, the theme label, and the network-busy and
 * unread-reply flags. Navigation comes in two ways. A string command parameter is parsed into an
 * AppRoute or handled by the legacy name switch, or AssistantNavigationState raises a route
 * directly. Routes whose pages need loading await that page's own initialization before
 * CurrentPage is swapped. All sidebar layout values are derived from IsSidebarCollapsed, and the
 * assistant entries are derived from AssistantOptions. InitializeAsync must run after construction
 * to load persisted settings and the balance.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Navigation;
using ZENVEVAN.Core.Options;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenveVan.Mac.Services;
using ZenveVan.Mac.Views;

namespace ZenveVan.Mac.ViewModels;

/// <summary>
/// Корневой контейнер macOS-оболочки: сайдбар, навигация, баланс и тема.
/// </summary>
public partial class MainShellViewModel : ViewModelBase
{
    /// <summary>
    /// Persistence key for the collapsed flag. The constructor and InitializeAsync read it, and
    /// ToggleSidebar writes it.
    /// </summary>
    private const string SidebarCollapsedKey = "Shell.SidebarCollapsed";

    private readonly GenerationViewModel _generation;
    private readonly HistoryHubViewModel _historyHub;
    private readonly DictionariesViewModel _dictionaries;
    private readonly ModerationViewModel _moderation;
    private readonly SettingsViewModel _settings;
    private readonly MacSessionCoordinator _session;
    private readonly MacThemeService _theme;
    private readonly IAppNetworkState _networkState;
    private readonly IModerationReplyNotificationTracker _moderationNotifications;
    private readonly ISettingsPersistence _settingsPersistence;
    private readonly AssistantOptions _assistantOptions;
    private readonly HomeViewModel _home;
    private readonly AssistantPlaceholderViewModel _assistantPlaceholder;
    private readonly DocumentAnalysisViewModel _documentAnalysis;
    private readonly DefensePrepViewModel _defensePrep;
    private readonly PracticeWizardViewModel _practiceWizard;
    private readonly ResumeViewModel _resume;
    private readonly InterviewViewModel _interview;
    private readonly ExamHubViewModel _examHub;
    private readonly PresentationWizardViewModel _presentationWizard;
    private readonly KnowledgeBaseViewModel _knowledgeBase;
    private readonly MentorChatViewModel _mentorChat;
    private readonly AssistantNavigationState _assistantNavigation;

    /// <summary>
    /// Создаёт корневой контейнер с дочерними страницами и сервисами состояния.
    /// </summary>
    public MainShellViewModel(
        GenerationViewModel generation,
        HistoryHubViewModel historyHub,
        DictionariesViewModel dictionaries,
        ModerationViewModel moderation,
        SettingsViewModel settings,
        HomeViewModel home,
        AssistantPlaceholderViewModel assistantPlaceholder,
        DocumentAnalysisViewModel documentAnalysis,
        DefensePrepViewModel defensePrep,
        PracticeWizardViewModel practiceWizard,
        ResumeViewModel resume,
        InterviewViewModel interview,
        ExamHubViewModel examHub,
        PresentationWizardViewModel presentationWizard,
        KnowledgeBaseViewModel knowledgeBase,
        MentorChatViewModel mentorChat,
        AssistantNavigationState assistantNavigation,
        MacSessionCoordinator session,
        MacThemeService theme,
        IAppNetworkState networkState,
        IModerationReplyNotificationTracker moderationNotifications,
        ISettingsPersistence settingsPersistence,
        AssistantOptions assistantOptions)
    {
        _generation = generation;
        _historyHub = historyHub;
        _dictionaries = dictionaries;
        _moderation = moderation;
        _settings = settings;
        _home = home;
        _assistantPlaceholder = assistantPlaceholder;
        _documentAnalysis = documentAnalysis;
        _defensePrep = defensePrep;
        _practiceWizard = practiceWizard;
        _resume = resume;
        _interview = interview;
        _examHub = examHub;
        _presentationWizard = presentationWizard;
        _knowledgeBase = knowledgeBase;
        _mentorChat = mentorChat;
        _assistantNavigation = assistantNavigation;
        _session = session;
        _theme = theme;
        _networkState = networkState;
        _moderationNotifications = moderationNotifications;
        _settingsPersistence = settingsPersistence;
        _assistantOptions = assistantOptions;
        // The returned task is discarded, so whoever raises NavigateRequested does not wait for
        // the target page to load.
        _assistantNavigation.NavigateRequested += route => _ = NavigateToRouteAsync(route);

        // Starts on Home with _home, so CurrentPage (declared with null!) is not null before any
        // view binds to it.
        CurrentRoute = AppRoute.Home;
        CurrentPage = _home;
        PageTitle = "Главная";
        IsGenerationPage = false;
        // This read happens before LoadAsync, so it only sees what persistence already holds.
        // InitializeAsync reads the key again after loading.
        IsSidebarCollapsed = _settingsPersistence.Get<bool?>(SidebarCollapsedKey) ?? false;
        // The network and unread flags are seeded from the current state before subscribing, so
        // bindings are correct before the first event fires.
        IsNetworkBusy = _networkState.IsBusy;
        HasUnreadModerationReplies = _moderationNotifications.UnreadCount > 0;
        _networkState.BusyChanged += (_, busy) => IsNetworkBusy = busy;
        // Recomputes from UnreadCount itself instead of the event arguments; for example, a count
        // dropping to 0 clears the flag.
        _moderationNotifications.UnreadCountChanged += (_, _) => HasUnreadModerationReplies = _moderationNotifications.UnreadCount > 0;
        // The theme can change outside this class, so the label follows ThemeChanged as well as
        // the toggle command.
        _theme.ThemeChanged += (_, _) => UpdateThemeToggleLabel();
        UpdateThemeToggleLabel();
    }

    /// <summary>
    /// ViewModel страницы генерации документов.
    /// </summary>
    public GenerationViewModel Generation => _generation;

    /// <summary>
    /// ViewModel баланса генераций.
    /// </summary>
    public BallotViewModel Ballot => _generation.Ballot;

    /// <summary>
    /// Признак того, что сейчас отображается не страница генерации.
    /// </summary>
    public bool IsShellPageVisible => !IsGenerationPage;

    /// <summary>
    /// Признак развёрнутого сайдбара.
    /// </summary>
    public bool IsSidebarExpanded => !IsSidebarCollapsed;

    /// <summary>
    /// Ширина колонки сайдбара.
    /// </summary>
    public GridLength SidebarWidth => IsSidebarCollapsed
        ? new GridLength(64)
        : new GridLength(240);

    /// <summary>
    /// Внешние отступы док-панели сайдбара.
    /// </summary>
    public Thickness SidebarDockMargin => IsSidebarCollapsed
        ? new Thickness(6, 16)
        : new Thickness(12, 16);

    /// <summary>
    /// Отступы шапки сайдбара.
    /// </summary>
    public Thickness SidebarHeaderMargin => IsSidebarCollapsed
        ? new Thickness(0, 0, 0, 12)
        : new Thickness(4, 0, 4, 20);

    /// <summary>
    /// Отступ иконки в шапке сайдбара.
    /// </summary>
    public Thickness SidebarBrandIconMargin => IsSidebarCollapsed
        ? new Thickness(0)
        : new Thickness(0, 0, 12, 0);

    /// <summary>
    /// Выравнивание блока бренда в шапке сайдбара.
    /// </summary>
    public HorizontalAlignment SidebarBrandAlignment => IsSidebarCollapsed
        ? HorizontalAlignment.Center
        : HorizontalAlignment.Left;

    /// <summary>
    /// Признак, что список навигации прокручивается.
    /// </summary>
    public bool SidebarScrollEnabled => !IsSidebarCollapsed;

    /// <summary>
    /// Подсказка кнопки сворачивания сайдбара.
    /// </summary>
    public string SidebarToggleToolTip => IsSidebarCollapsed
        ? "Развернуть меню"
        : "Свернуть меню";

    /// <summary>
    /// The group is visible when any of its five entries is enabled; for example, with only Exam
    /// enabled the study group still shows.
    /// </summary>
    public bool ShowStudyNavGroup => ShowAnalysisNav || ShowDefenseNav || ShowPracticeNav || ShowExamsNav || ShowPresentationNav;

    public bool ShowCareerNavGroup => ShowResumeNav || ShowInterviewNav;

    public bool ShowKnowledgeNavGroup => ShowKnowledgeNav || ShowMentorNav;

    /// <summary>
    /// A label needs both a visible group and an expanded sidebar. Collapsing hides all three
    /// labels but keeps the entries.
    /// </summary>
    public bool ShowStudyNavGroupLabel => ShowStudyNavGroup && IsSidebarExpanded;

    public bool ShowCareerNavGroupLabel => ShowCareerNavGroup && IsSidebarExpanded;

    public bool ShowKnowledgeNavGroupLabel => ShowKnowledgeNavGroup && IsSidebarExpanded;

    /// <summary>
    /// Each entry flag is false whenever AssistantOptions.Enabled is false, whatever its own
    /// feature flag says.
    /// </summary>
    public bool ShowAnalysisNav => IsFeatureEnabled(f => f.DocumentAnalysis);

    public bool ShowDefenseNav => IsFeatureEnabled(f => f.DefensePrep);

    public bool ShowPracticeNav => IsFeatureEnabled(f => f.PracticePack);

    public bool ShowExamsNav => IsFeatureEnabled(f => f.Exam);

    public bool ShowPresentationNav => IsFeatureEnabled(f => f.Presentation);

    public bool ShowResumeNav => IsFeatureEnabled(f => f.Resume);

    public bool ShowInterviewNav => IsFeatureEnabled(f => f.Interview);

    public bool ShowKnowledgeNav => IsFeatureEnabled(f => f.KnowledgeBase);

    public bool ShowMentorNav => IsFeatureEnabled(f => f.Mentor);

    /// <summary>
    /// Обновляет видимость пунктов навигации после изменения feature flags.
    /// </summary>
    public void RefreshAssistantNavigation()
    {
        // These getters are computed on read and nothing else raises change notifications for them
        // when flags change, so bindings keep their old visibility until this method runs.
        OnPropertyChanged(nameof(ShowStudyNavGroup));
        OnPropertyChanged(nameof(ShowCareerNavGroup));
        OnPropertyChanged(nameof(ShowKnowledgeNavGroup));
        OnPropertyChanged(nameof(ShowAnalysisNav));
        OnPropertyChanged(nameof(ShowDefenseNav));
        OnPropertyChanged(nameof(ShowPracticeNav));
        OnPropertyChanged(nameof(ShowExamsNav));
        OnPropertyChanged(nameof(ShowPresentationNav));
        OnPropertyChanged(nameof(ShowResumeNav));
        OnPropertyChanged(nameof(ShowInterviewNav));
        OnPropertyChanged(nameof(ShowKnowledgeNav));
        OnPropertyChanged(nameof(ShowMentorNav));
        OnPropertyChanged(nameof(ShowStudyNavGroupLabel));
        OnPropertyChanged(nameof(ShowCareerNavGroupLabel));
        OnPropertyChanged(nameof(ShowKnowledgeNavGroupLabel));
    }

    /// <summary>
    /// Загружает настройки оболочки, баланс и стартовый экран.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Settings are loaded first so the persisted collapsed value replaces the pre-load read
        // done in the constructor.
        await _settingsPersistence.LoadAsync();
        IsSidebarCollapsed = _settingsPersistence.Get<bool?>(SidebarCollapsedKey) ?? false;

        // The handler is attached before RefreshAsync so a BalanceChanged raised during the
        // refresh reaches both the shell and the home page.
        Ballot.BalanceChanged += (_, b) =>
        {
            BallotBalance = b;
            _home.BallotBalance = b;
        };
        await Ballot.RefreshAsync();
        // Copies Balance directly as well, so both values are set even if the refresh raised no
        // event.
        BallotBalance = Ballot.Balance;
        _home.BallotBalance = Ballot.Balance;
        // Generation setup and the home refresh run only after the balance is in place.
        await _generation.InitializeAsync();
        await _home.RefreshCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task NavigateAsync(string? page)
    {
        // Null, empty or whitespace parameters are ignored.
        if (string.IsNullOrWhiteSpace(page))
            return;

        // The parse ignores case, so "history" or "History" gives AppRoute.History. Because every
        // legacy name is also a route name, only unknown strings reach NavigateLegacyAsync, whose
        // switch matches none of them and leaves the page unchanged.
        if (Enum.TryParse<AppRoute>(page, ignoreCase: true, out var route))
        {
            // ConfigureAwait(true) keeps the continuation on the UI context, so the property
            // setters below raise their notifications there.
            await NavigateToRouteAsync(route).ConfigureAwait(true);
            return;
        }

        await NavigateLegacyAsync(page).ConfigureAwait(true);
    }

    [RelayCommand]
    private void ToggleSidebar()
    {
        // The new state is applied and stored at once. The save is not awaited, so the sidebar
        // redraws without waiting for disk.
        IsSidebarCollapsed = !IsSidebarCollapsed;
        _settingsPersistence.Set(SidebarCollapsedKey, IsSidebarCollapsed);
        _ = _settingsPersistence.SaveAsync();
    }

    private async Task NavigateToRouteAsync(AppRoute route)
    {
        // These routes return early. Feedback, Settings and Dictionaries delegate to the legacy
        // switch, which holds their loading steps, while the legacy "history" and "generation"
        // names call back into this method.
        switch (route)
        {
            case AppRoute.History:
                await _historyHub.InitializeAsync().ConfigureAwait(true);
                CurrentPage = _historyHub;
                PageTitle = "История";
                IsGenerationPage = false;
                CurrentRoute = route;
                return;
            // Opens the history dialog and leaves CurrentPage and CurrentRoute as they were.
            case AppRoute.Ballot:
                await ShowBallotHistoryAsync().ConfigureAwait(true);
                return;
            case AppRoute.Feedback:
            case AppRoute.Settings:
                await NavigateLegacyAsync(route == AppRoute.Feedback ? "feedback" : "settings").ConfigureAwait(true);
                return;
            case AppRoute.Dictionaries:
                await NavigateLegacyAsync("dictionaries").ConfigureAwait(true);
                return;
        }

        if (IsAssistantRoute(route))
        {
            // Document analysis, interview, exam and presentation are shown with no init call. The
            // other assistant pages await their own loading first, so the view never sees them
            // half-initialized.
            if (route == AppRoute.DocumentAnalysis)
            {
                CurrentPage = _documentAnalysis;
                PageTitle = GetAssistantTitle(route);
                IsGenerationPage = false;
                CurrentRoute = route;
                return;
            }

            if (route == AppRoute.DefensePrep)
            {
                await _defensePrep.OnNavigatedToAsync().ConfigureAwait(true);
                CurrentPage = _defensePrep;
                PageTitle = GetAssistantTitle(route);
                IsGenerationPage = false;
                CurrentRoute = route;
                return;
            }

            if (route == AppRoute.PracticePack)
            {
                await _practiceWizard.InitializeFromSettingsAsync().ConfigureAwait(true);
                CurrentPage = _practiceWizard;
                PageTitle = GetAssistantTitle(route);
                IsGenerationPage = false;
                CurrentRoute = route;
                return;
            }

            if (route == AppRoute.Resume)
            {
                await _resume.InitializeFromSettingsAsync().ConfigureAwait(true);
                CurrentPage = _resume;
                PageTitle = GetAssistantTitle(route);
                IsGenerationPage = false;
                CurrentRoute = route;
                return;
            }

            if (route == AppRoute.Interview)
            {
                CurrentPage = _interview;
                PageTitle = GetAssistantTitle(route);
                IsGenerationPage = false;
                CurrentRoute = route;
                return;
            }

            if (route == AppRoute.Exam)
            {
                CurrentPage = _examHub;
                PageTitle = GetAssistantTitle(route);
                IsGenerationPage = false;
                CurrentRoute = route;
                return;
            }

            if (route == AppRoute.Presentation)
            {
                CurrentPage = _presentationWizard;
                PageTitle = GetAssistantTitle(route);
                IsGenerationPage = false;
                CurrentRoute = route;
                return;
            }

            if (route == AppRoute.KnowledgeBase)
            {
                await _knowledgeBase.InitializeAsync().ConfigureAwait(true);
                CurrentPage = _knowledgeBase;
                PageTitle = GetAssistantTitle(route);
                IsGenerationPage = false;
                CurrentRoute = route;
                return;
            }

            if (route == AppRoute.Mentor)
            {
                await _mentorChat.InitializeAsync().ConfigureAwait(true);
                CurrentPage = _mentorChat;
                PageTitle = GetAssistantTitle(route);
                IsGenerationPage = false;
                CurrentRoute = route;
                return;
            }

            if (!IsRouteFeatureEnabled(route))
                return;

            // The shared placeholder is reconfigured with this route's title and description
            // before it becomes the current page.
            _assistantPlaceholder.Configure(GetAssistantTitle(route), GetAssistantDescription(route));
            CurrentPage = _assistantPlaceholder;
            PageTitle = GetAssistantTitle(route);
            IsGenerationPage = false;
            CurrentRoute = route;
            return;
        }

        // The route is set before the switch. For Generation, CurrentPage keeps its previous
        // value. Instead, IsGenerationPage = true turns IsShellPageVisible false, and the view
        // switches content through that flag. Any other route that reaches this point only updates
        // CurrentRoute.
        CurrentRoute = route;
        switch (route)
        {
            case AppRoute.Home:
                CurrentPage = _home;
                PageTitle = "Главная";
                IsGenerationPage = false;
                break;
            case AppRoute.Generation:
                // Dictionaries are reloaded on every entry, so edits made on the dictionaries page
                // show up in generation.
                await _generation.ReloadDictionariesAsync();
                PageTitle = "Генерация";
                IsGenerationPage = true;
                break;
        }
    }

    /// <summary>
    /// Matches lowercase names exactly; an unknown name, or null, does nothing.
    /// </summary>
    private async Task NavigateLegacyAsync(string? page)
    {
        switch (page)
        {
            case "generation":
                await NavigateToRouteAsync(AppRoute.Generation);
                break;
            case "history":
                await NavigateToRouteAsync(AppRoute.History);
                break;
            case "dictionaries":
                await _dictionaries.LoadAsync();
                CurrentPage = _dictionaries;
                CurrentRoute = AppRoute.Dictionaries;
                PageTitle = "Справочники";
                IsGenerationPage = false;
                break;
            case "feedback":
                await _moderation.LoadFeedbackAsync();
                // Marks replies seen in the tracker, then clears the flag directly instead of
                // waiting for UnreadCountChanged.
                await _moderationNotifications.MarkAllAsSeenAsync();
                HasUnreadModerationReplies = false;
                CurrentPage = _moderation;
                CurrentRoute = AppRoute.Feedback;
                PageTitle = "Поддержка";
                IsGenerationPage = false;
                break;
            case "settings":
                await _settings.InitializeAsync();
                CurrentPage = _settings;
                CurrentRoute = AppRoute.Settings;
                PageTitle = "Аккаунт";
                IsGenerationPage = false;
                break;
        }
    }

    [RelayCommand]
    private async Task ToggleThemeAsync()
    {
        // Any mode other than Dark switches to Dark; for example, a mode that follows the system
        // goes to Dark.
        var next = _theme.Mode == UiThemeMode.Dark
            ? UiThemeMode.Light
            : UiThemeMode.Dark;
        await _theme.SetModeAsync(next).ConfigureAwait(true);
        // Updated here as well as by the ThemeChanged handler, so the label is correct after the
        // await even if no event was raised.
        UpdateThemeToggleLabel();
    }

    [RelayCommand]
    private Task LogoutAsync() => _session.LogoutAsync();

    [RelayCommand]
    private async Task ShowBallotHistoryAsync()
    {
        // History is loaded before the window opens, so the dialog binds to filled data.
        await Ballot.ShowHistoryCommand.ExecuteAsync(null);
        // The main window exists only under a classic desktop lifetime. Without one, the window is
        // shown modeless instead of as a dialog.
        var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var window = new BallotHistoryWindow { DataContext = Ballot };

        if (mainWindow is not null)
            await window.ShowDialog(mainWindow);
        else
            window.Show();
    }

    /// <summary>
    /// Set to _home in the constructor, so the null! initializer is never observed by bindings.
    /// </summary>
    [ObservableProperty]
    private object _currentPage = null!;

    [ObservableProperty]
    private string _pageTitle = "Главная";

    [ObservableProperty]
    private int _ballotBalance;

    [ObservableProperty]
    private bool _isNetworkBusy;

    [ObservableProperty]
    private bool _hasUnreadModerationReplies;

    [ObservableProperty]
    private string _themeToggleLabel = "Тема";

    /// <summary>
    /// Also raises IsShellPageVisible, which is derived from this field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShellPageVisible))]
    private bool _isGenerationPage;

    [ObservableProperty]
    private AppRoute _currentRoute;

    [ObservableProperty]
    private bool _isSidebarCollapsed;

    /// <summary>
    /// The toolkit calls this hook only after the value actually changes. It announces every
    /// derived sidebar property, since their getters are computed on read.
    /// </summary>
    partial void OnIsSidebarCollapsedChanged(bool value)
    {
        OnPropertyChanged(nameof(SidebarWidth));
        OnPropertyChanged(nameof(IsSidebarExpanded));
        OnPropertyChanged(nameof(ShowStudyNavGroupLabel));
        OnPropertyChanged(nameof(ShowCareerNavGroupLabel));
        OnPropertyChanged(nameof(ShowKnowledgeNavGroupLabel));
        OnPropertyChanged(nameof(SidebarToggleToolTip));
        OnPropertyChanged(nameof(SidebarDockMargin));
        OnPropertyChanged(nameof(SidebarHeaderMargin));
        OnPropertyChanged(nameof(SidebarBrandIconMargin));
        OnPropertyChanged(nameof(SidebarBrandAlignment));
        OnPropertyChanged(nameof(SidebarScrollEnabled));
    }

    /// <summary>
    /// Both the global Enabled switch and the selected per-feature flag must be true.
    /// </summary>
    private bool IsFeatureEnabled(Func<AssistantFeatureFlags, bool> selector)
        => _assistantOptions.Enabled && selector(_assistantOptions.Features);

    private static bool IsAssistantRoute(AppRoute route) => route is
        AppRoute.DocumentAnalysis or AppRoute.DefensePrep or AppRoute.PracticePack or AppRoute.Exam
        or AppRoute.Resume or AppRoute.Interview or AppRoute.Presentation or AppRoute.KnowledgeBase or AppRoute.Mentor;

    /// <summary>
    /// Routes outside the assistant set map to true, so this check never blocks them.
    /// </summary>
    private bool IsRouteFeatureEnabled(AppRoute route) => route switch
    {
        AppRoute.DocumentAnalysis => ShowAnalysisNav,
        AppRoute.DefensePrep => ShowDefenseNav,
        AppRoute.PracticePack => ShowPracticeNav,
        AppRoute.Exam => ShowExamsNav,
        AppRoute.Resume => ShowResumeNav,
        AppRoute.Interview => ShowInterviewNav,
        AppRoute.Presentation => ShowPresentationNav,
        AppRoute.KnowledgeBase => ShowKnowledgeNav,
        AppRoute.Mentor => ShowMentorNav,
        _ => true
    };

    /// <summary>
    /// Titles shared by the assistant branches and the placeholder; unlisted routes get the
    /// fallback title.
    /// </summary>
    private static string GetAssistantTitle(AppRoute route) => route switch
    {
        AppRoute.DocumentAnalysis => "Анализ документов",
        AppRoute.DefensePrep => "Подготовка к защите",
        AppRoute.PracticePack => "Практика",
        AppRoute.Exam => "Экзамены",
        AppRoute.Resume => "Резюме",
        AppRoute.Interview => "Собеседования",
        AppRoute.Presentation => "Презентации",
        AppRoute.KnowledgeBase => "База знаний",
        AppRoute.Mentor => "AI-наставник",
        _ => "Скоро"
    };

    /// <summary>
    /// Read only for the placeholder page, alongside the title.
    /// </summary>
    private static string GetAssistantDescription(AppRoute route) => route switch
    {
        AppRoute.DocumentAnalysis => "Загрузка и разбор учебных работ.",
        AppRoute.DefensePrep => "Вопросы, ответы и защитная речь.",
        AppRoute.PracticePack => "Отчёт, дневник и сопутствующие документы.",
        AppRoute.Exam => "Билеты, тесты и карточки по материалам.",
        AppRoute.Resume => "Резюме и сопроводительное письмо.",
        AppRoute.Interview => "Тренажёр Q&A, тест и симуляция.",
        AppRoute.Presentation => "Слайды и экспорт в PowerPoint.",
        AppRoute.KnowledgeBase => "Личная база материалов и поиск.",
        AppRoute.Mentor => "Долгосрочный AI-наставник и план обучения.",
        _ => "Раздел в разработке."
    };

    private void UpdateThemeToggleLabel()
    {
        // For a mode that is neither Dark nor Light, the label comes from the application's
        // requested variant. Anything other than Light, including a missing Application, is
        // labelled dark.
        ThemeToggleLabel = _theme.Mode switch
        {
            UiThemeMode.Dark => "Тёмная тема",
            UiThemeMode.Light => "Светлая тема",
            _ => Application.Current?.RequestedThemeVariant == ThemeVariant.Light
                ? "Светлая тема"
                : "Тёмная тема"
        };
    }
}
