/*
 * Holds the state of a knowledge-base screen: it lists collections from the knowledge API and
 * keeps one selected, and for that collection it loads and adds documents, runs searches and asks
 * questions whose answers go to ChatAnswer. Each command sets IsBusy while it runs. Every IsBusy
 * or selection change re-raises the Can* properties and command states, so no command gated on
 * IsBusy can start while another is running. Setting SelectedCollection is what starts the
 * document load, and the pending load is stored so that collection creation can await it. Call
 * InitializeAsync first to fill the collection list.
 */
using ZENVEVAN.Core;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace ZenveVan.Mac.ViewModels;

public partial class KnowledgeBaseViewModel : AssistantPremiumViewModel
{
    private readonly IKnowledgeApiClient _knowledge;
    private readonly IUserNotificationService _notifications;
    private readonly IErrorHandler _errorHandler;
    /// <summary>
    /// Latest document load started by a selection change; it starts completed, so awaiting it
    /// before any selection returns at once.
    /// </summary>
    private Task _documentsLoad = Task.CompletedTask;

    public KnowledgeBaseViewModel(
        IKnowledgeApiClient knowledge,
        IUserNotificationService notifications,
        IErrorHandler errorHandler,
        IAssistantSubscriptionUiAccess subscriptionAccess,
        ISubscriptionUiService subscriptionUi)
        : base("KnowledgeBase", subscriptionAccess, subscriptionUi)
    {
        _knowledge = knowledge;
        _notifications = notifications;
        _errorHandler = errorHandler;
        // The three lists are created once and exposed get-only, so bindings stay attached;
        // reloads clear and refill them instead of replacing them.
        Collections = new ObservableCollection<KnowledgeCollectionDto>();
        Documents = new ObservableCollection<KnowledgeDocumentDto>();
        SearchResults = new ObservableCollection<KnowledgeSearchResultItem>();
    }

    public ObservableCollection<KnowledgeCollectionDto> Collections { get; }

    public ObservableCollection<KnowledgeDocumentDto> Documents { get; }

    public ObservableCollection<KnowledgeSearchResultItem> SearchResults { get; }

    [ObservableProperty]
    private KnowledgeCollectionDto? _selectedCollection;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private string _chatAnswer = string.Empty;

    [ObservableProperty]
    private string _newCollectionName = string.Empty;

    [ObservableProperty]
    private string _newDocumentTitle = string.Empty;

    [ObservableProperty]
    private string _newDocumentText = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// A name of only spaces keeps creation disabled; the name is trimmed when sent.
    /// </summary>
    public bool CanCreateCollection =>
        !IsBusy && !string.IsNullOrWhiteSpace(NewCollectionName);

    public bool CanAddDocument =>
        !IsBusy && SelectedCollection is not null;

    /// <summary>
    /// For example, a query of "   " disables search, and with it asking.
    /// </summary>
    public bool CanSearch =>
        !IsBusy && SelectedCollection is not null && !string.IsNullOrWhiteSpace(SearchQuery);

    /// <summary>
    /// Asking uses the search gate, passed through the base class's subscription check.
    /// </summary>
    public bool CanAsk => CanRunWhenSubscribed(CanSearch);

