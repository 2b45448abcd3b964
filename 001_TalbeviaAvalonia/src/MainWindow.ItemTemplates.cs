using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;

namespace Talbevia.Avalonia;

public partial class MainWindow
{
    /// <summary>
    /// Puts the item templates and panels built in code on the item controls of MainWindow.axaml
    /// that show those items.
    /// </summary>
    private void ApplyItemTemplates()
    {
        NavigationList.ItemTemplate = Template(BuildItemTemplate);

        // Legends of PlotLegendItemViewModel.
        foreach (var legend in new[] { HealthScatterLegendList, HealthGateScatterLegendList, PopulationScatterLegendList, DensityDistributionLegendList })
        {
            legend.ItemTemplate = LegendItemTemplate;
            legend.ItemsPanel = LegendItemsPanel;
        }

        HealthGateScatterFacetList.ItemTemplate = Template(BuildHealthStepPlotPanel);
        HealthGateScatterFacetList.ItemsPanel = new FuncTemplate<Panel?>(BuildTwoColumnPanel);

        PlateWellList.ItemTemplate = Template(BuildWellToggle);
        PlateWellList.ItemsPanel = new FuncTemplate<Panel?>(BuildWellGridPanel);
        PlateMapLegendList.ItemTemplate = Template(BuildLegendChip);
        PlateMapLegendList.ItemsPanel = new FuncTemplate<Panel?>(BuildLegendPanel);
        MetadataQaList.ItemTemplate = Template(BuildFieldRow);
        FeatureGroupList.ItemTemplate = Template(BuildDescribedFeatureRow);

        SelectedCellList.ItemTemplate = Template(BuildLegendEntry);
        AdvancedGatingList.ItemTemplate = Template(BuildLegendEntry);

        DensityWellList.ItemTemplate = Template(BuildWellTile);
        DensityWellList.ItemsPanel = DensitySeriesItemsPanelTemplate;
        DensityBarFacetList.ItemTemplate = Template(BuildDensityGroup);
        DensityBarFacetList.ItemsPanel = new FuncTemplate<Panel?>(BuildTwoColumnPanel);

        DoseResponseFeatureList.ItemTemplate = Template(BuildSelectableFieldRow);

        PredictionClassRoleList.ItemTemplate = Template(BuildPredictionClassRow);
        PredictionFeatureGroupList.ItemTemplate = Template(BuildPredictionSelectionPanel);
        PredictionSelectedFeatureList.ItemTemplate = Template(BuildPredictionFeatureText);
        PredictionClassMetricList.ItemTemplate = Template(BuildScoredFeatureRow);
    }

    /// <summary>
    /// Each item gets a fresh control from the builder; its bindings resolve against the item.
    /// </summary>
    private static FuncDataTemplate<object> Template(Func<Control> build) => new((_, _) => build());

    /// <summary>
    /// An App brush by key, or the fallback when the key is missing.
    /// </summary>
    private static IBrush Theme(string key, IBrush fallback) => FindBrush(key) ?? fallback;
}
