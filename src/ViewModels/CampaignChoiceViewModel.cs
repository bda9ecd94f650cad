/*
 * Each command raises ChoiceCompleted with a target route and a short tag; generation and gost
 * both lead to AppRoute.Generation and differ only by tag, and nothing happens without a
 * subscriber.
 */
using ZENVEVAN.Core.Navigation;
using CommunityToolkit.Mvvm.Input;

namespace ZenveVan.Mac.ViewModels;

public partial class CampaignChoiceViewModel : ViewModelBase
{
    public event Action<AppRoute, string>? ChoiceCompleted;

    [RelayCommand]
    private void ChooseGeneration()
    {
        ChoiceCompleted?.Invoke(AppRoute.Generation, "generation");
    }

    [RelayCommand]
    private void ChooseDefense()
    {
        ChoiceCompleted?.Invoke(AppRoute.DefensePrep, "defense");
    }

    [RelayCommand]
    private void ChooseGost()
    {
        ChoiceCompleted?.Invoke(AppRoute.Generation, "gost");
    }

    [RelayCommand]
    private void Skip()
    {
        ChoiceCompleted?.Invoke(AppRoute.Home, "skip");
    }
}
