/*
 * Avalonia user control whose code-behind only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace ZenveVan.Mac.Views;

public partial class PracticeWizardView : UserControl
{
    public PracticeWizardView()
    {
        // Builds the controls declared in the paired markup.
        InitializeComponent();
    }
}
