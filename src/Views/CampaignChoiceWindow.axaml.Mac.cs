/*
 * Code-behind for a window: one constructor loads the markup, and the other also sets a view model
 * as the binding context.
 */
namespace ZenveVan.Mac.Views;

using ZenveVan.Mac.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

/// <summary>
/// Окно выбора задачи.
/// </summary>
public partial class CampaignChoiceWindow : Window
{
    public CampaignChoiceWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so the controls exist when DataContext is
    /// assigned.
    /// </summary>
    public CampaignChoiceWindow(CampaignChoiceViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
