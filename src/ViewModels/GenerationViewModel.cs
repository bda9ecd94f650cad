/*
 * Backs the document generation screen: it holds the student, university, teacher and work fields,
 * saves them to settings, and turns them into a GenerationRequest for cost estimates and
 * generation runs. Most field setters save their value and schedule a delayed cost estimate.
 * InitializeAsync must run once to load settings, the teacher and work-type lists, the balance and
 * a first estimate. A successful GenerateAsync stores the text, the temporary DOCX path and the
 * request, and these gate the save, preview, open, ZIP and regenerate commands. Teacher data comes
 * from the list selection, or from the manual fields when the other-university option is chosen.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Helpers;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Mac.ViewModels;

public partial class GenerationViewModel : ViewModelBase
{
    private readonly IWorkflowOrchestrator _workflow;
    private readonly IFileParser _fileParser;
    private readonly IExportService _exportService;
    private readonly IPreviewUiService _previewUi;
    private readonly IDialogService _dialogs;
    private readonly IBallotService _ballots;
    private readonly ISettingsPersistence _settings;
    private readonly ITeacherRepository _teacherRepo;
    private readonly IWorkTypeRepository _workTypeRepo;
    private readonly IUniversityRequirementsService _requirementsService;
    private readonly ILocalDictionaryStore _localDict;
    private readonly IAiModelCatalog _aiCatalog;
    private readonly ITemplateService _templates;
    private readonly IUserNotificationService _notifications;
    private readonly IBallotBalanceRefreshSignal _balanceRefreshSignal;
    private readonly ILogger<GenerationViewModel> _logger;
    private readonly IProductAnalyticsTracker _analytics;
    private readonly ICurrentUserAccessor _userAccessor;
    private readonly FileManagementViewModel _files;
    private readonly BallotViewModel _ballot;
    /// <summary>
    /// Field edits call Schedule on this invoker instead of estimating directly. It is built in the
    /// constructor with a 500 ms delay and RecalculateEstimatedCostAsync as its action, and Cancel
    /// drops a pending run through it.
    /// </summary>
    private readonly DebouncedInvoker _costRecalculation;
    /// <summary>
    /// Source for the running generation. It is only replaced, released or cancelled through
    /// CancellationTokenSourceSwap under _generationCtsLock, so GenerateAsync and Cancel work on
    /// the same instance.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly object _generationCtsLock = new();
    private const int RecalculateDebounceMs = 500;
    /// <summary>
    /// Set only after a successful generation. It stays null before then, which keeps CanExportZip
    /// and CanOpenDocx false.
    /// </summary>
    private string? _lastTempDocx;
    /// <summary>
    /// Request of the last successful run. It stays null until then; RegenerateAsync and
    /// CanExportZip check it.
    /// </summary>
    private GenerationRequest? _lastRequest;

    /// <summary>
    /// Full teacher list for the selected university, rebuilt by ReloadDictionariesAsync.
    /// FilteredTeachers is the subset matching TeacherSearch, and the selection is taken from it.
    /// </summary>
    public ObservableCollection<Teacher> Teachers { get; } = new();
    public ObservableCollection<Teacher> FilteredTeachers { get; } = new();
    public ObservableCollection<string> WorkTypes { get; } = new();
    public ObservableCollection<string> UniversityOptions { get; } = new(UniversityCatalog.All);
    public ObservableCollection<AiModelDefinition> AiModels { get; } = new();
    public ObservableCollection<string> TemplateNames { get; } = new();
    public ObservableCollection<ExportFormat> ExportFormats { get; } = new();

    [ObservableProperty]
    private string _studentFullName = string.Empty;

    [ObservableProperty]
    private string _studentGroup = string.Empty;

    [ObservableProperty]
    private string _studentDirection = string.Empty;

    /// <summary>
    /// The same literal is the fallback in LoadSettingsAsync when no university is stored.
    /// </summary>
    [ObservableProperty]
    private string _selectedUniversity = "СПбГЭУ";

    [ObservableProperty]
    private string _customUniversityName = string.Empty;

    [ObservableProperty]
    private string _customFacultyName = string.Empty;

    [ObservableProperty]
    private string _customCity = string.Empty;

    [ObservableProperty]
    private string _manualTeacherName = string.Empty;

    [ObservableProperty]
    private string _manualTeacherPosition = string.Empty;

    [ObservableProperty]
    private string _teacherSearch = string.Empty;

    [ObservableProperty]
    private Teacher? _selectedTeacher;

    [ObservableProperty]
    private string _selectedWorkType = "Реферат";

    [ObservableProperty]
    private AiModelDefinition? _selectedAiModel;

    [ObservableProperty]
    private string _discipline = string.Empty;

    [ObservableProperty]
    private string _theme = string.Empty;

    [ObservableProperty]
    private string _requestText = string.Empty;

    [ObservableProperty]
    private string _generatedText = string.Empty;

    [ObservableProperty]
    private bool _isGenerating;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private string _status = "Готово к генерации";

    [ObservableProperty]
    private string _selectedTemplate = "Стандартный";

    /// <summary>
    /// Has no change hook, so picking a format is neither saved nor followed by a new estimate,
    /// although BuildRequest passes it on.
    /// </summary>
    [ObservableProperty]
    private ExportFormat _exportFormat;

    [ObservableProperty]
    private int _estimatedCost;

    /// <summary>
    /// Written only by RefreshBalanceAsync. A failed refresh keeps the previous value.
    /// </summary>
    [ObservableProperty]
    private int _ballotBalance;

    public FileManagementViewModel Files => _files;
    public BallotViewModel Ballot => _ballot;

    /// <summary>
    /// Cost equal to the balance counts as within it: cost 3 with balance 3 gives true, and cost 3
    /// with balance 2 gives false.
    /// </summary>
    public bool IsCostWithinBalance => EstimatedCost <= BallotBalance;

    /// <summary>
    /// _lastRequest and _lastTempDocx are plain fields, so nothing raises this automatically when
    /// they change. GenerateAsync raises it by hand after storing them.
    /// </summary>
    public bool CanExportZip => _lastRequest != null
        && !string.IsNullOrWhiteSpace(GeneratedText)
        && !string.IsNullOrWhiteSpace(_lastTempDocx);

    /// <summary>
    /// File.Exists is checked each time this is read. A temporary file deleted after generation
    /// therefore turns it false on the next read.
    /// </summary>
    public bool CanOpenDocx => !string.IsNullOrWhiteSpace(_lastTempDocx)
        && File.Exists(_lastTempDocx);

    public bool CanPreviewDocx => !string.IsNullOrWhiteSpace(GeneratedText);

    public bool IsSpbGeuUniversity => UniversityCatalog.IsSpbGeu(SelectedUniversity);

    public bool IsOtherUniversity => UniversityCatalog.IsOther(SelectedUniversity);

    public string OtherUniversityHint =>
        "Если у вас есть пример титульного листа для вашего вуза, свяжитесь с модерацией.";

    public GenerationViewModel(
        IWorkflowOrchestrator workflow,
        IFileParser fileParser,
        IExportService exportService,
        IPreviewUiService previewUi,
        IDialogService dialogs,
        IBallotService ballots,
        ISettingsPersistence settings,
        ITeacherRepository teacherRepo,
        IWorkTypeRepository workTypeRepo,
        IUniversityRequirementsService requirementsService,
        ILocalDictionaryStore localDict,
        IAiModelCatalog aiCatalog,
        ITemplateService templates,
        FileManagementViewModel files,
        BallotViewModel ballot,
        ICurrentUserAccessor userAccessor,
        IUserNotificationService notifications,
        IBallotBalanceRefreshSignal balanceRefreshSignal,
        IProductAnalyticsTracker analytics,
        ILogger<GenerationViewModel> logger)
    {
        _workflow = workflow;
        _fileParser = fileParser;
        _exportService = exportService;
        _previewUi = previewUi;
        _dialogs = dialogs;
        _ballots = ballots;
        _settings = settings;
        _teacherRepo = teacherRepo;
        _workTypeRepo = workTypeRepo;
        _requirementsService = requirementsService;
        _localDict = localDict;
        _aiCatalog = aiCatalog;
        _templates = templates;
        _files = files;
        _ballot = ballot;
        _userAccessor = userAccessor;
        _notifications = notifications;
        _balanceRefreshSignal = balanceRefreshSignal;
        _analytics = analytics;
        _logger = logger;
        // The lambda ignores the invoker's argument and always runs the full estimate.
        _costRecalculation = new DebouncedInvoker(
            TimeSpan.FromMilliseconds(RecalculateDebounceMs),
            async _ => await RecalculateEstimatedCostAsync());

        // The refresh task is discarded, and RefreshBalanceAsync catches its own exceptions.
        _balanceRefreshSignal.RefreshRequested += (_, _) => _ = RefreshBalanceAsync();
        // Adding or removing files changes the file text that goes into the request, so the
        // estimate is scheduled again.
        _files.FilesChanged += (_, _) => ScheduleRecalculation();

        foreach (var model in _aiCatalog.GetAll())
            AiModels.Add(model);
        // GetModel may return no model. BuildRequest then falls back to DefaultModelId.
        SelectedAiModel = _aiCatalog.GetModel(_aiCatalog.DefaultModelId);

        foreach (var name in _templates.GetAvailableTemplates())
            TemplateNames.Add(name);

        foreach (var format in UserExportFormats.Selectable)
            ExportFormats.Add(format);
    }

    public async Task InitializeAsync()
    {
        // Settings load first, so the dictionary reload that follows uses the stored university
        // rather than the default.
        await LoadSettingsAsync();
        await ReloadDictionariesAsync();
        await RefreshBalanceAsync();
        // Awaited directly rather than scheduled, so the first estimate does not wait for the
        // debounce delay.
        await RecalculateEstimatedCostAsync();
    }

    partial void OnStudentFullNameChanged(string value)
    {
        // Each change writes this one key and saves the whole settings store. The save task is
        // discarded, so the setter returns at once.
        _ = PersistAsync("StudentFullName", value);
        ScheduleRecalculation();
    }

    partial void OnStudentGroupChanged(string value)
    {
        _ = PersistAsync("StudentGroup", value);
        ScheduleRecalculation();
    }

    partial void OnStudentDirectionChanged(string value)
    {
        _ = PersistAsync("StudentDirection", value);
        ScheduleRecalculation();
    }

    partial void OnSelectedUniversityChanged(string value)
    {
        // IsSpbGeuUniversity and IsOtherUniversity are computed from SelectedUniversity, so bound
        // views only refresh them when they are raised here.
        OnPropertyChanged(nameof(IsSpbGeuUniversity));
        OnPropertyChanged(nameof(IsOtherUniversity));
        _ = PersistAsync("SelectedUniversity", value);
        // CanGenerate checks the teacher differently for the other-university option, so the
        // Generate button state must be re-evaluated.
        GenerateCommand.NotifyCanExecuteChanged();
        // Teachers depend on the university. Overlapping reloads are handled inside
        // ReloadDictionariesAsync.
        _ = ReloadDictionariesAsync();
    }

    partial void OnCustomUniversityNameChanged(string value)
    {
        _ = PersistAsync("CustomUniversityName", value);
    }

    partial void OnCustomFacultyNameChanged(string value)
    {
        _ = PersistAsync("CustomFacultyName", value);
    }

    partial void OnCustomCityChanged(string value)
    {
        _ = PersistAsync("CustomCity", value);
    }

    partial void OnManualTeacherNameChanged(string value)
    {
        _ = PersistAsync("ManualTeacherName", value);
        // For the other-university option, a non-blank manual name is what makes generation
        // possible.
        GenerateCommand.NotifyCanExecuteChanged();
    }

    partial void OnManualTeacherPositionChanged(string value)
    {
        _ = PersistAsync("ManualTeacherPosition", value);
    }

    partial void OnSelectedTeacherChanged(Teacher? value)
    {
        ScheduleRecalculation();
        // Outside the other-university option, a selected teacher is required by CanGenerate.
        GenerateCommand.NotifyCanExecuteChanged();
    }

    partial void OnTeacherSearchChanged(string value)
    {
        RefreshTeacherFilter();
    }

    partial void OnSelectedWorkTypeChanged(string value)
    {
        _ = PersistAsync("WorkType", value);
        ScheduleRecalculation();
    }

    partial void OnSelectedAiModelChanged(AiModelDefinition? value)
    {
        ScheduleRecalculation();
    }

    partial void OnDisciplineChanged(string value)
    {
        _ = PersistAsync("Discipline", value);
        ScheduleRecalculation();
    }

    partial void OnThemeChanged(string value)
    {
        _ = PersistAsync("Theme", value);
        ScheduleRecalculation();
        // A blank Theme disables generation, so each edit re-evaluates the command.
        GenerateCommand.NotifyCanExecuteChanged();
    }

    partial void OnRequestTextChanged(string value)
    {
        _ = PersistAsync("RequestText", value);
        ScheduleRecalculation();
    }

    partial void OnGeneratedTextChanged(string value)
    {
        // Both properties read GeneratedText and have no generated notification of their own.
        OnPropertyChanged(nameof(CanExportZip));
        OnPropertyChanged(nameof(CanPreviewDocx));
        PreviewDocxCommand.NotifyCanExecuteChanged();
        ExportZipCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedTemplateChanged(string value)
    {
        _ = PersistAsync("Template", value);
        ScheduleRecalculation();
    }

    partial void OnEstimatedCostChanged(int value)
    {
        OnPropertyChanged(nameof(IsCostWithinBalance));
    }

    partial void OnBallotBalanceChanged(int value)
    {
        OnPropertyChanged(nameof(IsCostWithinBalance));
    }

    private void RefreshTeacherFilter()
    {
        FilteredTeachers.Clear();
        // The search is trimmed, and an empty result keeps every teacher. The match is a
        // case-insensitive substring of FullName, so "iva" matches a name containing "Iva".
        var q = TeacherSearch.Trim();
        foreach (var teacher in Teachers.Where(t =>
                     string.IsNullOrEmpty(q) || t.FullName.Contains(q, StringComparison.OrdinalIgnoreCase)))
            FilteredTeachers.Add(teacher);
    }

    public async Task ReloadDictionariesAsync()
    {
        // Everything is fetched before the lists are rebuilt, so overlapping reloads (a university
        // change while one runs) leave no duplicate rows; a reload for a university that is no
        // longer selected is dropped.
        // An unreachable server leaves the lists as they were instead of failing the page (and,
        // at startup, the whole shell).
        var university = SelectedUniversity;
        IReadOnlyList<Teacher> items;
        IReadOnlyList<string> workTypes;
        try
        {
            // Only HttpRequestException from these two server calls is caught. The local store
            // reads below are outside the try.
            items = await _teacherRepo.GetAllAsync(university);
            workTypes = await _requirementsService.GetAvailableTypesAsync();
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Dictionaries unavailable");
            return;
        }
        var local = await _localDict.GetLocalTeachersAsync();
        var localWorkTypes = await _localDict.GetLocalWorkTypesAsync();
        // SelectedUniversity is read again after the awaits. If it changed meanwhile, this run
        // stops before touching any list.
        if (university != SelectedUniversity)
            return;

        // The bound combo boxes drop their selection when their lists are cleared, so both
        // choices are taken now and put back below.
        var workType = SelectedWorkType;
        var teacherName = SelectedTeacher?.FullName;
        Teachers.Clear();
        foreach (var t in items)
            Teachers.Add(t);

        foreach (var item in local)
        {
            // A local entry is added only for the current university and only if no teacher with
            // the same FullName is already listed. Server entries therefore win over local ones
            // with the same name.
            if (string.Equals(item.University, SelectedUniversity, StringComparison.Ordinal) &&
                Teachers.All(x => x.FullName != item.FullName))
                Teachers.Add(item.ToTeacher());
        }

        WorkTypes.Clear();
        foreach (var wt in workTypes)
            WorkTypes.Add(wt);

        foreach (var lw in localWorkTypes)
        {
            // Local work types are added only if the server list lacks the same name, so each name
            // appears once.
            if (!WorkTypes.Contains(lw.Name))
                WorkTypes.Add(lw.Name);
        }

        // The previous type is kept if it is still offered or if the list is empty. Otherwise the
        // first entry is chosen: "X" with a list of ["A","B"] becomes "A". Assigning it runs its
        // change hook, which saves it and schedules an estimate.
        SelectedWorkType = WorkTypes.Count > 0 && !WorkTypes.Contains(workType) ? WorkTypes[0] : workType;

        // The filter is rebuilt before restoring the teacher, because the selection is looked up
        // among the filtered items. A teacher hidden by the current search is not restored.
        RefreshTeacherFilter();
        // The teacher is kept if one with the same name is still offered.
        SelectedTeacher = FilteredTeachers.FirstOrDefault(t => t.FullName == teacherName);
    }

    private async Task LoadSettingsAsync()
    {
        // The stored values must be loaded before any Get call returns them.
        await _settings.LoadAsync();
        // Every assignment that actually changes a value runs its change hook. The hook writes the
        // value back to settings, and many hooks also schedule an estimate.
        StudentFullName = _settings.Get<string>("StudentFullName", null) ?? string.Empty;
        StudentGroup = _settings.Get<string>("StudentGroup", null) ?? string.Empty;
        StudentDirection = _settings.Get<string>("StudentDirection", null) ?? string.Empty;
        // If the stored value differs from the default, the university hook also starts a
        // dictionary reload, which can overlap the one InitializeAsync awaits next.
        SelectedUniversity = _settings.Get<string>("SelectedUniversity", null) ?? "СПбГЭУ";
        CustomUniversityName = _settings.Get<string>("CustomUniversityName", null) ?? string.Empty;
        CustomFacultyName = _settings.Get<string>("CustomFacultyName", null) ?? string.Empty;
        CustomCity = _settings.Get<string>("CustomCity", null) ?? string.Empty;
        ManualTeacherName = _settings.Get<string>("ManualTeacherName", null) ?? string.Empty;
        ManualTeacherPosition = _settings.Get<string>("ManualTeacherPosition", null) ?? string.Empty;
        // Raised explicitly because the university hook does not run when the loaded value equals
        // the current one.
        OnPropertyChanged(nameof(IsSpbGeuUniversity));
        OnPropertyChanged(nameof(IsOtherUniversity));
        Discipline = _settings.Get<string>("Discipline", null) ?? string.Empty;
        Theme = _settings.Get<string>("Theme", null) ?? string.Empty;
        RequestText = _settings.Get<string>("RequestText", null) ?? string.Empty;
        // With no stored value, the current defaults are kept for the work type and the template.
        SelectedWorkType = _settings.Get<string>("WorkType", null) ?? SelectedWorkType;
        SelectedTemplate = _settings.Get<string>("Template", null) ?? SelectedTemplate;
    }

    private async Task PersistAsync(string key, string? value)
    {
        _settings.Set(key, value);
        await _settings.SaveAsync();
    }

    public async Task RefreshBalanceAsync()
    {
        try
        {
            // A missing user or a failed balance call ends up in the catch below and leaves
            // BallotBalance unchanged.
            var userId = _userAccessor.GetRequiredUserId();
            var b = await _ballots.GetBalanceAsync(userId);
            BallotBalance = b;
        }
        catch
        {
            /* ignore */
        }
    }

    [RelayCommand]
    private Task EstimateAsync() => RecalculateEstimatedCostAsync();

    private void ScheduleRecalculation() => _costRecalculation.Schedule();

    private async Task RecalculateEstimatedCostAsync()
    {
        try
        {
            // File texts are extracted on every estimate, with no token, so Cancel cannot stop an
            // extraction already under way.
            var request = await BuildEstimateRequestAsync();
            var cost = await _workflow.EstimateCostAsync(request);
            EstimatedCost = cost;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Оценка стоимости генерации");
            // On any failure the estimate falls back to 1 and a warning carries the exception
            // message.
            EstimatedCost = 1;
            _notifications.ShowWarning("Оценка: " + ex.Message);
        }
    }

    private async Task<GenerationRequest> BuildEstimateRequestAsync()
    {
        var texts = await _files.ExtractTextsAsync(CancellationToken.None);
        return BuildRequest(texts);
    }

    /// <summary>
    /// IsGenerating is checked here as well, so the command stays disabled while a run is in
    /// progress.
    /// </summary>
    private bool CanGenerate() => !IsGenerating && !string.IsNullOrWhiteSpace(Theme) && IsTeacherInputValid();

    private bool IsTeacherInputValid() =>
        IsOtherUniversity ? !string.IsNullOrWhiteSpace(ManualTeacherName) : SelectedTeacher is not null;

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task GenerateAsync()
    {
        // A fresh token source is installed before any work starts, and its token is used for both
        // file extraction and the workflow call.
        var newCts = CancellationTokenSourceSwap.Replace(ref _cts, _generationCtsLock);
        IsGenerating = true;
        Progress = 0;

        try
        {
            var fileTexts = await _files.ExtractTextsAsync(newCts.Token);
            var request = BuildRequest(fileTexts);

            // Progress<int> posts each report to the synchronization context captured when it is
            // created here, so Progress and Status change on that context.
            var progress = new Progress<int>(p =>
            {
                Progress = p;
                // The status follows the reported percentage: 10 maps to the first text, 25 falls
                // in the second band up to 40, 55 falls in the third up to 70, and 71 or more
                // gives the last.
                Status = p switch
                {
                    <= 10 => "Проверка данных…",
                    <= 40 => "Анализ файлов…",
                    <= 70 => "Генерация…",
                    _ => "Завершение…"
                };
            });

            var result = await _workflow.GenerateAsync(request, progress, newCts.Token);
            // GeneratedText is set before the temporary path and the request, so its hook raises
            // CanExportZip while they still hold the old values. Both are raised again below.
            GeneratedText = result.GeneratedText ?? string.Empty;
            _lastTempDocx = result.TempDocxPath;
            _lastRequest = request;
            Status = "Готово.";
            Progress = 100;
            OnPropertyChanged(nameof(CanExportZip));
            OnPropertyChanged(nameof(CanOpenDocx));
            ExportZipCommand.NotifyCanExecuteChanged();
            OpenDocxCommand.NotifyCanExecuteChanged();
            _notifications.ShowInfo("Работа сгенерирована.");

            // The first key is passed to TrackOnceAsync with the event, so that event is recorded
            // at most once for the key. The call is not awaited.
            _ = _analytics.TrackOnceAsync(
                "Analytics:HasCompletedGeneration",
                "first_generation",
                new Dictionary<string, string> { ["work_type"] = SelectedWorkType, ["client"] = "avalonia" });
        }
        catch (OperationCanceledException)
        {
            _notifications.ShowInfo("Генерация отменена.");
        }
        catch (ObjectDisposedException)
        {
            _notifications.ShowInfo("Генерация отменена.");
        }
        catch (Exception ex)
        {
            _notifications.ShowError("Генерация: " + ex.Message);
            _logger.LogError(ex, "Generate failed");
            _ = _analytics.TrackAsync(
                "failed_generation",
                new Dictionary<string, string>
                {
                    ["error_type"] = ex.GetType().Name,
                    ["client"] = "avalonia"
                });
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the command is re-enabled and
            // the balance is re-read after every run.
            IsGenerating = false;
            CancellationTokenSourceSwap.Release(ref _cts, _generationCtsLock, newCts);
            await RefreshBalanceAsync();
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // The token is cancelled, the workflow's own cancel is called, and any pending cost
        // estimate is dropped.
        CancellationTokenSourceSwap.CancelAndDispose(ref _cts, _generationCtsLock);
        _workflow.CancelGeneration();
        _costRecalculation.CancelPending();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(GeneratedText))
            return;

        // Pdf gives "pdf", Markdown gives "md", and every other format, Docx included, gives
        // "docx". The same choice is made again below for the analytics event name.
        var ext = ExportFormat switch
        {
            ExportFormat.Pdf => "pdf",
            ExportFormat.Markdown => "md",
            _ => "docx"
        };
        var path = await _dialogs.SaveFileDialogAsync($"Документы|*.{ext}", $"AiYalp_{DateTime.Now:yyyyMMdd}.{ext}");
        // A cancelled dialog returns a null or empty path, and the method then stops without a
        // message.
        if (string.IsNullOrEmpty(path))
            return;

        var student = new Student
        {
            FullName = StudentFullName,
            Group = StudentGroup,
            Direction = StudentDirection
        };
        // The export uses the current fields, not the request of the last run, so edits made after
        // generation appear in the saved file.
        var teacher = ResolveTeacherForExport();
        var workRequest = BuildWorkRequest();
        // An export error (e.g. a locked or read-only file) is shown like the other commands' errors.
        try
        {
            await _exportService.ExportAsync(path, ExportFormat, student, teacher, workRequest, GeneratedText!);
        }
        catch (Exception ex)
        {
            _notifications.ShowError("Не удалось сохранить файл: " + ex.Message);
            return;
        }
        _notifications.ShowInfo("Файл сохранён.");

        var saveEvent = ExportFormat switch
        {
            ExportFormat.Pdf => "export_pdf",
            ExportFormat.Markdown => "export_markdown",
            _ => "export_docx"
        };
        _ = _analytics.TrackAsync(
            saveEvent,
            new Dictionary<string, string> { ["client"] = "avalonia" });
    }

    [RelayCommand(CanExecute = nameof(CanOpenDocx))]
    private async Task OpenDocxAsync()
    {
        // Checked again at run time because the temporary file may have been deleted after the
        // command state was last raised.
        if (!CanOpenDocx)
        {
            _notifications.ShowWarning("Временный DOCX-файл не найден.");
            return;
        }

        try
        {
            await _previewUi.OpenDocxAsync(_lastTempDocx!);
        }
        catch (Exception ex)
        {
            _notifications.ShowError("Не удалось открыть DOCX: " + ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanPreviewDocx))]
    private async Task PreviewDocxAsync()
    {
        if (string.IsNullOrWhiteSpace(GeneratedText))
            return;

        try
        {
            var student = new Student
            {
                FullName = StudentFullName,
                Group = StudentGroup,
                Direction = StudentDirection
            };
            var teacher = ResolveTeacherForExport();
            var workRequest = BuildWorkRequest();
            // Like SaveAsync, the preview uses the current student, teacher and work fields
            // together with the last generated text.
            await _previewUi.ShowPreviewAsync(GeneratedText, student, teacher, workRequest);
        }
        catch (Exception ex)
        {
            _notifications.ShowError("Не удалось показать предпросмотр: " + ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExportZip))]
    private async Task ExportZipAsync()
    {
        if (!CanExportZip)
        {
            _notifications.ShowWarning("Сначала сгенерируйте работу.");
            return;
        }

        var outputPath = await _dialogs.SaveFileDialogAsync("ZIP|*.zip", $"Работа_{DateTime.Now:yyyyMMdd_HHmm}.zip");
        if (string.IsNullOrWhiteSpace(outputPath))
            return;

        try
        {
            // Task.Run builds the archive off the UI thread. ConfigureAwait(true) resumes on the
            // captured context, so the notifications run there.
            await Task.Run(() =>
            {
                // The archive gets the temporary DOCX from the last run and the currently attached
                // files, which may differ from the files used for that run.
                GenerationZipExporter.CreateArchive(outputPath, _lastTempDocx!, _files.Files.AsEnumerable());
            }).ConfigureAwait(true);
            _notifications.ShowInfo("ZIP-архив успешно создан.");
        }
        catch (Exception ex)
        {
            _notifications.ShowError("Не удалось создать ZIP: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task RegenerateAsync()
    {
        // Does nothing before the first successful run or while a run is going; otherwise it
        // builds a new request from the current fields, not from _lastRequest.
        if (_lastRequest is not null && !IsGenerating)
            await GenerateAsync();
    }

    [RelayCommand]
    private async Task BuyBallotPackageAsync(BallotPackage package)
    {
        // The command parameter comes from the view, and a missing package is ignored.
        if (package is null)
            return;

        await _ballot.BuyPackageCommand.ExecuteAsync(package);
    }

    private GenerationRequest BuildRequest(IReadOnlyList<string> fileTexts)
    {
        // Texts are joined under a header line with "---" between them: texts "a" and "b" give the
        // header, then "a", "---" and "b" on separate lines. With no files, AdditionalInfo is
        // empty.
        var joined = fileTexts.Count > 0
            ? "Содержимое файлов:\n" + string.Join("\n---\n", fileTexts)
            : string.Empty;

        // For a listed university with no selected teacher, this is a new Teacher, so the teacher
        // fields get that type's defaults.
        var teacher = ResolveTeacherForExport();
        return new GenerationRequest
        {
            Theme = Theme,
            WorkType = SelectedWorkType,
            Discipline = Discipline,
            RequestText = RequestText,
            AdditionalInfo = joined,
            TemplateName = SelectedTemplate,
            StudentName = StudentFullName,
            StudentGroup = StudentGroup,
            StudentDirection = StudentDirection,
            TeacherName = teacher.FullName,
            TeacherPosition = teacher.Position,
            TeacherFaculty = teacher.Faculty,
            SelectedExportFormat = ExportFormat,
            AiModelId = SelectedAiModel?.Id ?? _aiCatalog.DefaultModelId,
            SourceFiles = new List<string>(),
            SelectedUniversity = SelectedUniversity,
            CustomUniversityName = CustomUniversityName,
            CustomFacultyName = CustomFacultyName,
            CustomCity = CustomCity
        };
    }

    private WorkRequest BuildWorkRequest()
    {
        var work = new WorkRequest
        {
            WorkType = SelectedWorkType,
            Discipline = Discipline,
            Theme = Theme,
            RequestText = RequestText
        };
        // Title-page settings are built from the same university and custom fields that
        // BuildRequest copies, and they are applied to the work request before it is returned.
        CreateUniversitySettings().ApplyToWorkRequest(work);
        return work;
    }

    private UniversityTitlePageSettings CreateUniversitySettings() =>
        new()
        {
            SelectedUniversity = SelectedUniversity,
            UniversityName = CustomUniversityName,
            FacultyName = CustomFacultyName,
            City = CustomCity
        };

    private Teacher ResolveTeacherForExport()
    {
        // For the other-university option, the teacher comes from the manual fields, and the
        // faculty comes from the custom faculty field.
        if (IsOtherUniversity)
        {
            return new Teacher
            {
                FullName = ManualTeacherName,
                Position = ManualTeacherPosition,
                Faculty = CustomFacultyName
            };
        }

        // Never returns null. Callers read FullName, Position and Faculty without checking.
        return SelectedTeacher ?? new Teacher();
    }
}
