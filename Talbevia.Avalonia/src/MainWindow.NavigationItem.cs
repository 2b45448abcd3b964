/*
 * Builds, in code, the control tree for one navigation row: a three-column grid holding a glyph
 * badge, a title and description stack, and a status indicator. All text, opacity and tooltips are
 * bindings without a source, so they resolve against the grid's inherited DataContext. Fixed
 * brushes come from window resources when the row is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Talbevia.Avalonia;

public partial class MainWindow : Window
{
	private Control BuildNavigationItem()
	{
		// The 32-pixel column fits the 28-pixel badge, the star column takes the remaining width,
		// and Auto sizes to the status glyph.
		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("32,*,Auto"),
			ColumnSpacing = 8
		};
		grid.Bind(Visual.OpacityProperty, new Binding("Opacity"));
		grid.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
		// Title is also the accessible name, and Tooltip doubles as help text for assistive tools.
		grid.Bind(AutomationProperties.NameProperty, new Binding("Title"));
		grid.Bind(AutomationProperties.HelpTextProperty, new Binding("Tooltip"));

		var badge = new Border
		{
			Width = 28,
			Height = 28,
			CornerRadius = new CornerRadius(6),
			Background = this.FindResource("BrandSurfaceAltBrush") as IBrush,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(badge, 0);

		var glyph = new TextBlock
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			FontSize = 12,
			FontWeight = FontWeight.Bold,
			Foreground = this.FindResource("BrandTextBrush") as IBrush
		};
		glyph.Bind(TextBlock.TextProperty, new Binding("Glyph"));
		badge.Child = glyph;
		grid.Children.Add(badge);

		var labels = new StackPanel
		{
			Spacing = 1,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(labels, 1);
		// When ShowLabels is false the whole stack leaves layout, so only badge and status remain
		// visible.
		labels.Bind(Visual.IsVisibleProperty, new Binding("ShowLabels"));

		var title = new TextBlock
		{
			FontWeight = FontWeight.SemiBold,
			Foreground = this.FindResource("BrandTextBrush") as IBrush
		};
		title.Bind(TextBlock.TextProperty, new Binding("Title"));
		labels.Children.Add(title);

		var detail = new TextBlock
		{
			FontSize = 10,
			Foreground = this.FindResource("BrandTextMutedBrush") as IBrush,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		detail.Bind(TextBlock.TextProperty, new Binding("DisplayDescription"));
		labels.Children.Add(detail);
		grid.Children.Add(labels);

		var value = new TextBlock
		{
			FontSize = 13,
			FontWeight = FontWeight.Bold,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(value, 2);
		value.Bind(TextBlock.TextProperty, new Binding("StatusGlyph"));
		// Unlike the other text, this colour is bound per item rather than taken from resources.
		value.Bind(TextBlock.ForegroundProperty, new Binding("IndicatorBrush"));
		// Over the value, this tooltip shows Status in place of the row's Tooltip.
		value.Bind(ToolTip.TipProperty, new Binding("Status"));
		grid.Children.Add(value);

		return grid;
	}
}
