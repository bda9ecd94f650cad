/*
 * Avalonia user control whose constructor only loads its markup-declared layout.
 */
using Avalonia.Controls;

namespace ZenveVan.Mac.Views;

public partial class KnowledgeBaseView : UserControl
{
    public KnowledgeBaseView()
    {
        InitializeComponent();
    }
}
