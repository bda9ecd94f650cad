/*
 * User control with no logic of its own beyond loading its XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace ZenveVan.Mac.Views;

public partial class ResumeSplitView : UserControl
{
    public ResumeSplitView()
    {
        // Passing true loads the paired markup into this control.
        InitializeComponent(true);
    }
}
