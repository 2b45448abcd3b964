/*
 * Builds row layouts in code for the main window's lists. Each method returns a new control tree
 * whose text and check state bind by path to properties of whatever DataContext the row receives.
 * Field rows and feature rows are wrapped in a Border carrying the "feature-row" class, so both
 * share one style. The selectable row returns a bare StackPanel instead. Colours come from
 * FindBrush by brush key.
 */
using Talbevia.Avalonia.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
#pragma warning disable CS0618
using Avalonia.Media.Imaging;
#pragma warning restore CS0618

namespace Talbevia.Avalonia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Binding paths resolve against the row's DataContext at runtime, so renaming Label or CountLabel
    /// on the item type is not caught by the compiler.
    /// </summary>
    private Control BuildFieldRow()
    {
        // The label sits in the star column and trims with an ellipsis, so a long label gives up
        // space instead of pushing the count out of view.
        var label = new TextBlock
        {
            Foreground = FindBrush("BrandTextBrush"),
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var value = new TextBlock();
        // Column 1 is the Auto column, so the count keeps its natural width at the right edge.
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("CountLabel"));
        value.Classes.Add("field-value");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        grid.Children.Add(label);
        grid.Children.Add(value);

        var border = new Border { Child = grid };
        // BuildFeatureRow adds the same class, so both row kinds pick up the same border styling.
        border.Classes.Add("feature-row");
        return border;
    }

    private Control BuildFeatureRow()
    {
        var title = new TextBlock
        {
            Foreground = FindBrush("BrandTextBrush"),
            FontWeight = FontWeight.SemiBold
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        // Unlike the label above, the description wraps rather than trims, so its full text is
        // shown across as many lines as it needs.
        var description = new TextBlock
        {
            Foreground = FindBrush("BrandTextMutedBrush"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(title);
        stack.Children.Add(description);

        var border = new Border { Child = stack };
        border.Classes.Add("feature-row");
        return border;
    }

    private Control BuildSelectableFieldRow()
    {
        var checkBox = new CheckBox
        {
            Foreground = FindBrush("BrandTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(checkBox, 0);
        // TwoWay makes ticking the box write IsSelected back to the bound item rather than only
        // reflect it.
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });

        var label = new TextBlock
        {
            Foreground = FindBrush("BrandTextBrush"),
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("ResponseColumn"));

        var value = new TextBlock();
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding("ScoreLabel"));
        value.Classes.Add("field-value");

        // The check box and the score take their natural widths, and the column name gets the
        // remaining space.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        grid.Children.Add(checkBox);
        grid.Children.Add(label);
        grid.Children.Add(value);

        // The summary trims instead of wrapping, which keeps each selectable row at two lines of
        // text.
        var detail = new TextBlock
        {
            Foreground = FindBrush("BrandTextMutedBrush"),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Summary"));

        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(grid);
        stack.Children.Add(detail);
        // No Border is added here, so "feature-row" styling does not apply to this row.
        return stack;
    }

    private static Panel CreateWrapItemsPanel() => new WrapPanel();
}
