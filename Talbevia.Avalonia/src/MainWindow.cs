/*
 * Builds the window's legend templates in code: each legend item becomes a horizontal row whose
 * swatch and text bind to the item's Brush and Label, and items are laid out in a two-column grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace Talbevia.Avalonia;

public partial class MainWindow : Window
{
    // Legend entry: a round colour swatch followed by its label.
    private static readonly IDataTemplate LegendItemTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        // A corner radius of half the 10-unit size turns the square into a circle.
        var swatch = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5) };
        // Binds by path against the item's data context, so each item must expose a Brush
        // property.
        swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        // Any style that targets the field-label class also applies to this text.
        text.Classes.Add("field-label");

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 10, 0),
            Children = { swatch, text }
        };
    });

    // Legend entries are laid out in two columns.
    private static readonly ITemplate<Panel?> LegendItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });
}
