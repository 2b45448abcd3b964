/*
 * Supplies a shared items-panel template that lays out density-well items in a UniformGrid whose
 * column count is bound to the enclosing ItemsControl's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
namespace Talbevia.Avalonia;
public partial class MainWindow : Window
{
    /// <summary>
    /// The template is static, but each build runs this factory, so every ItemsControl gets its own
    /// panel and binding.
    /// </summary>
    private static readonly FuncTemplate<Panel?> DensityWellItemsPanelTemplate = new(() =>
    {
        var panel = new UniformGrid();
        // Columns follow DensityGridColumnCount on the nearest ItemsControl's data context.
        panel.Bind(UniformGrid.ColumnsProperty, new Binding("DataContext.DensityGridColumnCount")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        return panel;
    });
}
