/*
 * Holds the title and description for a section that is not yet built. Configure replaces the
 * default placeholder text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenveVan.Mac.ViewModels;

public partial class AssistantPlaceholderViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _title = "Скоро";

    [ObservableProperty]
    private string _description = "Раздел в разработке.";

    public void Configure(string title, string description)
    {
        Title = title;
        Description = description;
    }
}
