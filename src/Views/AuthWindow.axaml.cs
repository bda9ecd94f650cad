/*
 * Avalonia window code-behind that switches the bound view model's selected tab when a tab button
 * is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZenveVan.Mac.ViewModels;

namespace ZenveVan.Mac.Views
{
    public partial class AuthWindow : Window
    {
        public AuthWindow()
        {
            InitializeComponent();
        }

        private void SelectAuthTab_Click(object? sender, RoutedEventArgs e)
        {
            // Any failed check, such as a non-numeric Tag, silently ignores the click.
            if (DataContext is AuthViewModel vm
                && sender is Button b
                && b.Tag is string tag
                && int.TryParse(tag, out var tab))
            {
                vm.SelectedTab = tab;
            }
        }
    }
}
