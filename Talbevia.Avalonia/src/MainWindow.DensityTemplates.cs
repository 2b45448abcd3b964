/*
 * Builds the control trees that item templates use for well tiles, density charts, legend entries
 * and captions, plus a two-column panel to hold items. The builders are static, and each call
 * returns a new tree whose text, fill and bars are bound by property name to whatever DataContext
 * the item receives. Colours come from application resources through FindBrush and are read once
 * when the tree is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Talbevia.Avalonia.Controls;

namespace Talbevia.Avalonia;

public partial class MainWindow : Window
{
        // ---- Item templates ----------------------------------------------

        static IBrush? FindBrush(string key) => Application.Current?.FindResource(key) as IBrush;

        /// <summary>
        /// Each call builds a fresh tree, so one builder serves every item. FillBrush, StateLabel and CountLabel
        /// resolve against the item's DataContext at runtime, and a misspelt name fails silently.
        /// </summary>
        static Control BuildWellTile()
        {
            var tile = new Border();
            tile.Classes.Add("well-tile");
            tile.Bind(Border.BackgroundProperty, new Binding("FillBrush"));
            tile.Bind(ToolTip.TipProperty, new Binding("StateLabel"));

            var label = new TextBlock();
            tile.Child = label;
            label.Bind(TextBlock.TextProperty, new Binding("CountLabel"));
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.FontSize = 10;
            label.TextAlignment = TextAlignment.Center;
            // The brush is fetched once here, so a later resource change does not restyle tiles
            // that were already built.
            label.Foreground = FindBrush("BrandTextBrush");
            return tile;
        }

        static Panel BuildTwoColumnPanel()
        {
            // Items fill two equal-width columns, and rows are added as needed.
            return new UniformGrid { Columns = 2 };
        }

        static Control BuildDensityGroup()
        {
            // The title takes its natural height in row 0 and the chart gets the remaining space,
            // while MinHeight keeps the chart from collapsing.
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Margin = new Thickness(4),
                MinHeight = 220,
            };

            var title = new TextBlock();
            grid.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Label"));
            title.Classes.Add("field-label");
            title.HorizontalAlignment = HorizontalAlignment.Center;

            var chart = new DensityStackedBarChartControl();
            grid.Children.Add(chart);
            // Without this the chart would stay in row 0, on top of the title.
            Grid.SetRow(chart, 1);
            chart.Bind(DensityStackedBarChartControl.BarsProperty, new Binding("Bars"));
            return grid;
        }

        static Control BuildLegendEntry()
        {
            var panel = new StackPanel { Spacing = 2 };

            var name = new TextBlock();
            panel.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new Binding("Title"));
            name.Foreground = FindBrush("BrandTextBrush");
            name.FontWeight = FontWeight.SemiBold;

            var detail = new TextBlock();
            panel.Children.Add(detail);
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
            detail.Foreground = FindBrush("BrandTextMutedBrush");
            detail.FontSize = 11;
            // Long details are cut with an ellipsis instead of wrapping, so each detail stays on
            // one line.
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            return panel;
        }

        static Control BuildCaption()
        {
            var caption = new TextBlock();
            caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
            return caption;
        }
}
