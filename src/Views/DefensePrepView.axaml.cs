/*
 * Avalonia user control whose constructor only loads its AXAML-defined layout.
 */
using Avalonia.Controls;

namespace ZenveVan.Mac.Views;

public partial class DefensePrepView : UserControl
{
    public DefensePrepView()
    {
        // Must run first, or named controls stay unset.
        InitializeComponent();
    }
}
