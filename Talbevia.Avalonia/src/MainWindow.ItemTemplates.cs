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
        NavigationList.ItemTemplate = BuiltTemplate(BuildNavigationItem);

        // Legends of PlotLegendItemViewModel.
        foreach (var legend in new[] { HealthScatterLegendList, HealthGateScatterLegendList, PopulationScatterLegendList, DensityDistributionLegendList })
        {
            legend.ItemTemplate = LegendItemTemplate;
            legend.ItemsPanel = LegendItemsPanel;
        }

        HealthGateScatterFacetList.ItemTemplate = BuiltTemplate(BuildHealthStepPlotPanel);
        HealthGateScatterFacetList.ItemsPanel = new FuncTemplate<Panel?>(BuildTwoColumnPanel);

        PlateWellList.ItemTemplate = BuiltTemplate(BuildWellToggle);
        PlateWellList.ItemsPanel = new FuncTemplate<Panel?>(BuildWellGridPanel);
        PlateMapLegendList.ItemTemplate = BuiltTemplate(BuildLegendChip);
        PlateMapLegendList.ItemsPanel = new FuncTemplate<Panel?>(BuildLegendPanel);
        MetadataQaList.ItemTemplate = BuiltTemplate(BuildFieldRow);
        FeatureGroupList.ItemTemplate = BuiltTemplate(BuildDescribedFeatureRow);

        SelectedCellList.ItemTemplate = BuiltTemplate(BuildLegendEntry);
        AdvancedGatingList.ItemTemplate = BuiltTemplate(BuildLegendEntry);

        DensityWellList.ItemTemplate = BuiltTemplate(BuildWellTile);
        DensityWellList.ItemsPanel = DensityWellItemsPanelTemplate;
        DensityBarFacetList.ItemTemplate = BuiltTemplate(BuildDensityGroup);
        DensityBarFacetList.ItemsPanel = new FuncTemplate<Panel?>(BuildTwoColumnPanel);

        DoseResponseFeatureList.ItemTemplate = BuiltTemplate(BuildSelectableFieldRow);

        PredictionClassRoleList.ItemTemplate = BuiltTemplate(BuildPredictionClassRow);
        PredictionFeatureGroupList.ItemTemplate = BuiltTemplate(BuildPredictionSelectionPanel);
        PredictionSelectedFeatureList.ItemTemplate = BuiltTemplate(BuildPredictionFeatureText);
        PredictionClassMetricList.ItemTemplate = BuiltTemplate(BuildClassMetricRow);
    }

    /// <summary>
    /// Each item gets a fresh control from the builder; its bindings resolve against the item.
    /// </summary>
    private static FuncDataTemplate<object> BuiltTemplate(Func<Control> build) => new((_, _) => build());

    /// <summary>
    /// An App brush by key, or the fallback when the key is missing.
    /// </summary>
    private static IBrush ThemeBrush(string key, IBrush fallback) => FindBrush(key) ?? fallback;
}
