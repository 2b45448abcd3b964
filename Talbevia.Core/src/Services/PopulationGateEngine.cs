/*
 * Assigns each row, given as a table or as string dictionaries, to at most one population by
 * testing it against feature gates sorted by priority and then by input position. For every gate,
 * each row gets five gate columns (match flag, label, color, source, version) named from the
 * gate's output column, so every membership stays visible. Among the gates whose source filter
 * matches and whose Contains accepts the row's x/y pair, the last one in sorted order supplies the
 * assignment label and color. Rows no gate contains get an unassigned or outside-source label
 * instead. Both overloads share the ordering, column-name and label helpers and run the same
 * per-row logic.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Applies ordered feature gates as a reproducible post-table/post-model assignment step.
/// Individual gate memberships remain visible; lower-priority duplicates or unassigned rows never steal a cell label.
/// </summary>
public sealed class PopulationGateEngine
{
    /// <summary>
    /// Used when no gate sets a non-blank AssignmentColumn.
    /// </summary>
    private const string DefaultAssignmentColumn = "Population_Assignment";

    /// <summary>
    /// Returns the input table unchanged when no non-null gate is given. Columns are looked up once
    /// per gate and cached in a GateRuntime, so the row loop reads cached columns instead of
    /// finding each one by name.
    /// </summary>
    public AnalysisTable ApplyGates(AnalysisTable table, IEnumerable<PopulationGateDefinition> gates)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(gates);

        var orderedGates = OrderGates(gates);
        if (orderedGates.Count == 0) return table;

        string assignmentColumn = ResolveAssignmentColumn(orderedGates);
        var runtimes = new GateRuntime[orderedGates.Count];
        for (int g = 0; g < orderedGates.Count; g++)
        {
            PopulationGateDefinition gate = orderedGates[g].Gate;
            // A column that is not found is handled later: MatchesSource rejects a row when the
            // gate names a SourceColumn but no column was found, and a missing X or Y column makes
            // the row never count as inside.
            table.TryGetColumn(gate.SourceColumn, out TableColumn? sourceColumn);
            table.TryGetColumn(gate.XColumn, out TableColumn? xColumn);
            table.TryGetColumn(gate.YColumn, out TableColumn? yColumn);
            runtimes[g] = new GateRuntime(gate, sourceColumn, xColumn, yColumn, table.RowCount);
        }

        var assignments = new string[table.RowCount];
        var colors = new string[table.RowCount];
        var populationVersions = new string[table.RowCount];
        for (int rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            bool eligibleRow = false;
            string assigned = string.Empty;
            string assignedColor = string.Empty;
            // These start from the first sorted gate and are replaced by each later gate whose
            // source matches and has a non-blank label, so the last matching gate's labels win.
            string outsideSourceLabel = orderedGates[0].Gate.OutsideSourceLabel;
            string unassignedSourceLabel = orderedGates[0].Gate.UnassignedSourceLabel;
            foreach (GateRuntime runtime in runtimes)
            {
                PopulationGateDefinition gate = runtime.Gate;
                bool sourceMatch = MatchesSource(runtime.SourceColumn, rowIndex, gate);
                eligibleRow |= sourceMatch;
                if (sourceMatch)
                {
                    outsideSourceLabel = FirstNonBlank(gate.OutsideSourceLabel, outsideSourceLabel);
                    unassignedSourceLabel = FirstNonBlank(gate.UnassignedSourceLabel, unassignedSourceLabel);
                }
                // A row is inside only when the source matches, both axis columns exist, both
                // values read as doubles and the gate contains the point.
                bool inside = sourceMatch &&
                    runtime.XColumn != null &&
                    runtime.YColumn != null &&
                    runtime.XColumn.TryGetDouble(rowIndex, out double x) &&
                    runtime.YColumn.TryGetDouble(rowIndex, out double y) &&
                    gate.Contains(x, y);
                runtime.Matches[rowIndex] = inside ? "true" : "false";
                runtime.Labels[rowIndex] = gate.Name;
                runtime.Colors[rowIndex] = gate.ColorHex;
                runtime.Sources[rowIndex] = FirstNonBlank(gate.SourceName, gate.SourceColumn, "All cells");
                runtime.Versions[rowIndex] = gate.Version;
                // Later gates overwrite earlier ones. For example, if gate A has Priority 1, gate
                // B has Priority 2 and both contain the row, B is applied last and the row is
                // labelled B.
                if (inside)
                {
                    assigned = gate.Name;
                    assignedColor = gate.ColorHex;
                }
            }

            // Example: a gate whose SourceValue is "Tumor". A Tumor row outside the gate gets the
            // unassigned label, or "Other" if that label is blank. A "Normal" row gets the outside
            // label, or "Outside source".
            if (string.IsNullOrWhiteSpace(assigned))
            {
                // The source provides the modelled denominator. Rows outside that source are explicitly diagnostic and never enter a population summary.
                assigned = eligibleRow ? FirstNonBlank(unassignedSourceLabel, "Other") : FirstNonBlank(outsideSourceLabel, "Outside source");
            }
            assignments[rowIndex] = assigned;
            // Stays empty for rows that only received a fallback label.
            colors[rowIndex] = assignedColor;
            // Every row gets the Version of the last gate in sorted order, not that of the gate
            // that assigned it.
            populationVersions[rowIndex] = orderedGates[^1].Gate.Version;
        }

        // Capacity is five columns per gate plus the three assignment columns.
        var newColumns = new List<TableColumn>(runtimes.Length * 5 + 3);
        foreach (GateRuntime runtime in runtimes)
        {
            string output = runtime.Gate.GetOutputColumn();
            newColumns.Add(TableColumn.FromString(output, runtime.Matches));
            newColumns.Add(TableColumn.FromString(output + "_Label", runtime.Labels));
            newColumns.Add(TableColumn.FromString(output + "_Color", runtime.Colors));
            newColumns.Add(TableColumn.FromString(output + "_Source", runtime.Sources));
            newColumns.Add(TableColumn.FromString(output + "_Version", runtime.Versions));
        }
        newColumns.Add(TableColumn.FromString(assignmentColumn, assignments));
        newColumns.Add(TableColumn.FromString(assignmentColumn + "_Color", colors));
        newColumns.Add(TableColumn.FromString(assignmentColumn + "_Version", populationVersions));
        return table.WithColumns(newColumns.ToArray());
    }

    /// <summary>
    /// Writes go to the RowValues.MutableCopy of each row, while source and axis values are read
    /// from the original row. An empty gate list still returns copies.
    /// </summary>
    public IReadOnlyList<Dictionary<string, string>> ApplyGates(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        IEnumerable<PopulationGateDefinition> gates)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(gates);
        var orderedGates = OrderGates(gates);
        if (orderedGates.Count == 0)
        {
            var copiedRows = new List<Dictionary<string, string>>();
            foreach (var source in rows) copiedRows.Add(RowValues.MutableCopy(source));
            return copiedRows;
        }

        string assignmentColumn = ResolveAssignmentColumn(orderedGates);
        var result = new List<Dictionary<string, string>>();
        foreach (var source in rows)
        {
            var mutable = RowValues.MutableCopy(source);
            bool eligibleRow = false;
            string assigned = string.Empty;
            string assignedColor = string.Empty;
            string outsideSourceLabel = orderedGates[0].Gate.OutsideSourceLabel;
            string unassignedSourceLabel = orderedGates[0].Gate.UnassignedSourceLabel;
            foreach (var orderedGate in orderedGates)
            {
                PopulationGateDefinition gate = orderedGate.Gate;
                string outputColumn = gate.GetOutputColumn();
                bool sourceMatch = MatchesSource(source, gate);
                eligibleRow |= sourceMatch;
                if (sourceMatch)
                {
                    outsideSourceLabel = FirstNonBlank(gate.OutsideSourceLabel, outsideSourceLabel);
                    unassignedSourceLabel = FirstNonBlank(gate.UnassignedSourceLabel, unassignedSourceLabel);
                }
                bool inside = sourceMatch &&
                    RowValues.TryGetDouble(source, gate.XColumn, out double x) &&
                    RowValues.TryGetDouble(source, gate.YColumn, out double y) &&
                    gate.Contains(x, y);
                // Dictionary indexer writes replace any existing key. So if two gates share an
                // output column, the later gate's values are the ones that remain.
                mutable[outputColumn] = inside ? "true" : "false";
                mutable[outputColumn + "_Label"] = gate.Name;
                mutable[outputColumn + "_Color"] = gate.ColorHex;
                mutable[outputColumn + "_Source"] = FirstNonBlank(gate.SourceName, gate.SourceColumn, "All cells");
                mutable[outputColumn + "_Version"] = gate.Version;
                if (inside)
                {
                    assigned = gate.Name;
                    assignedColor = gate.ColorHex;
                }
            }
            if (string.IsNullOrWhiteSpace(assigned))
            {
                // The source provides the modelled denominator. Rows outside that source are explicitly diagnostic and never enter a population summary.
                assigned = eligibleRow ? FirstNonBlank(unassignedSourceLabel, "Other") : FirstNonBlank(outsideSourceLabel, "Outside source");
            }
            mutable[assignmentColumn] = assigned;
            mutable[assignmentColumn + "_Color"] = assignedColor;
            mutable[assignmentColumn + "_Version"] = orderedGates[^1].Gate.Version;
            result.Add(mutable);
        }
        return result;
    }

    /// <summary>
    /// Null gates are skipped but still use up an index, so ties keep the original input position.
    /// List.Sort is not stable, which is why the index comparison is needed. Example: gates at
    /// positions 0 and 2 with equal Priority keep that order.
    /// </summary>
    private static List<OrderedGate> OrderGates(IEnumerable<PopulationGateDefinition> gates)
    {
        var ordered = new List<OrderedGate>();
        int index = 0;
        foreach (PopulationGateDefinition? gate in gates)
        {
            if (gate != null) ordered.Add(new OrderedGate(gate, index));
            index++;
        }
        ordered.Sort(static (left, right) =>
        {
            int priority = left.Gate.Priority.CompareTo(right.Gate.Priority);
            return priority != 0 ? priority : left.Index.CompareTo(right.Index);
        });
        return ordered;
    }

    /// <summary>
    /// The name comes from the first gate in sorted order with a non-blank AssignmentColumn,
    /// trimmed.
    /// </summary>
    private static string ResolveAssignmentColumn(IReadOnlyList<OrderedGate> gates)
    {
        foreach (var gate in gates)
        {
            if (!string.IsNullOrWhiteSpace(gate.Gate.AssignmentColumn)) return gate.Gate.AssignmentColumn.Trim();
        }
        return DefaultAssignmentColumn;
    }

    /// <summary>
    /// A gate with no SourceColumn accepts every row. If the named column was not found, no row
    /// matches. A blank SourceValue accepts any non-blank cell. Otherwise the trimmed values are
    /// compared without regard to case, so " tumor" matches "Tumor".
    /// </summary>
    private static bool MatchesSource(TableColumn? sourceColumn, int rowIndex, PopulationGateDefinition gate)
    {
        if (string.IsNullOrWhiteSpace(gate.SourceColumn)) return true;
        if (sourceColumn == null) return false;
        string value = sourceColumn.GetString(rowIndex);
        if (string.IsNullOrWhiteSpace(gate.SourceValue)) return !string.IsNullOrWhiteSpace(value);
        return string.Equals(value?.Trim(), gate.SourceValue.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Follows the same rules as the table version. A row without the source key never matches.
    /// </summary>
    private static bool MatchesSource(IReadOnlyDictionary<string, string> row, PopulationGateDefinition gate)
    {
        if (string.IsNullOrWhiteSpace(gate.SourceColumn)) return true;
        if (!RowValues.TryGetString(row, gate.SourceColumn, out string value)) return false;
        if (string.IsNullOrWhiteSpace(gate.SourceValue)) return !string.IsNullOrWhiteSpace(value);
        return string.Equals(value?.Trim(), gate.SourceValue.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string. Example: (" ", null, "All
    /// cells") gives "All cells".
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
    {
        foreach (string? value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value!.Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Index is the gate's position in the input sequence, with null entries counted.
    /// </summary>
    private readonly record struct OrderedGate(PopulationGateDefinition Gate, int Index);

    /// <summary>
    /// Holds one gate's resolved columns and its output buffers, with one slot per row. The buffers
    /// are filled during the row loop and then turned into the five gate columns.
    /// </summary>
    private sealed class GateRuntime(
        PopulationGateDefinition gate,
        TableColumn? sourceColumn,
        TableColumn? xColumn,
        TableColumn? yColumn,
        int rowCount)
    {
        public PopulationGateDefinition Gate { get; } = gate;
        public TableColumn? SourceColumn { get; } = sourceColumn;
        public TableColumn? XColumn { get; } = xColumn;
        public TableColumn? YColumn { get; } = yColumn;
        public string[] Matches { get; } = new string[rowCount];
        public string[] Labels { get; } = new string[rowCount];
        public string[] Colors { get; } = new string[rowCount];
        public string[] Sources { get; } = new string[rowCount];
        public string[] Versions { get; } = new string[rowCount];
    }
}
