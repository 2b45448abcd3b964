/*
 * Builds the controls for the plate map view in code: analysis result rows, toggle buttons for
 * individual wells, the panel that lays out wells, and legend chips in a wrapping panel. Every
 * row, toggle and chip reads its text, brushes and selection state through bindings to property
 * names on its data context. The well panel is meant to sit inside an ItemsControl whose data
 * context supplies the column count.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Talbevia.Core;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lays out one analysis result in four columns: fixed widths of 90 and 110 for time and
    /// sample, a star column that takes the leftover width for the summary, and 70 for the value.
    /// </summary>
    private Control BuildAnalysisRow()
    {
        var row = new Border();
        row.Classes.Add("analysis-row");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("90,110,*,70"),
            ColumnSpacing = 12
        };
        row.Child = grid;

        var timeText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("BrandTextBrush") as IBrush
        };
        Grid.SetColumn(timeText, 0);
        timeText.Bind(TextBlock.TextProperty, new Binding("Timestamp"));
        grid.Children.Add(timeText);

        var sampleText = new TextBlock
        {
            Foreground = this.FindResource("BrandTextBrush") as IBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(sampleText, 1);
        sampleText.Bind(TextBlock.TextProperty, new Binding("Sample"));
        grid.Children.Add(sampleText);

        var summaryText = new TextBlock
        {
            Foreground = this.FindResource("BrandTextMutedBrush") as IBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(summaryText, 2);
        summaryText.Bind(TextBlock.TextProperty, new Binding("Summary"));
        // The summary is cut off with an ellipsis, so the tooltip is where the full detail stays
        // readable.
        summaryText.Bind(ToolTip.TipProperty, new Binding("SummaryDetail"));
        grid.Children.Add(summaryText);

        var valueText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = this.FindResource("BrandTextBrush") as IBrush
        };
        Grid.SetColumn(valueText, 3);
        valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(valueText);

        return row;
    }

    private Panel BuildWellGridPanel()
    {
        var panel = new UniformGrid();
        // The binding climbs to the nearest ItemsControl ancestor and reads PlateGridColumnCount
        // from that control's DataContext, so the column count tracks that property as it changes.
        panel.Bind(UniformGrid.ColumnsProperty, new Binding("DataContext.PlateGridColumnCount")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        return panel;
    }

    private Control BuildWellToggle()
    {
        var toggle = new ToggleButton();
        toggle.Classes.Add("well-toggle");
        // TwoWay makes a click write IsSelected back to the well item, and changes made to
        // IsSelected in code update the toggle.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        toggle.Bind(TemplatedControl.BackgroundProperty, new Binding("FillBrush"));
        toggle.Bind(TemplatedControl.BorderBrushProperty, new Binding("BorderBrush"));
        toggle.Bind(ToolTip.TipProperty, new Binding("StateLabel"));

        var label = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            Foreground = this.FindResource("BrandTextBrush") as IBrush
        };
        label.Bind(TextBlock.TextProperty, new Binding("Well"));
        toggle.Content = label;

        return toggle;
    }

    private Panel BuildLegendPanel()
    {
        // Chips run left to right and move to a new line once the width is used up.
        return new WrapPanel();
    }

    private Control BuildLegendChip()
    {
        var chip = new Border();
        chip.Classes.Add("legend-chip");

        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        text.Classes.Add("field-value");
        chip.Child = text;

        return chip;
    }
}
