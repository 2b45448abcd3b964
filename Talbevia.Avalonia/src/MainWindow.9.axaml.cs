/*
 * Builds the visual rows for several item lists in code rather than markup: two wrap-panel item
 * panels and five data templates whose Build creates a fresh control tree for each item. Each
 * template binds by property name against the item set as the row's data context, so a renamed
 * property on the item type is not caught at compile time. The panel templates are FuncTemplates,
 * so every list gets its own new WrapPanel, since one panel instance cannot belong to two parents.
 * Four templates accept any non-null item; the timeline legend template accepts only
 * AvaresReportTimelineLegendEntry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Talbevia.Avalonia;

public partial class MainWindow
{
    /// <summary>Items panel that wraps badge chips onto as many lines as they need.</summary>
    internal static readonly ITemplate<Panel?> BadgeItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>Items panel that wraps legend chips onto as many lines as they need.</summary>
    internal static readonly ITemplate<Panel?> LegendItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// Legend row: a colour swatch, a bold title and a value on one line, with a muted
    /// detail line below.
    /// </summary>
    private sealed class LegendFieldRowTemplate : IDataTemplate
    {
        public Control? Build(object? data)
        {
            var panel = new StackPanel { Spacing = 2 };

            // Auto,*,Auto sizes the swatch and the value to their content and gives the title what
            // remains; in a 200-wide row with a 40-wide value, the title gets 200 − 13 − 8 − 8 −
            // 40 = 131 and is trimmed with an ellipsis beyond that.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 8,
            };

            var swatch = new Border
            {
                Width = 13,
                Height = 13,
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center,
            };
            swatch.Bind(Border.BackgroundProperty, new Binding("Color"));
            Grid.SetColumn(swatch, 0);
            grid.Children.Add(swatch);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // The brush is taken as a resource observable rather than read once, so it resolves
            // after the row joins the tree and follows later resource changes such as a theme
            // switch.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("BrandTextBrush"));
            Grid.SetColumn(title, 1);
            grid.Children.Add(title);

            var value = new TextBlock();
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            // The class lets window styles format the value without this code setting a font or
            // colour.
            value.Classes.Add("field-value");
            Grid.SetColumn(value, 2);
            grid.Children.Add(value);

            panel.Children.Add(grid);

            var detail = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            // Like the title, the detail colour comes from a resource observable and updates when
            // that resource changes.
            detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("BrandTextMutedBrush"));
            panel.Children.Add(detail);

            return panel;
        }

        /// <summary>
        /// Any non-null item is accepted, so the list using this template renders every item with
        /// it, whatever the item's type.
        /// </summary>
        public bool Match(object? data) => data is not null;
    }

    /// <summary>Plain text row showing the item's title.</summary>
    private sealed class TitleTextTemplate : IDataTemplate
    {
        public Control? Build(object? data)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Title"));
            return text;
        }

        public bool Match(object? data) => data is not null;
    }

    /// <summary>Plain text row showing the item's summary.</summary>
    private sealed class SummaryTextTemplate : IDataTemplate
    {
        public Control? Build(object? data)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Summary"));
            return text;
        }

        public bool Match(object? data) => data is not null;
    }

    /// <summary>Coloured badge chip: the item's own background and foreground around its bold label.</summary>
    private sealed class BadgeChipTemplate : IDataTemplate
    {
        public Control? Build(object? data)
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(5, 3, 5, 3),
            };
            // Background and Foreground come from the item itself, so each chip carries its own
            // colours instead of theme resources.
            chip.Bind(Border.BackgroundProperty, new Binding("Background"));

            var label = new TextBlock { FontWeight = FontWeight.SemiBold };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
            chip.Child = label;

            return chip;
        }

        public bool Match(object? data) => data is not null;
    }

    /// <summary>
    /// Symbol legend for the timeline: one chip per entry with a colour swatch and its name.
    /// </summary>
    private sealed class ReportTimelineLegendTemplate : IDataTemplate
    {
        public Control? Build(object? data)
        {
            var swatch = new Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new CornerRadius(2),
            };
            swatch.Bind(Border.BackgroundProperty, new Binding("Color"));

            var label = new TextBlock { FontSize = 11 };
            label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("BrandTextBrush"));

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(swatch);
            row.Children.Add(label);

            // Wrapping the row in a Border with the legend-chip class lets styles target each
            // entry as a single chip.
            return new Border
            {
                Classes = { "legend-chip" },
                Child = row,
            };
        }

        /// <summary>
        /// Only timeline legend entries match; any other item falls through to another template or
        /// to the default rendering.
        /// </summary>
        public bool Match(object? data) => data is AvaresReportTimelineLegendEntry;
    }
}
