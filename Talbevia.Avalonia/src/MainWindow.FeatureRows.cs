/*
 * Builds three kinds of list-row visuals in code, each a Border with the "feature-row" style class
 * and text blocks bound by property path to the row's data context. Every text block comes from
 * CreateBoundText, which binds Text to a path, optionally formats it, and takes its foreground
 * brush from resources by key. The two-column rows pair a stretching text column with a
 * fixed-width, right-aligned value column.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Talbevia.Avalonia;

public partial class MainWindow : Window
{
    private Border BuildClassMetricRow()
    {
        var row = new Border();
        row.Classes.Add("feature-row");

        // The star column takes whatever width the 160-pixel score column and the 10-pixel spacing
        // leave, so a 400-pixel row gives the texts 230 pixels.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(160, GridUnitType.Pixel)
            },
            ColumnSpacing = 10
        };
        row.Child = grid;

        var texts = new StackPanel();
        grid.Children.Add(texts);

        var title = CreateBoundText("ClassLabel", "BrandTextBrush");
        title.FontWeight = FontWeight.SemiBold;
        texts.Children.Add(title);

        var subtitle = CreateBoundText("Counts", "BrandTextMutedBrush");
        subtitle.FontSize = 11;
        texts.Children.Add(subtitle);

        // P1 scales by 100 with one decimal, so an F1 of 0.873 shows as "F1 87.3%". The percent
        // layout follows the current culture.
        var score = CreateBoundText("F1", "BrandTextBrush", "F1 {0:P1}");
        Grid.SetColumn(score, 1);
        score.HorizontalAlignment = HorizontalAlignment.Right;
        score.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(score);

        return row;
    }

    private Border BuildDescribedFeatureRow()
    {
        var row = new Border();
        row.Classes.Add("feature-row");

        var texts = new StackPanel();
        row.Child = texts;

        var title = CreateBoundText("Name", "BrandTextBrush");
        title.FontWeight = FontWeight.SemiBold;
        texts.Children.Add(title);

        // With no grid in this row, the wrapping description spans the full row width and grows
        // the row downward.
        var description = CreateBoundText("Examples", "BrandTextMutedBrush");
        description.FontSize = 11;
        description.TextWrapping = TextWrapping.Wrap;
        texts.Children.Add(description);

        return row;
    }

    private Border BuildValueFeatureRow()
    {
        var row = new Border();
        row.Classes.Add("feature-row");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(80, GridUnitType.Pixel)
            },
            ColumnSpacing = 10
        };
        row.Child = grid;

        var label = CreateBoundText("Label", "BrandTextBrush");
        Grid.SetColumn(label, 0);
        // The star column caps the label's width, and trimming ends an overlong label with an
        // ellipsis rather than cutting it off.
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(label);

        var value = CreateBoundText("Value", "BrandTextBrush");
        Grid.SetColumn(value, 1);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.Add(value);

        return row;
    }

    private TextBlock CreateBoundText(string path, string brushKey, string? stringFormat = null)
    {
        var text = new TextBlock();
        // The binding has no explicit source, so it resolves against the TextBlock's inherited
        // DataContext, which is the item the row displays.
        var binding = new Binding(path);
        if (stringFormat != null)
            binding.StringFormat = stringFormat;
        text.Bind(TextBlock.TextProperty, binding);
        // The as cast leaves Foreground null when the resource under brushKey is not an IBrush.
        text.Foreground = this.FindResource(brushKey) as IBrush;
        return text;
    }
}
