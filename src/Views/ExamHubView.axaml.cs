/*
 * Code-behind for an Avalonia user control whose construction only loads its paired markup.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using ZENVEVAN.Core.DTO.Assistant;

namespace ZenveVan.Mac.Views;

public partial class ExamHubView : UserControl
{
    public ExamHubView()
    {
        InitializeComponent();
    }
}
