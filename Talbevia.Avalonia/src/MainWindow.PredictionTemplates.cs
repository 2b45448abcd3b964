/*
 * Builds, in code, the controls for the main window's prediction section. These are a title line,
 * a class row that pairs a label with a role picker, a plain feature-name text, and a bordered
 * selection panel with All and Clear buttons above a checklist of features. Each method returns a
 * new control that sets no DataContext of its own. All of its text, items, commands and visibility
 * come from named bindings, which resolve against whatever context the caller or an items template
 * gives it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Talbevia.Avalonia.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;

namespace Talbevia.Avalonia;

public partial class MainWindow
{
    private TextBlock BuildPredictionTitleText()
    {
        // The path runs through PredictionSelectionPanel, so this text expects the parent context
        // that holds that panel, not the panel itself.
        var title = new TextBlock
        {
            [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("PredictionSelectionPanel.Title"),
        };
        return title;
    }

    private Grid BuildPredictionClassRow()
    {
        // The label takes the remaining width in the star column, and the picker sizes to its
        // content in the Auto column.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 2, 0, 2),
        };
        row.Children.Add(new TextBlock
        {
            [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("ClassLabel"),
            [global::Avalonia.Controls.TextBlock.ForegroundProperty] = ThemeBrush("BrandTextBrush",
                Brushes.DeepSkyBlue),
            VerticalAlignment = VerticalAlignment.Center,
        }.SetGridColumn(0));
        // Picking a role writes it back to SelectedRole.
        row.Children.Add(new ComboBox
        {
            MinWidth = 170,
            [!ItemsControl.ItemsSourceProperty] = new global::Avalonia.Data.Binding("RoleOptions"),
            [!global::Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty] = new global::Avalonia.Data.Binding("SelectedRole") { Mode = global::Avalonia.Data.BindingMode.TwoWay },
            [ToolTip.TipProperty] = "Train 0, Train 1, and later values disclose the model class index. Score-only controls stay in the dataset and are scored after training.",
        }.SetGridColumn(1));
        return row;
    }

    private TextBlock BuildPredictionFeatureText()
    {
        // An empty Binding binds Text to the DataContext itself, so this suits items that are
        // plain values such as strings. Long names are cut with an ellipsis.
        var feature = new TextBlock
        {
            TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
            Margin = new global::Avalonia.Thickness(0, 2, 0, 2),
            [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding(),
            [global::Avalonia.Controls.TextBlock.ForegroundProperty] = ThemeBrush("BrandTextBrush",
                Brushes.DeepSkyBlue),
        };
        return feature;
    }

    private Border BuildPredictionSelectionPanel()
    {
        // This is the header row: the label fills the star column and the two buttons size to
        // their content.
        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 6,
        };
        buttons.Children.Add(new TextBlock
        {
            Classes = { "section-title" },
            VerticalAlignment = VerticalAlignment.Center,
            [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Label"),
        }.SetGridColumn(0));
        // Both buttons bind their commands by name against the panel's context, not against a
        // single feature item.
        buttons.Children.Add(new Button { Content = "All", Padding = new Thickness(8, 3),
            [!global::Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Data.Binding("SelectAllCommand") }.SetGridColumn(1));
        buttons.Children.Add(new Button { Content = "Clear", Padding = new Thickness(8, 3),
            [!global::Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Data.Binding("ClearCommand") }.SetGridColumn(2));

        // Each item in Features is expected to be a PredictionFeatureOptionViewModel. The template
        // lambda ignores its arguments, because every value inside comes from bindings resolved
        // against the item as its DataContext.
        var optionsHost = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new global::Avalonia.Data.Binding("Features"),
            ItemTemplate = new FuncDataTemplate<PredictionFeatureOptionViewModel>((_, _) =>
                new Grid().Also(grid =>
                {
                    grid.ColumnDefinitions = new ColumnDefinitions("Auto,*");
                    grid.Children.Add(new CheckBox().SetGridColumn(0).Also(checkBox =>
                    {
                        // TwoWay means that ticking the box writes IsSelected back to the item.
                        checkBox[!CheckBox.IsCheckedProperty] = new global::Avalonia.Data.Binding("IsSelected") { Mode = global::Avalonia.Data.BindingMode.TwoWay };
                        // The tooltip shows the item's DiagnosticSummary while hovering over the
                        // checkbox.
                        checkBox[!ToolTip.TipProperty] = new global::Avalonia.Data.Binding("DiagnosticSummary");
                    }));
                    grid.Children.Add(new TextBlock
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
                        Margin = new global::Avalonia.Thickness(6, 0, 0, 0),
                        [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("ColumnName"),
                        [global::Avalonia.Controls.TextBlock.ForegroundProperty] = ThemeBrush("BrandTextBrush",
                Brushes.DeepSkyBlue),
                    }.SetGridColumn(1));
                })),
        };

        var panel = new StackPanel
        {
            Spacing = 5,
            Children =
            {
                buttons,
                optionsHost,
            },
        };

        // Visibility is bound to IsVisible on the context, so the header buttons and the checklist
        // show or hide together.
        return new Border
        {
            [!Visual.IsVisibleProperty] = new global::Avalonia.Data.Binding("IsVisible"),
            Margin = new Thickness(0, 0, 0, 6),
            Classes = { "output-box" },
            Child = panel,
        };
    }

}
