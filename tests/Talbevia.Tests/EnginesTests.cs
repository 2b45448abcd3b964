/*
 * Unit tests for core engines and services fed with small in-memory tables: the rectangular gate,
 * density QC categories, threshold calls, inference of hierarchy levels and column roles, and the
 * proposed well aggregation. Table builds an AnalysisTable from a header array and string rows,
 * mapping each column to the row value at the same index, and Values reads one column back as one
 * nullable string per row so each expectation is a plain array.
 */
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using Xunit;

namespace Talbevia.Tests;

public sealed class EnginesTests
{
    /// <summary>
    /// Each row needs at least as many items as there are columns; empty strings are stored as cell
    /// values here, unlike the LibraryServicesTests helper.
    /// </summary>
    private static AnalysisTable Table(string[] columns, params string[][] rows) =>
        new(columns, rows
            .Select(row => (IReadOnlyDictionary<string, string>)columns
                .Select((column, index) => (column, row[index]))
                .ToDictionary(item => item.column, item => item.Item2))
            .ToArray());

    /// <summary>
    /// Rows where TryGetString fails come back as null, so a missing cell shows in the expected
    /// array as null.
    /// </summary>
    private static string?[] Values(AnalysisTable table, string column) =>
        Enumerable.Range(0, table.RowCount)
            .Select(row => table.TryGetString(row, column, out var value) ? value : null)
            .ToArray();

    [Fact]
    public void RectangularGate_IncludesRowsOnItsBounds_AndKeepsEarlierExclusions()
    {
        var table = Table(
            ["Area", "Intensity", "IncludeInAnalysis"],
            ["1", "10", "true"],     // lower corner
            ["3", "20", "true"],     // upper corner
            ["3.01", "15", "true"],  // just past XMaximum
            ["2", "", "true"],       // no Y value
            ["2", "15", "false"]);   // excluded by an earlier gate
        var gate = new GateDefinition
        {
            OutputColumn = "Population_NuclearGate",
            PopulationLabel = "Keep",
            OutsideLabel = "Outside",
            XColumn = "Area",
            YColumn = "Intensity",
            XMinimum = 1, XMaximum = 3, YMinimum = 10, YMaximum = 20,
            UseLog10 = false,
            Version = "v7"
        };

        var gated = new GateEngine().ApplyRectangularGate(table, gate);

        Assert.Equal(5, gated.RowCount);
        // Both corners pass, so the bounds are inclusive; 3.01 and the row without a Y value fall
        // Outside; the earlier-excluded row is labelled Keep yet stays excluded, so the gate only
        // narrows IncludeInAnalysis.
        Assert.Equal(["Keep", "Keep", "Outside", "Outside", "Keep"], Values(gated, "Population_NuclearGate"));
        Assert.Equal(["true", "true", "false", "false", "false"], Values(gated, "IncludeInAnalysis"));
        Assert.All(Values(gated, "GateVersion"), version => Assert.Equal("v7", version));
    }

    /// <summary>
    /// With limits 10 and 20, both bounds are Acceptable, one below is Too sparse, one above Too
    /// dense, and a negative count is Ambiguous.
    /// </summary>
    [Theory]
    [InlineData(-1, "Ambiguous")]
    [InlineData(9, "Too sparse")]
    [InlineData(10, "Acceptable")]
    [InlineData(20, "Acceptable")]
    [InlineData(21, "Too dense")]
    public void DensityQc_CategorizesCellCountsAtEachBoundary(int cellCount, string expected)
    {
        var rule = new DensityQcRule { MinimumCellCount = 10, MaximumCellCount = 20 };

        Assert.Equal(expected, new DensityQcEngine().CategorizeCellCount(cellCount, rule));
    }

    [Fact]
    public void Thresholds_TableForm_AddsCallAndProvenanceColumns()
    {
        var table = Table(["CD4"], ["0.4"], ["0.5"], [""]);
        var threshold = new ThresholdDefinition
        {
            MarkerName = "CD4",
            SourceColumn = "CD4",
            OutputColumn = "CD4_Positive",
            Threshold = 0.5,
            Direction = ThresholdDirection.GreaterThanOrEqual,
            Version = "2"
        };

        var result = new ThresholdEngine().ApplyThresholds(table, [threshold]);

        // Under GreaterThanOrEqual at 0.5, 0.4 gives 0 and 0.5 gives 1, and the empty cell also
        // gives 0 rather than a blank; threshold and version are copied onto every row, that one
        // included.
        Assert.Equal(["0", "1", "0"], Values(result, "CD4_Positive"));
        Assert.Equal(["0.5", "0.5", "0.5"], Values(result, "CD4_Positive_Threshold"));
        Assert.Equal(["2", "2", "2"], Values(result, "CD4_Positive_ThresholdVersion"));
    }

