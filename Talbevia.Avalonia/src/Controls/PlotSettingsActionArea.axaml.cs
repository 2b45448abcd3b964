using Avalonia.Controls;

namespace Talbevia.Avalonia.Controls;

/// <summary>Plot settings as an action area (subset, panels and paging, export defaults).</summary>
public sealed partial class PlotSettingsActionArea : UserControl
{
    /// <summary>
    /// Loads the XAML; bindings are uncompiled, so DataContext property names are checked only at
    /// runtime.
    /// </summary>
    public PlotSettingsActionArea() => InitializeComponent();
}