    /// <summary>
    /// Loading the collections selects one, which starts its document load; that load is not
    /// awaited here.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadCollectionsAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanLoadCollections))]
    private async Task LoadCollectionsAsync()
    {
        // Busy also disables this command through CanLoadCollections, so reloads cannot overlap.
        IsBusy = true;
        try
        {
            var list = await _knowledge.GetCollectionsAsync().ConfigureAwait(true);
            var selectedId = SelectedCollection?.Id;
            Collections.Clear();
            foreach (var item in list)
                Collections.Add(item);

            // Keep an existing selection across reloads (found again by id, since clearing the
            // bound list resets it); only pick the first collection when nothing was selected.
            // Setting it triggers the document load.
            SelectedCollection = Collections.FirstOrDefault(c => c.Id == selectedId) ?? Collections.FirstOrDefault();
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить коллекции").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanLoadCollections => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanCreateCollection))]
    private async Task CreateCollectionAsync()
    {
        IsBusy = true;
        try
        {
            // For example, "  Notes " is sent as "Notes".
            var created = await _knowledge.CreateCollectionAsync(new CreateKnowledgeCollectionRequest
            {
                Name = NewCollectionName.Trim()
            }).ConfigureAwait(true);

            // The new collection is appended locally instead of reloading the list from the
            // server.
            Collections.Add(created);
            // Selecting the new collection starts a document load for it, which clears the
            // document list first; it is awaited so the busy state covers it.
            SelectedCollection = created;
            await _documentsLoad.ConfigureAwait(true);
            // The typed name is cleared only after success, so it stays for a retry if any step
            // fails.
            NewCollectionName = string.Empty;
            _notifications.ShowSuccess("Коллекция создана.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось создать коллекцию").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddDocument))]
    private async Task AddDocumentAsync()
    {
        // The command can be invoked without its CanExecute check, so the selection is checked
        // again here.
        if (SelectedCollection is null)
            return;

        IsBusy = true;
        try
        {
            var doc = await _knowledge.AddDocumentAsync(
                    SelectedCollection.Id,
                    new AddKnowledgeDocumentRequest
                    {
                        Title = string.IsNullOrWhiteSpace(NewDocumentTitle) ? "Документ" : NewDocumentTitle.Trim(),
                        PlainText = NewDocumentText
                    }).ConfigureAwait(true);

            // Appended locally, so the list is not fetched again after an add.
            Documents.Add(doc);
            // The inputs are cleared only on success.
            NewDocumentTitle = string.Empty;
            NewDocumentText = string.Empty;
            _notifications.ShowSuccess("Документ добавлен.");
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось добавить документ").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        if (SelectedCollection is null)
            return;

        IsBusy = true;
        try
        {
            // Old hits are replaced only after the call succeeds, so a failed search leaves the
            // previous results visible.
            var hits = await _knowledge.SearchAsync(SelectedCollection.Id, SearchQuery.Trim()).ConfigureAwait(true);
            SearchResults.Clear();
            foreach (var item in hits)
                SearchResults.Add(item);
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось выполнить поиск").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanAsk))]
    private async Task AskAsync()
    {
        if (SelectedCollection is null)
            return;

        IsBusy = true;
        try
        {
            // The question is the same SearchQuery text that search uses.
            var response = await _knowledge.QueryAsync(
                SelectedCollection.Id,
                new KnowledgeQueryRequest { Question = SearchQuery.Trim() }).ConfigureAwait(true);

            // A response that reports failure is shown as a notification rather than sent to the
            // error handler, and ChatAnswer keeps its previous text; the finally block still
            // clears IsBusy.
            if (!response.Success)
            {
                _notifications.ShowError(AssistantTaskAnalytics.MapCommonError(response.ErrorMessage));
                return;
            }

            ChatAnswer = response.Answer;
        }
        catch (Exception ex)
        {
            await _errorHandler.HandleAsync(ex, "Не удалось задать вопрос").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs only from the selection-change hook; it clears the views even when the selection
    /// becomes null, so deselecting empties them.
    /// </summary>
    private async Task LoadDocumentsForSelectionAsync()
    {
        Documents.Clear();
        SearchResults.Clear();
        ChatAnswer = string.Empty;

        if (SelectedCollection is null)
            return;

        // The selection is captured so it can be compared after the await.
        var collection = SelectedCollection;
        IsBusy = true;
        try
        {
            var list = await _knowledge.GetDocumentsAsync(collection.Id).ConfigureAwait(true);
            // A newer selection has already cleared the list for its own collection, so this
            // answer is dropped.
            if (!ReferenceEquals(collection, SelectedCollection))
                return;
            foreach (var doc in list)
                Documents.Add(doc);
        }
        catch (Exception ex)
        {
            // On failure the document list stays empty.
            await _errorHandler.HandleAsync(ex, "Не удалось загрузить документы").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The Can* properties are computed, so bindings only see new values when they are raised
    /// explicitly, and each command needs its own NotifyCanExecuteChanged call.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanCreateCollection));
        OnPropertyChanged(nameof(CanAddDocument));
        OnPropertyChanged(nameof(CanSearch));
        OnPropertyChanged(nameof(CanAsk));
        LoadCollectionsCommand.NotifyCanExecuteChanged();
        CreateCollectionCommand.NotifyCanExecuteChanged();
        AddDocumentCommand.NotifyCanExecuteChanged();
        SearchCommand.NotifyCanExecuteChanged();
        AskCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedCollectionChanged(KnowledgeCollectionDto? value)
    {
        // The add, search and ask gates read the selection, also when no load toggles IsBusy.
        NotifyCommands();
        // The setter cannot await, so the load is kept for callers that wait for it; exceptions are
        // caught inside the loader and routed to the error handler. Changing selection clears
        // documents, search hits and the answer before the new list arrives.
        _documentsLoad = LoadDocumentsForSelectionAsync();
    }

    /// <summary>
    /// Only search and ask read the query.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        SearchCommand.NotifyCanExecuteChanged();
        AskCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only creation reads the name; the new-document fields have no hooks because CanAddDocument
    /// does not read them.
    /// </summary>
    partial void OnNewCollectionNameChanged(string value)
    {
        CreateCollectionCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// IsBusy enters every gate, so every property and command is refreshed.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        NotifyCommands();
    }
}
