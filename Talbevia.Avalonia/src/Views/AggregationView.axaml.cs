/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML markup.
 */
using Avalonia.Controls;

namespace Talbevia.Avalonia.Views;

public sealed partial class AggregationView : UserControl
{
    public AggregationView()
    {
        InitializeComponent();
    }
}
