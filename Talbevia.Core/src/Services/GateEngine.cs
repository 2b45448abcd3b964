using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Applies one rectangular gate: every row keeps its place and gets the gate's label in
/// OutputColumn, the gate version in GateVersion, and IncludeInAnalysis "true" only when it lies
/// inside the gate.
/// </summary>
public sealed class GateEngine
{
    private const string IncludeColumn = "IncludeInAnalysis";
    private const string VersionColumn = "GateVersion";

    /// <summary>
    /// Gates run one after another, so a row already marked excluded by an earlier gate stays
    /// excluded. A missing or non-numeric X or Y value counts as outside.
    /// </summary>
    public AnalysisTable ApplyRectangularGate(AnalysisTable table, GateDefinition gate)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(gate);

        table.TryGetColumn(gate.XColumn, out var xColumn);
        table.TryGetColumn(gate.YColumn, out var yColumn);
        table.TryGetColumn(IncludeColumn, out var previousInclude);

        var labels = new string?[table.RowCount];
        var included = new string?[table.RowCount];
        var versions = new string?[table.RowCount];
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            var inside = xColumn is not null
                && yColumn is not null
                && xColumn.TryGetDouble(rowIndex, out var x)
                && yColumn.TryGetDouble(rowIndex, out var y)
                && gate.Contains(x, y);
            var stillIncluded = previousInclude is null
                || string.Equals(previousInclude.GetString(rowIndex), "true", StringComparison.OrdinalIgnoreCase);
            labels[rowIndex] = inside ? gate.PopulationLabel : gate.OutsideLabel;
            included[rowIndex] = inside && stillIncluded ? "true" : "false";
            versions[rowIndex] = gate.Version;
        }

        return table.WithColumns(
            TableColumn.FromString(gate.OutputColumn, labels),
            TableColumn.FromString(IncludeColumn, included),
            TableColumn.FromString(VersionColumn, versions));
    }
}
