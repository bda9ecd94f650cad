namespace ZenveVan.Mac.ViewModels;

/// <summary>Вкладки страницы истории; Works — вкладка по умолчанию.</summary>
public enum HistoryHubTab
{
    Works,
    Assistant,
    Search
}
