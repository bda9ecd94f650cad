using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZenveVan.Mac.Views;

public partial class GenerationView
{
    /// <summary>
    /// Item layout for a reference file: the file text and a button that removes it.
    /// </summary>
    private static Grid BuildFileListItem()
    {
        // The star column gives the text all leftover width so trimming applies; the button keeps
        // its natural size.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var fileText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(fileText, 0);
        fileText.Bind(TextBlock.TextProperty, new Binding());
        // Resource binding follows theme changes.
        fileText.Bind(TextBlock.ForegroundProperty, fileText.GetResourceObservable("TextBodyBrush"));
        grid.Children.Add(fileText);

        var removeButton = new Button
        {
            Content = "✕"
        };
        Grid.SetColumn(removeButton, 1);
        removeButton.Classes.Add("btn-compact");
        // The template sits inside the items control, so its DataContext is the file; the command
        // is looked up on the enclosing GenerationView instead, whose DataContext holds the remove
        // command. A template built in code has no name scope, so ElementName cannot be used.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.Files.RemoveSelectedCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(GenerationView) }
        });
        // An empty binding passes the item itself, telling the command which file to remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(removeButton);

        return grid;
    }
}
