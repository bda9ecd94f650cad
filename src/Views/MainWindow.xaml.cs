using ZenveVan.Mac.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;

namespace ZenveVan.Mac.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only loads the XAML; the data context is assigned by whoever creates the window.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
    }
}
