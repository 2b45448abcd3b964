/*
 * Builds the main window's licensing row and feature entries in code, with no data of their own:
 * every text, and some brushes, come from bindings resolved against whatever DataContext each
 * returned control ends up with. The licensing row is a bordered four-column grid, while the badge
 * and label each wrap one bound text block.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Talbevia.Avalonia.Licensing;

namespace Talbevia.Avalonia;

public partial class MainWindow : Window
{
    private Control BuildLicensingPanel()
    {
        Border row = new()
        {
            Classes = { "feature-row" }
        };
        
        // The first column takes whatever width is left after the fixed 92, 84 and 84 columns and
        // three 10-pixel gaps; at 400 wide it gets 400 - 260 - 30 = 110.
        Grid bar = new()
        {
            ColumnDefinitions = new ColumnDefinitions(
                "*,92,84,84"),
            ColumnSpacing = 10
        };
        row.Child = bar;

        StackPanel idCell = new();
        Grid.SetColumn(idCell, 0);
        // Binding paths come from LicensingPanelData via nameof, so renaming a property there
        // changes the path here too.
        TextBlock title = new()
        {
            [!TextBlock.TextProperty] = new Binding(nameof(LicensingPanelData.Title)),
            Foreground = (IBrush)this.FindResource("BrandTextBrush")!,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        
        // The second line of the identity cell uses the muted brush and a smaller font, under the
        // title.
        TextBlock path = new()
        {
            [!TextBlock.TextProperty] = new Binding(nameof(LicensingPanelData.Device)),
            Foreground = (IBrush)this.FindResource("BrandTextMutedBrush")!,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        
        idCell.Children.Add(title);
        idCell.Children.Add(path);
        bar.Children.Add(idCell);

        // Unlike the other cells, the foreground is also bound, so its colour follows
        // FingerprintBrush on the data object.
        TextBlock version = new()
        {
            [!TextBlock.TextProperty] = new Binding(nameof(LicensingPanelData.Fingerprint)),
            [!TextBlock.ForegroundProperty] = new Binding(nameof(LicensingPanelData.FingerprintBrush))
        };
        Grid.SetColumn(version, 1);
        version.HorizontalAlignment = HorizontalAlignment.Right;
        version.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(version);

        TextBlock status = new()
        {
            [!TextBlock.TextProperty] = new Binding(nameof(LicensingPanelData.Status)),
            Foreground = (IBrush)this.FindResource("BrandTextBrush")!
        };
        Grid.SetColumn(status, 2);
        status.HorizontalAlignment = HorizontalAlignment.Right;
        status.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(status);

        TextBlock size = new()
        {
            [!TextBlock.TextProperty] = new Binding(nameof(LicensingPanelData.LicensedUntil)),
            Foreground = (IBrush)this.FindResource("BrandTextBrush")!
        };
        Grid.SetColumn(size, 3);
        size.HorizontalAlignment = HorizontalAlignment.Right;
        size.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(size);

        return row;
    }

    private Control BuildFeatureBadge()
    {
        StackPanel badge = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        // The string paths are not checked at compile time, so a data object without Label or
        // Brush leaves that value at its default.
        TextBlock label = new()
        {
            [!TextBlock.TextProperty] = new Binding("Label"),
            [!TextBlock.ForegroundProperty] = new Binding("Brush")
        };
        badge.Children.Add(label);

        return badge;
    }

    /// <summary>
    /// Returns a bare text block bound to the data object's Text property.
    /// </summary>
    private Control BuildFeatureLabel()
    {
        TextBlock label = new()
        {
            [!TextBlock.TextProperty] = new Binding("Text")
        };

        return label;
    }
}
