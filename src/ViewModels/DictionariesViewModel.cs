/*
 * Backs a screen for managing teacher and work-type reference lists. Each list merges read-only
 * server records with editable local records, and entries with a negative Id count as local. New
 * entries are saved to the local store and queued on the sync service for moderation. Edits and
 * deletions touch only the local store. After each change LoadAsync rebuilds both collections.
 * Changing a selection copies the record into the form fields and refreshes the commands' enabled
 * state.
 */
using System.Collections.ObjectModel;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Models.Moderation;
using ZENVEVAN.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenveVan.Mac.ViewModels;

public partial class DictionariesViewModel : ViewModelBase
{
    private readonly ITeacherRepository _teachers;
    private readonly IWorkTypeRepository _workTypes;
    private readonly ILocalDictionaryStore _localStore;
    private readonly ISuggestionSyncService _sync;
    private readonly IUserNotificationService _notifications;

    /// <summary>
    /// Rebuilt by LoadAsync with server teachers first, followed by local entries converted through
    /// ToTeacher.
    /// </summary>
    public ObservableCollection<Teacher> Teachers { get; } = [];
    public ObservableCollection<WorkTypeDefinition> WorkTypes { get; } = [];

    [ObservableProperty]
    private Teacher? _selectedTeacher;

    [ObservableProperty]
    private WorkTypeDefinition? _selectedWorkType;

    [ObservableProperty]
    private string _teacherFullName = string.Empty;

    [ObservableProperty]
    private string _teacherPosition = string.Empty;

    [ObservableProperty]
    private string _teacherFaculty = string.Empty;

    /// <summary>
    /// This is the form's starting value, and OnSelectedTeacherChanged falls back to the same value
    /// when a selected teacher has a blank University.
    /// </summary>
    [ObservableProperty]
    private string _teacherUniversity = "СПбГЭУ";

    public IReadOnlyList<string> UniversityOptions { get; } = UniversityCatalog.All;

    [ObservableProperty]
    private string _workTypeName = string.Empty;

    [ObservableProperty]
    private string _workTypeStructure = string.Empty;

    public DictionariesViewModel(
        ITeacherRepository teachers,
        IWorkTypeRepository workTypes,
        ILocalDictionaryStore localStore,
        ISuggestionSyncService sync,
        IUserNotificationService notifications)
    {
        _teachers = teachers;
        _workTypes = workTypes;
        _localStore = localStore;
        _sync = sync;
        _notifications = notifications;
    }

    /// <summary>
    /// A computed property with no backing field, so OnSelectedTeacherChanged must raise its change
    /// notice by hand. For example, a selected teacher with Id -3 is editable, while Id 12 is not.
    /// </summary>
    public bool CanEditSelectedTeacher => SelectedTeacher is not null && IsLocalTeacher(SelectedTeacher);

    public bool CanEditSelectedWorkType => SelectedWorkType is not null && IsLocalWorkType(SelectedWorkType);

