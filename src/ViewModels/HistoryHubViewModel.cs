/*
 * Ties two history view models together behind a tabbed hub. Setting the selected tab, directly or
 * through the string-based SelectTab command, refreshes the three tab flags and starts a load for
 * that tab. The search text is pushed into both child models. InitializeAsync loads both lists up
 * front; later tab switches reload only as each case requires.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenveVan.Mac.ViewModels;

public partial class HistoryHubViewModel : ViewModelBase
{
    [ObservableProperty]
    private HistoryHubTab _selectedTab;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    public HistoryHubViewModel(HistoryViewModel worksHistory, AssistantHistoryViewModel assistantHistory)
    {
        WorksHistory = worksHistory;
        AssistantHistory = assistantHistory;
    }

    public HistoryViewModel WorksHistory { get; }
    public AssistantHistoryViewModel AssistantHistory { get; }

    public bool IsWorksTab => SelectedTab == HistoryHubTab.Works;
    public bool IsAssistantTab => SelectedTab == HistoryHubTab.Assistant;
    public bool IsSearchTab => SelectedTab == HistoryHubTab.Search;

    [RelayCommand]
    private void SelectTab(string tabName)
    {
        // Blank names are ignored, so the current tab stays selected.
        if (string.IsNullOrWhiteSpace(tabName))
        {
            return;
        }

        // Parsing ignores case, so "works" and "Works" both select the same tab; text that fails
        // to parse also leaves the tab unchanged.
        if (Enum.TryParse(tabName, true, out HistoryHubTab parsed))
        {
            SelectedTab = parsed;
        }
    }

    public async Task InitializeAsync()
    {
        await WorksHistory.LoadAsync().ConfigureAwait(true);
        await AssistantHistory.RefreshCommand.ExecuteAsync(null);
    }

    private async Task OnTabActivatedAsync()
    {
        switch (SelectedTab)
        {
            case HistoryHubTab.Works:
                // Works and Assistant reload only when their list is empty, so switching back
                // keeps the loaded entries.
                if (WorksHistory.Entries.Count == 0)
                {
                    await WorksHistory.LoadAsync().ConfigureAwait(true);
                }

                break;
            case HistoryHubTab.Assistant:
                if (AssistantHistory.Sessions.Count == 0)
                {
                    await AssistantHistory.RefreshCommand.ExecuteAsync(null);
                }

                break;
            // Search reloads both sources on every activation.
            case HistoryHubTab.Search:
                await WorksHistory.LoadAsync().ConfigureAwait(true);
                await AssistantHistory.RefreshCommand.ExecuteAsync(null);
                break;
        }
    }

    partial void OnSelectedTabChanged(HistoryHubTab value)
    {
        OnPropertyChanged(nameof(IsWorksTab));
        OnPropertyChanged(nameof(IsAssistantTab));
        OnPropertyChanged(nameof(IsSearchTab));
        // The load is started without being awaited, so the setter returns before any data
        // arrives.
        _ = OnTabActivatedAsync();
    }

    partial void OnSearchQueryChanged(string value)
    {
        // One query drives filtering in both child lists.
        WorksHistory.SearchQuery = value;
        AssistantHistory.SearchQuery = value;
    }
}
