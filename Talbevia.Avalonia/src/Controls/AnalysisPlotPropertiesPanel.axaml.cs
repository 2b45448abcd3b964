/*
 * Code-behind for a user control that builds its visual content by loading the XAML markup
 * associated with its type when it is constructed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Logging;
using Avalonia.Markup.Xaml;

namespace Talbevia.Avalonia.Controls;

public sealed partial class AnalysisPlotPropertiesPanel : UserControl
{
    public AnalysisPlotPropertiesPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Silences the trimming analyzer warning raised by the dynamic XAML loader call below.
    /// </summary>
    [SuppressMessage("Trimming", "IL2026:Using member 'Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(Object)'", Justification = "Dynamic loader is used in dynamic scenario.")]
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