    public async Task LoadAsync()
    {
        try
        {
            var serverTeachers = await _teachers.GetAllAsync();
            var localTeachers = await _localStore.GetLocalTeachersAsync();
            // Clearing happens only after both teacher fetches complete, so a failed fetch leaves
            // the previous list intact.
            Teachers.Clear();
            foreach (var teacher in serverTeachers) Teachers.Add(teacher);
            foreach (var entry in localTeachers) Teachers.Add(entry.ToTeacher());

            // The work-type lists are fetched after the teachers are already replaced, so a
            // failure here shows an error but keeps the old work types next to the fresh teachers.
            var serverWorkTypes = await _workTypes.GetAllAsync();
            var localWorkTypes = await _localStore.GetLocalWorkTypesAsync();
            WorkTypes.Clear();
            foreach (var workType in serverWorkTypes) WorkTypes.Add(workType);
            foreach (var entry in localWorkTypes) WorkTypes.Add(entry.ToWorkType());
        }
        catch (Exception ex)
        {
            _notifications.ShowError($"Справочники: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task AddTeacherAsync()
    {
        // The blank check runs on the sanitized name, so input that sanitizes to whitespace is
        // rejected with a warning and nothing is stored.
        var name = InputSanitizer.SanitizeTeacherName(TeacherFullName);
        if (string.IsNullOrWhiteSpace(name))
        {
            _notifications.ShowWarning("Укажите ФИО преподавателя.");
            return;
        }

        // The queued entry is the one the store returns, not the object built here.
        var entry = await _localStore.AddLocalTeacherAsync(new LocalTeacherEntry
        {
            FullName = name,
            Position = InputSanitizer.SanitizeTeacherField(TeacherPosition),
            Faculty = InputSanitizer.SanitizeTeacherField(TeacherFaculty),
            University = TeacherUniversity,
            UploadStatus = LocalUploadStatus.Pending
        });
        await _sync.EnqueueTeacherSuggestionAsync(entry);

        // The chained assignment clears the three text fields but keeps TeacherUniversity for the
        // next entry.
        TeacherFullName = TeacherPosition = TeacherFaculty = string.Empty;
        // The reload is what makes the new local entry appear in Teachers.
        await LoadAsync();
        _notifications.ShowInfo("Преподаватель отправлен на модерацию.");
    }

    private bool CanUpdateTeacher() => CanEditSelectedTeacher;

    [RelayCommand(CanExecute = nameof(CanUpdateTeacher))]
    private async Task UpdateTeacherAsync()
    {
        // This repeats the CanExecute check, so a direct call with a server record or no selection
        // does nothing.
        if (SelectedTeacher is null || !IsLocalTeacher(SelectedTeacher)) return;
        var name = InputSanitizer.SanitizeTeacherName(TeacherFullName);
        if (string.IsNullOrWhiteSpace(name))
        {
            _notifications.ShowWarning("Укажите ФИО преподавателя.");
            return;
        }

        // The selected local teacher's Id is used as LocalId, and the status is reset to Pending,
        // but nothing is queued on the sync service here.
        await _localStore.UpdateLocalTeacherAsync(new LocalTeacherEntry
        {
            LocalId = SelectedTeacher.Id,
            FullName = name,
            Position = InputSanitizer.SanitizeTeacherField(TeacherPosition),
            Faculty = InputSanitizer.SanitizeTeacherField(TeacherFaculty),
            University = TeacherUniversity,
            UploadStatus = LocalUploadStatus.Pending
        });
        await LoadAsync();
        _notifications.ShowInfo("Локальная запись преподавателя обновлена.");
    }

    private bool CanDeleteTeacher() => CanEditSelectedTeacher;

    [RelayCommand(CanExecute = nameof(CanDeleteTeacher))]
    private async Task DeleteTeacherAsync()
    {
        if (SelectedTeacher is null || !IsLocalTeacher(SelectedTeacher)) return;
        await _localStore.RemoveLocalTeacherAsync(SelectedTeacher.Id);
        // Setting null triggers OnSelectedTeacherChanged, which disables Update and Delete, while
        // the form fields keep the deleted record's text.
        SelectedTeacher = null;
        await LoadAsync();
        _notifications.ShowInfo("Локальная запись преподавателя удалена.");
    }

    [RelayCommand]
    private async Task AddWorkTypeAsync()
    {
        var name = InputSanitizer.SanitizeWorkTypeName(WorkTypeName);
        if (string.IsNullOrWhiteSpace(name))
        {
            _notifications.ShowWarning("Укажите тип работы.");
            return;
        }

        // Structure goes through the same field sanitizer used for teacher position and faculty.
        var entry = await _localStore.AddLocalWorkTypeAsync(new LocalWorkTypeEntry
        {
            Name = name,
            Structure = InputSanitizer.SanitizeTeacherField(WorkTypeStructure),
            UploadStatus = LocalUploadStatus.Pending
        });
        // Queued only after the store has saved the entry, mirroring the teacher flow.
        await _sync.EnqueueWorkTypeSuggestionAsync(entry);

        WorkTypeName = WorkTypeStructure = string.Empty;
        await LoadAsync();
        _notifications.ShowInfo("Тип работы отправлен на модерацию.");
    }

    private bool CanUpdateWorkType() => CanEditSelectedWorkType;

    [RelayCommand(CanExecute = nameof(CanUpdateWorkType))]
    private async Task UpdateWorkTypeAsync()
    {
        // This guards direct calls the same way the CanExecute predicate guards the UI.
        if (SelectedWorkType is null || !IsLocalWorkType(SelectedWorkType)) return;
        var name = InputSanitizer.SanitizeWorkTypeName(WorkTypeName);
        if (string.IsNullOrWhiteSpace(name))
        {
            _notifications.ShowWarning("Укажите тип работы.");
            return;
        }

        // Only the local entry is rewritten and marked Pending again, with no new suggestion
        // queued.
        await _localStore.UpdateLocalWorkTypeAsync(new LocalWorkTypeEntry
        {
            LocalId = SelectedWorkType.Id,
            Name = name,
            Structure = InputSanitizer.SanitizeTeacherField(WorkTypeStructure),
            UploadStatus = LocalUploadStatus.Pending
        });
        await LoadAsync();
        _notifications.ShowInfo("Локальная запись типа работы обновлена.");
    }

    private bool CanDeleteWorkType() => CanEditSelectedWorkType;

    [RelayCommand(CanExecute = nameof(CanDeleteWorkType))]
    private async Task DeleteWorkTypeAsync()
    {
        if (SelectedWorkType is null || !IsLocalWorkType(SelectedWorkType)) return;
        await _localStore.RemoveLocalWorkTypeAsync(SelectedWorkType.Id);
        // Clearing the selection refreshes the CanExecute state before the reload rebuilds
        // WorkTypes.
        SelectedWorkType = null;
        await LoadAsync();
        _notifications.ShowInfo("Локальная запись типа работы удалена.");
    }

    /// <summary>
    /// The sign of the Id separates local records from server ones. This test decides every
    /// CanEdit, CanUpdate and CanDelete result for teachers.
    /// </summary>
    private static bool IsLocalTeacher(Teacher teacher) => teacher.Id < 0;

    private static bool IsLocalWorkType(WorkTypeDefinition workType) => workType.Id < 0;

    /// <summary>
    /// With a non-null value the form is filled from the record, so Update edits what was selected.
    /// With null the fields are left as they were.
    /// </summary>
    partial void OnSelectedTeacherChanged(Teacher? value)
    {
        if (value is not null)
        {
            TeacherFullName = value.FullName;
            TeacherPosition = value.Position;
            TeacherFaculty = value.Faculty;
            TeacherUniversity = string.IsNullOrWhiteSpace(value.University)
                ? "СПбГЭУ"
                : value.University;
        }

        OnPropertyChanged(nameof(CanEditSelectedTeacher));
        // The generated commands do not re-query CanExecute on their own, so each is told after
        // every selection change.
        UpdateTeacherCommand.NotifyCanExecuteChanged();
        DeleteTeacherCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedWorkTypeChanged(WorkTypeDefinition? value)
    {
        if (value is not null)
        {
            WorkTypeName = value.Name;
            WorkTypeStructure = value.Structure;
        }

        // Like the teacher handler, this raises notices for the computed flag and both dependent
        // commands.
        OnPropertyChanged(nameof(CanEditSelectedWorkType));
        UpdateWorkTypeCommand.NotifyCanExecuteChanged();
        DeleteWorkTypeCommand.NotifyCanExecuteChanged();
    }
}
