/*
 * Avalonia user control whose constructor builds its interface from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZenveVan.Mac.ViewModels;
namespace ZenveVan.Mac.Views;
public partial class InterviewChatView : UserControl
{
    public InterviewChatView()
    {
        InitializeComponent();
    }
}