    [Fact]
    public void HierarchyInference_FindsLevelsAndColumnRoles()
    {
        var table = Table(
            ["Talbevia_Plate", "Talbevia_Well", "Talbevia_FOV", "Nuclei Area", "Drug", "IncludeInAnalysis", "Population_Assignment", "Population_Assignment_Version", "Cell Shape"],
            ["P1", "A01", "1", "100", "DMSO", "true", "Healthy", "1", "round"],
            ["P1", "A01", "1", "120", "DMSO", "false", "Debris", "1", "flat"],
            ["P1", "B01", "1", "90", "Taxol", "true", "Healthy", "1", "round"]);
        var settings = new AnalysisSettings { PopulationGates = [new PopulationGateDefinition { Name = "Healthy" }] };

        var hierarchy = new DataHierarchyInferenceService().Infer(table, settings);

        Assert.Equal(["Talbevia_Plate"], hierarchy.GetIdentityColumns(DatasetHierarchyLevel.Plate));
        Assert.Equal(["Talbevia_Plate", "Talbevia_Well"], hierarchy.GetIdentityColumns(DatasetHierarchyLevel.Well));
        Assert.Equal(["Talbevia_Plate", "Talbevia_Well", "Talbevia_FOV"], hierarchy.GetIdentityColumns(DatasetHierarchyLevel.FieldOfView));
        // In this data Drug is constant within each well and Cell Shape varies within A01; the
        // expected roles put Drug at well level as metadata, Cell Shape as a lower-level
        // identifier, the true/false column as a binary indicator and the _Version column as
        // technical.
        var roles = hierarchy.Columns.ToDictionary(column => column.Name);
        Assert.Equal((DataColumnRole.Identity, DatasetHierarchyLevel.FieldOfView), (roles["Talbevia_FOV"].Role, roles["Talbevia_FOV"].Level));
        Assert.Equal(DataColumnRole.Measurement, roles["Nuclei Area"].Role);
        Assert.Equal((DataColumnRole.Metadata, DatasetHierarchyLevel.Well), (roles["Drug"].Role, roles["Drug"].Level));
        Assert.Equal(DataColumnRole.BinaryIndicator, roles["IncludeInAnalysis"].Role);
        Assert.Equal(DataColumnRole.PopulationCategory, roles["Population_Assignment"].Role);
        Assert.Equal(DataColumnRole.Technical, roles["Population_Assignment_Version"].Role);
        Assert.Equal(DataColumnRole.LowerLevelIdentifier, roles["Cell Shape"].Role);
    }

    [Fact]
    public void ProposedWellAggregation_GroupsByWell_DropsDebris_AndAggregates()
    {
        var table = Table(
            ["Talbevia_Plate", "Talbevia_Well", "Nuclei Area", "Drug", "Population_Assignment"],
            ["P1", "A01", "100", "DMSO", "Healthy"],
            ["P1", "A01", "300", "DMSO", "Debris"],
            ["P1", "A01", "120", "DMSO", "Mitotic"],
            ["P1", "B01", "90", "Taxol", "Healthy"]);
        var service = new AggregationService();

        // Expected: the Debris row is dropped, so A01 keeps 2 source rows with Nuclei Area mean
        // (100 + 120) / 2 = 110 and Healthy fraction 1 of 2 = 0.5, while B01's single Healthy row
        // gives 90 and 1; Drug is carried over as retained metadata.
        var plan = service.CreatePlan(table, DatasetHierarchyLevel.Well, new AnalysisSettings());
        var result = service.Aggregate(table, plan).Dataset.Table;

        Assert.Equal(["Talbevia_Plate", "Talbevia_Well"], plan.Definition.GroupingColumns);
        Assert.Equal(["Drug"], plan.Definition.RetainedMetadataColumns);
        Assert.Equal(["A01", "B01"], Values(result, "Talbevia_Well"));
        Assert.Equal(["DMSO", "Taxol"], Values(result, "Drug"));
        Assert.Equal(["2", "1"], Values(result, "SourceRowCount"));
        Assert.Equal(["110", "90"], Values(result, "Nuclei Area"));
        Assert.Equal(["0.5", "1"], Values(result, "Population_Assignment_Healthy_Fraction"));
    }
}
