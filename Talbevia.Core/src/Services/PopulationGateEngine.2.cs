/*
 * Annotates table rows with population labels in two ways. PopulationGateEngine tests each row's
 * X/Y values against ordered gates and records per-gate membership plus one overall assignment.
 * PopulationRuleEngine runs named pipelines of categories whose rules compare numeric columns
 * against thresholds. Both engines start from RowValues.MutableCopy, read cells through RowValues
 * so column names match case-insensitively, and return the annotated dictionaries. The rule engine
 * writes every category into the same row dictionaries in order, so later categories and pipelines
 * see, and can overwrite, columns written by earlier ones.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public sealed class PopulationGateEngine
{
    /// <summary>
    /// Used as the overall assignment column only when no gate supplies a non-blank one.
    /// </summary>
    private const string DefaultAssignmentColumn = "Population_Assignment";

    /// <summary>
    /// Returns one output dictionary per input row, in input order. Gates are visited in ascending
    /// priority, and each gate that contains the row overwrites the assignment, so the last
    /// containing gate wins. For example, if gates A (priority 1) and B (priority 5) both contain a
    /// point, the assignment is B with B's colour.
    /// </summary>
    public IReadOnlyList<Dictionary<string, string>> ApplyGates(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        IEnumerable<PopulationGateDefinition> gates)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(gates);

        // Nulls are dropped before indexing, so Index is the position among non-null gates. It
        // breaks priority ties so equal-priority gates keep their input order: priorities [2, 1,
        // 1] are visited as second, third, first.
        var orderedGates = gates
            .Where(gate => gate is not null)
            .Select((gate, index) => new OrderedGate(gate, index))
            .OrderBy(item => item.Gate.Priority)
            .ThenBy(item => item.Index)
            .ToArray();

        // With no usable gates, rows pass through unannotated and no assignment column is added.
        if (orderedGates.Length == 0)
        {
            return rows.Select(RowValues.MutableCopy).ToArray();
        }

        // The first gate in order with a non-blank AssignmentColumn sets the column for all rows,
        // trimmed; later gates' settings are ignored.
        var assignmentColumn = FirstNonBlank(
            orderedGates.Select(item => item.Gate.AssignmentColumn),
            DefaultAssignmentColumn);
        var annotated = new List<Dictionary<string, string>>();
        foreach (var row in rows)
        {
            var output = RowValues.MutableCopy(row);
            var sourceMatched = false;
            var assignment = string.Empty;
            var assignedColor = string.Empty;
            // Fallback labels start from the first gate's values. Each gate whose source the row
            // matches replaces them with its own label when that label is non-blank, so the last
            // matching gate with a label decides.
            var outsideSourceLabel = orderedGates[0].Gate.OutsideSourceLabel;
            var unassignedSourceLabel = orderedGates[0].Gate.UnassignedSourceLabel;
            foreach (var item in orderedGates)
            {
                var gate = item.Gate;
                var outputColumn = gate.GetOutputColumn();
                var gateSourceMatched = MatchesSource(row, gate);
                // Records whether any gate's source matched, which later chooses between the
                // unassigned and the outside-source fallback label.
                sourceMatched |= gateSourceMatched;
                if (gateSourceMatched)
                {
                    outsideSourceLabel = FirstNonBlank([gate.OutsideSourceLabel, outsideSourceLabel]);
                    unassignedSourceLabel = FirstNonBlank([gate.UnassignedSourceLabel, unassignedSourceLabel]);
                }

                // A row is inside only if it matches the source and both coordinates parse as
                // numbers. A missing or unparsable coordinate counts as outside rather than
                // failing.
                var inside = gateSourceMatched &&
                    RowValues.TryGetDouble(row, gate.XColumn, out var x) &&
                    RowValues.TryGetDouble(row, gate.YColumn, out var y) &&
                    gate.Contains(x, y);

                // These five columns are written for every gate on every row, even when the row is
                // outside the gate's source. Gates sharing an output column overwrite each other,
                // with the later gate in order winning.
                output[outputColumn] = inside ? "true" : "false";
                output[outputColumn + "_Label"] = gate.Name;
                output[outputColumn + "_Color"] = gate.ColorHex;
                // The source description falls back from source name to source column to a fixed
                // text when both are blank.
                output[outputColumn + "_Source"] = FirstNonBlank([gate.SourceName, gate.SourceColumn, "All cells"]);
                output[outputColumn + "_Version"] = gate.Version;
                if (inside)
                {
                    assignment = gate.Name;
                    assignedColor = gate.ColorHex;
                }
            }

            // Fallback labels carry no colour, so assignedColor stays empty when no gate contains
            // the row.
            if (string.IsNullOrWhiteSpace(assignment))
            {
                assignment = sourceMatched
                    ? FirstNonBlank([unassignedSourceLabel, "Other"])
                    : FirstNonBlank([outsideSourceLabel, "Outside source"]);
            }

            output[assignmentColumn] = assignment;
            output[assignmentColumn + "_Color"] = assignedColor;
            // The version stamp comes from the last gate in priority order, whether or not that
            // gate matched.
            output[assignmentColumn + "_Version"] = orderedGates[^1].Gate.Version;
            annotated.Add(output);
        }

        return annotated;
    }

    /// <summary>
    /// A blank SourceColumn admits every row, and a row lacking the column is rejected. A blank
    /// SourceValue admits any non-blank value. Otherwise values are compared trimmed and
    /// case-insensitively, so " cd4 " matches "CD4".
    /// </summary>
    private static bool MatchesSource(IReadOnlyDictionary<string, string> row, PopulationGateDefinition gate)
    {
        if (string.IsNullOrWhiteSpace(gate.SourceColumn))
        {
            return true;
        }

        if (!RowValues.TryGetString(row, gate.SourceColumn, out var sourceValue))
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(gate.SourceValue)
            ? !string.IsNullOrWhiteSpace(sourceValue)
            : string.Equals(sourceValue?.Trim(), gate.SourceValue.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or else the fallback exactly as given.
    /// </summary>
    private static string FirstNonBlank(IEnumerable<string?> values, string fallback)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return fallback;
    }

    /// <summary>
    /// Form with an empty fallback, used where callers put their own fixed default as the last
    /// array element.
    /// </summary>
    private static string FirstNonBlank(params string?[] values) =>
        FirstNonBlank(values.AsEnumerable(), string.Empty);

    /// <summary>
    /// Pairs a gate with its position among non-null gates, for the stable tie-break in ApplyGates.
    /// </summary>
    private readonly record struct OrderedGate(PopulationGateDefinition Gate, int Index);
}

public sealed class PopulationRuleEngine
{
    /// <summary>
    /// RowValues.MutableCopy can return the caller's own dictionaries when they already use an
    /// ordinal case-insensitive comparer, and those rows are then annotated in place.
    /// </summary>
    public IReadOnlyList<Dictionary<string, string>> ApplyPipeline(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        PopulationRulePipelineDefinition pipeline)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(pipeline);

        var annotated = rows.Select(RowValues.MutableCopy).ToList();
        ApplyPipelineToRows(annotated, pipeline);
        return annotated;
    }

    public IReadOnlyList<Dictionary<string, string>> ApplyPipelines(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        IEnumerable<PopulationRulePipelineDefinition> pipelines)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(pipelines);

        var annotated = rows.Select(RowValues.MutableCopy).ToList();
        // Pipelines run in sequence over the same rows. A null pipeline throws only when reached,
        // after earlier pipelines have already written their columns.
        foreach (var pipeline in pipelines)
        {
            ArgumentNullException.ThrowIfNull(pipeline);
            ApplyPipelineToRows(annotated, pipeline);
        }

        return annotated;
    }

    private static void ApplyPipelineToRows(
        IReadOnlyList<Dictionary<string, string>> rows,
        PopulationRulePipelineDefinition pipeline)
    {
        // The name is checked before any category runs, since every category stamps it onto each
        // row.
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeline.Name);
        foreach (var category in pipeline.Categories)
        {
            ApplyCategory(rows, pipeline, category);
        }
    }

    private static void ApplyCategory(
        IReadOnlyList<Dictionary<string, string>> rows,
        PopulationRulePipelineDefinition pipeline,
        PopulationRuleCategoryDefinition category)
    {
        ArgumentNullException.ThrowIfNull(category);
        ArgumentException.ThrowIfNullOrWhiteSpace(category.Name);

        var outputColumn = category.GetOutputColumn();
        ArgumentException.ThrowIfNullOrWhiteSpace(outputColumn);
        // Every row gets all five columns. When no rule matches, the category's default label,
        // rule name and version are written instead.
        foreach (var row in rows)
        {
            var matchedRule = FindFirstMatch(row, category.Rules);
            row[outputColumn] = matchedRule?.Label ?? category.DefaultLabel;
            row[outputColumn + "_Rule"] = matchedRule?.Name ?? category.DefaultRuleName;
            row[outputColumn + "_RuleVersion"] = matchedRule?.Version ?? category.Version;
            row[outputColumn + "_Pipeline"] = pipeline.Name;
            row[outputColumn + "_PipelineVersion"] = pipeline.Version;
        }
    }

    /// <summary>
    /// Rules are tried in their listed order and the first match wins. A null rule throws only if
    /// every rule before it failed to match.
    /// </summary>
    private static PopulationRuleDefinition? FindFirstMatch(
        IReadOnlyDictionary<string, string> row,
        IEnumerable<PopulationRuleDefinition> rules)
    {
        foreach (var rule in rules)
        {
            ArgumentNullException.ThrowIfNull(rule);
            if (Matches(row, rule))
            {
                return rule;
            }
        }

        return null;
    }

    private static bool Matches(IReadOnlyDictionary<string, string> row, PopulationRuleDefinition rule)
    {
        // For a rule without conditions, MatchWhenNoConditions alone decides, which lets such a
        // rule act as a catch-all.
        if (rule.Conditions.Count == 0)
        {
            return rule.MatchWhenNoConditions;
        }

        // All and Any short-circuit, so later conditions, and the configuration checks inside
        // them, may never run for a given row.
        return rule.ConditionMode switch
        {
            PopulationRuleConditionMode.All => rule.Conditions.All(condition => Matches(row, condition)),
            PopulationRuleConditionMode.Any => rule.Conditions.Any(condition => Matches(row, condition)),
            _ => throw new ArgumentOutOfRangeException(nameof(rule.ConditionMode), rule.ConditionMode, "Unknown condition mode.")
        };
    }

    private static bool Matches(IReadOnlyDictionary<string, string> row, PopulationRuleCondition condition)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(condition.Column);
        // An absent or non-numeric cell is not an error; MatchMissing decides the result.
        if (!RowValues.TryGetDouble(row, condition.Column, out var rawValue))
        {
            return condition.MatchMissing;
        }

        var value = rawValue;
        // Under Log10 the thresholds are in log space: a value of 1000 becomes 3 and passes
        // GreaterThan 2.5. Zero or negative values fail every comparison, including NotEqual and
        // the Outside forms.
        if (condition.Transform == PopulationRuleValueTransform.Log10)
        {
            if (value <= 0)
            {
                return false;
            }

            value = Math.Log10(value);
        }

        // Thresholds are read only when a row reaches the comparison, so a condition lacking
        // Value, Minimum or Maximum throws on the first such row, not up front. Equal and NotEqual
        // use exact floating-point equality. With minimum 10 and maximum 20, a value of 10 is
        // outside under OutsideInclusive but not under OutsideExclusive.
        return condition.Comparison switch
        {
            PopulationRuleComparison.GreaterThan => value > RequireValue(condition),
            PopulationRuleComparison.GreaterThanOrEqual => value >= RequireValue(condition),
            PopulationRuleComparison.LessThan => value < RequireValue(condition),
            PopulationRuleComparison.LessThanOrEqual => value <= RequireValue(condition),
            PopulationRuleComparison.Equal => value == RequireValue(condition),
            PopulationRuleComparison.NotEqual => value != RequireValue(condition),
            PopulationRuleComparison.BetweenInclusive => value >= RequireMinimum(condition) && value <= RequireMaximum(condition),
            PopulationRuleComparison.BetweenExclusive => value > RequireMinimum(condition) && value < RequireMaximum(condition),
            PopulationRuleComparison.OutsideInclusive => value <= RequireMinimum(condition) || value >= RequireMaximum(condition),
            PopulationRuleComparison.OutsideExclusive => value < RequireMinimum(condition) || value > RequireMaximum(condition),
            _ => throw new ArgumentOutOfRangeException(nameof(condition.Comparison), condition.Comparison, "Unknown rule comparison.")
        };
    }

    private static double RequireValue(PopulationRuleCondition condition) =>
        condition.Value ?? throw new ArgumentException(
            $"Rule condition for column '{condition.Column}' requires a value.",
            nameof(condition));

    /// <summary>
    /// A minimum equal to the maximum is accepted; only a minimum above a present maximum throws.
    /// </summary>
    private static double RequireMinimum(PopulationRuleCondition condition)
    {
        var minimum = condition.Minimum ?? throw new ArgumentException(
            $"Rule condition for column '{condition.Column}' requires a minimum.",
            nameof(condition));
        if (condition.Maximum is { } maximum && minimum > maximum)
        {
            throw new ArgumentException(
                $"Rule condition for column '{condition.Column}' has a minimum greater than its maximum.",
                nameof(condition));
        }

        return minimum;
    }

    /// <summary>
    /// Between and Outside use short-circuiting &amp;&amp; and ||, so this may not run for a given
    /// row. A missing Maximum therefore surfaces only on rows whose value reaches the second test.
    /// </summary>
    private static double RequireMaximum(PopulationRuleCondition condition)
    {
        var maximum = condition.Maximum ?? throw new ArgumentException(
            $"Rule condition for column '{condition.Column}' requires a maximum.",
            nameof(condition));
        if (condition.Minimum is { } minimum && minimum > maximum)
        {
            throw new ArgumentException(
                $"Rule condition for column '{condition.Column}' has a minimum greater than its maximum.",
                nameof(condition));
        }

        return maximum;
    }
}
