using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AiZalsalia.Mac.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the paired XAML markup into this window; without it the window shows nothing.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
