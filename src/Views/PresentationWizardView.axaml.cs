using System.CodeDom.Compiler;
using Avalonia.Controls;
using ZenveVan.Mac.ViewModels;

namespace ZenveVan.Mac.Views;

public partial class PresentationWizardView : UserControl
{
    public PresentationWizardView()
    {
        InitializeComponent();
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.5.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
