/*
 * Avalonia user control whose constructor only loads its companion XAML layout.
 */
using Avalonia.Controls;

namespace ZenveVan.Mac.Views;

public partial class MentorChatView : UserControl
{
    public MentorChatView()
    {
        InitializeComponent();
    }
}
