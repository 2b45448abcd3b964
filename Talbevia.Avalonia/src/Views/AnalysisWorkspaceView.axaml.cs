using Avalonia.Controls;

namespace Talbevia.Avalonia.Views;

/// <summary>
/// Hosts the analysis workspace: a toolbar for adding blocks and a scrolling list of plot and note blocks.
/// </summary>
public sealed partial class AnalysisWorkspaceView : UserControl
{
    public AnalysisWorkspaceView()
    {
        // Builds the XAML-declared controls, whose bindings then resolve against DataContext.
        InitializeComponent();
    }
}
