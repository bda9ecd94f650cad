/*
 * Code-behind for an Avalonia user control whose layout comes from XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;


namespace ZenveVan.Mac.Views;

public partial class DocumentAnalysisView : UserControl
{
    public DocumentAnalysisView()
    {
        // Loads the XAML layout; without this call the control stays empty.
        this.InitializeComponent();
    }
}
