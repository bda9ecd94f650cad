using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ZenveVan.Mac.Views;

/// <summary>
/// Balance and transaction history; the opener sets a BallotViewModel as DataContext.
/// </summary>
public partial class BallotHistoryWindow : Window
{
    public BallotHistoryWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
