/*
 * Avalonia window that loads its XAML layout, binds to an onboarding view model when given one,
 * and closes itself when that model signals Finished.
 */
using Avalonia.Markup.Xaml;
using ZenveVan.Mac.ViewModels;

namespace ZenveVan.Mac.Views;

public partial class OnboardingWindow : Avalonia.Controls.Window
{
    public OnboardingWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() builds the XAML controls before the data context is set and the Finished
    /// handler is attached.
    /// </summary>
    public OnboardingWindow(OnboardingViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.Finished += () => Close();
    }
}
