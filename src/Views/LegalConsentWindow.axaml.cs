/*
 * Avalonia window whose only code loads its layout from markup.
 */
using Avalonia.Controls;

namespace ZenveVan.Mac.Views;

public partial class LegalConsentWindow : Window
{
    public LegalConsentWindow()
    {
        // Builds the controls declared in the window's markup.
        InitializeComponent();
    }
}
