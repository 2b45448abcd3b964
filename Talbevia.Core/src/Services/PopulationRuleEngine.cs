/*
 * Labels each row of a table or a list of keyed rows by running pipelines of categories, each
 * category taking the first of its ordered rules whose numeric conditions match. For every
 * category it writes five columns: the label, the rule name, the rule version, the pipeline name
 * and the pipeline version. The AnalysisTable path resolves condition columns once per category
 * and builds a new table with WithColumns. The dictionary path copies the rows once and then
 * writes into those copies. In both paths categories and pipelines run in sequence, so each
 * category sees the columns written by the ones before it.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Applies configured pipelines of row-level population rules to an <see cref="AnalysisTable"/>.
/// </summary>
public sealed class PopulationRuleEngine
{
    /// <summary>Applies one pipeline and returns a table containing its generated label columns.</summary>
    public AnalysisTable ApplyPipeline(AnalysisTable table, PopulationRulePipelineDefinition pipeline)
    {
        // Checked here so a null argument is reported before it is wrapped in the one-element
        // array passed to ApplyPipelines.
        ArgumentNullException.ThrowIfNull(pipeline);
        return ApplyPipelines(table, new[] { pipeline });
    }

    /// <summary>Applies multiple pipelines in order and returns a table containing all generated label columns.</summary>
    public AnalysisTable ApplyPipelines(
        AnalysisTable table,
        IEnumerable<PopulationRulePipelineDefinition> pipelines)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(pipelines);

        // Each category returns a table with its columns added, and that table becomes the input
        // for the next category and the next pipeline.
        var current = table;
        foreach (var pipeline in pipelines)
        {
            ArgumentNullException.ThrowIfNull(pipeline);
            // The name is checked before any category runs, so a blank pipeline name throws even
            // when the pipeline has no categories.
            ArgumentException.ThrowIfNullOrWhiteSpace(pipeline.Name);

            foreach (var category in pipeline.Categories)
                current = ApplyCategory(current, pipeline, category);
        }

        return current;
    }

    /// <summary>Applies a pipeline to keyed rows and returns updated copies of the input rows.</summary>
    public IReadOnlyList<Dictionary<string, string>> ApplyPipeline(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        PopulationRulePipelineDefinition pipeline)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(pipeline);

        // ApplyPipelineToRows writes its columns into the dictionaries in this list, which are
        // built by RowValues.MutableCopy rather than taken from the input sequence.
        var output = CopyRows(rows);
        ApplyPipelineToRows(output, pipeline);
        return output;
    }

    /// <summary>Applies multiple pipelines to keyed rows and returns updated copies of the input rows.</summary>
    public IReadOnlyList<Dictionary<string, string>> ApplyPipelines(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        IEnumerable<PopulationRulePipelineDefinition> pipelines)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(pipelines);

        var output = CopyRows(rows);
        // All pipelines write into the same list. If one throws, the call throws and nothing is
        // returned.
        foreach (var pipeline in pipelines)
        {
            ArgumentNullException.ThrowIfNull(pipeline);
            ApplyPipelineToRows(output, pipeline);
        }

        return output;
    }

    private static List<Dictionary<string, string>> CopyRows(
        IEnumerable<IReadOnlyDictionary<string, string>> rows)
    {
        var output = new List<Dictionary<string, string>>();
        foreach (var row in rows)
            output.Add(RowValues.MutableCopy(row));

        return output;
    }

    private static AnalysisTable ApplyCategory(
        AnalysisTable table,
        PopulationRulePipelineDefinition pipeline,
        PopulationRuleCategoryDefinition category)
    {
        ArgumentNullException.ThrowIfNull(category);
        ArgumentException.ThrowIfNullOrWhiteSpace(category.Name);

        // The other four column names are built by suffixing this name. For example, "Viability"
        // also produces "Viability_Rule", "Viability_RuleVersion", "Viability_Pipeline" and
        // "Viability_PipelineVersion".
        var outputColumn = category.GetOutputColumn();
        ArgumentException.ThrowIfNullOrWhiteSpace(outputColumn);

        // Column lookups happen once per category here, not once per row.
        var rules = ResolveRules(table, category.Rules);
        var labels = new string[table.RowCount];
        var ruleNames = new string[table.RowCount];
        var ruleVersions = new string[table.RowCount];
        var pipelineNames = new string[table.RowCount];
        var pipelineVersions = new string[table.RowCount];

        for (var row = 0; row < table.RowCount; row++)
        {
            var match = FindFirstMatch(row, rules);
            // When no rule matches, the row gets the category's DefaultLabel and DefaultRuleName,
            // and the category's Version serves as its rule version.
            labels[row] = match?.Label ?? category.DefaultLabel;
            ruleNames[row] = match?.Name ?? category.DefaultRuleName;
            ruleVersions[row] = match?.Version ?? category.Version;
            pipelineNames[row] = pipeline.Name;
            pipelineVersions[row] = pipeline.Version;
        }

        return table.WithColumns(
            TableColumn.FromString(outputColumn, labels),
            TableColumn.FromString(outputColumn + "_Rule", ruleNames),
            TableColumn.FromString(outputColumn + "_RuleVersion", ruleVersions),
            TableColumn.FromString(outputColumn + "_Pipeline", pipelineNames),
            TableColumn.FromString(outputColumn + "_PipelineVersion", pipelineVersions));
    }

    private static ResolvedRule[] ResolveRules(
        AnalysisTable table,
        IReadOnlyList<PopulationRuleDefinition> rules)
    {
        var resolved = new ResolvedRule[rules.Count];
        for (var ruleIndex = 0; ruleIndex < rules.Count; ruleIndex++)
        {
            // Null rules throw here before any row is evaluated. The dictionary path only finds a
            // null rule when a row reaches it in the loop.
            var rule = rules[ruleIndex]
                       ?? throw new ArgumentNullException(nameof(rules),
                           "Population rules cannot contain null entries.");
            var conditions = new ResolvedCondition[rule.Conditions.Count];
            for (var conditionIndex = 0; conditionIndex < rule.Conditions.Count; conditionIndex++)
            {
                var condition = rule.Conditions[conditionIndex];
                // The bool result is ignored. A column that is not found leaves Column null, and
                // Matches then treats every row as missing for that condition.
                table.TryGetColumn(condition.Column, out var column);
                conditions[conditionIndex] = new ResolvedCondition(condition, column);
            }

            resolved[ruleIndex] = new ResolvedRule(rule, conditions);
        }

        return resolved;
    }

    private static PopulationRuleDefinition? FindFirstMatch(
        int rowIndex,
        IReadOnlyList<ResolvedRule> rules)
    {
        // Rule order sets priority. The first matching rule wins, and later rules are never
        // evaluated for that row.
        foreach (var rule in rules)
        {
            if (Matches(rowIndex, rule))
                return rule.Definition;
        }

        return null;
    }

    private static bool Matches(int rowIndex, ResolvedRule rule)
    {
        // A rule with no conditions acts as a catch-all or a never-match, depending on
        // MatchWhenNoConditions.
        if (rule.Conditions.Count == 0)
            return rule.Definition.MatchWhenNoConditions;

        // All and Any stop at the first deciding condition. Conditions after that point are not
        // evaluated, so a missing threshold in them does not throw for that row.
        return rule.Definition.ConditionMode switch
        {
            PopulationRuleConditionMode.All =>
                rule.Conditions.All(condition => Matches(rowIndex, condition)),
            PopulationRuleConditionMode.Any =>
                rule.Conditions.Any(condition => Matches(rowIndex, condition)),
            _ => throw new ArgumentOutOfRangeException(
                nameof(rule.Definition.ConditionMode),
                rule.Definition.ConditionMode,
                "Unknown condition mode.")
        };
    }

    private static bool Matches(int rowIndex, ResolvedCondition resolvedCondition)
    {
        var condition = resolvedCondition.Definition;
        // The column name is only checked when this condition is actually evaluated for a row.
        ArgumentException.ThrowIfNullOrWhiteSpace(condition.Column);

        // An absent column or a value that TryGetDouble cannot read yields MatchMissing, and no
        // transform or comparison is applied.
        if (resolvedCondition.Column is null ||
            !resolvedCondition.Column.TryGetDouble(rowIndex, out var value))
            return condition.MatchMissing;

        if (condition.Transform == PopulationRuleValueTransform.Log10)
        {
            // Log10 needs a positive input, so 0 or a negative value returns false whatever
            // MatchMissing says. A value of 100 becomes 2 and is compared against the thresholds
            // in log units.
            if (value <= 0)
                return false;

            value = Math.Log10(value);
        }

        return Compare(value, condition);
    }

    private static void ApplyPipelineToRows(
        IReadOnlyList<Dictionary<string, string>> rows,
        PopulationRulePipelineDefinition pipeline)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeline.Name);

        foreach (var category in pipeline.Categories)
            ApplyCategory(rows, pipeline, category);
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

        foreach (var row in rows)
        {
            // Rules are evaluated again for every row by column name, with no resolution step.
            var match = FindFirstMatch(row, category.Rules);
            // Assigning by key replaces any value the row already has under these names, including
            // values written by an earlier pipeline with the same output column.
            row[outputColumn] = match?.Label ?? category.DefaultLabel;
            row[outputColumn + "_Rule"] = match?.Name ?? category.DefaultRuleName;
            row[outputColumn + "_RuleVersion"] = match?.Version ?? category.Version;
            row[outputColumn + "_Pipeline"] = pipeline.Name;
            row[outputColumn + "_PipelineVersion"] = pipeline.Version;
        }
    }

    private static PopulationRuleDefinition? FindFirstMatch(
        IReadOnlyDictionary<string, string> row,
        IEnumerable<PopulationRuleDefinition> rules)
    {
        foreach (var rule in rules)
        {
            // A null rule throws only if a row reaches it. A null placed after a rule that matches
            // every row is never detected.
            ArgumentNullException.ThrowIfNull(rule);
            if (Matches(row, rule))
                return rule;
        }

        return null;
    }

    private static bool Matches(IReadOnlyDictionary<string, string> row, PopulationRuleDefinition rule)
    {
        if (rule.Conditions.Count == 0)
            return rule.MatchWhenNoConditions;

        return rule.ConditionMode switch
        {
            PopulationRuleConditionMode.All => rule.Conditions.All(condition => Matches(row, condition)),
            PopulationRuleConditionMode.Any => rule.Conditions.Any(condition => Matches(row, condition)),
            _ => throw new ArgumentOutOfRangeException(
                nameof(rule.ConditionMode),
                rule.ConditionMode,
                "Unknown condition mode.")
        };
    }

    private static bool Matches(
        IReadOnlyDictionary<string, string> row,
        PopulationRuleCondition condition)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(condition.Column);

        // A failed RowValues.TryGetDouble, for an absent key or an unreadable value, is treated as
        // missing.
        if (!RowValues.TryGetDouble(row, condition.Column, out var value))
            return condition.MatchMissing;

        if (condition.Transform == PopulationRuleValueTransform.Log10)
        {
            if (value <= 0)
                return false;

            value = Math.Log10(value);
        }

        return Compare(value, condition);
    }

    private static bool Compare(double value, PopulationRuleCondition condition)
    {
        // Only the thresholds that the comparison needs are read. Equal and NotEqual use exact
        // double equality. With a minimum of 1, a maximum of 5 and a value of 5, BetweenInclusive
        // and OutsideInclusive are both true, while BetweenExclusive and OutsideExclusive are both
        // false.
        return condition.Comparison switch
        {
            PopulationRuleComparison.GreaterThan => value > RequireValue(condition),
            PopulationRuleComparison.GreaterThanOrEqual => value >= RequireValue(condition),
            PopulationRuleComparison.LessThan => value < RequireValue(condition),
            PopulationRuleComparison.LessThanOrEqual => value <= RequireValue(condition),
            PopulationRuleComparison.Equal => value == RequireValue(condition),
            PopulationRuleComparison.NotEqual => value != RequireValue(condition),
            PopulationRuleComparison.BetweenInclusive =>
                value >= RequireMinimum(condition) && value <= RequireMaximum(condition),
            PopulationRuleComparison.BetweenExclusive =>
                value > RequireMinimum(condition) && value < RequireMaximum(condition),
            PopulationRuleComparison.OutsideInclusive =>
                value <= RequireMinimum(condition) || value >= RequireMaximum(condition),
            PopulationRuleComparison.OutsideExclusive =>
                value < RequireMinimum(condition) || value > RequireMaximum(condition),
            _ => throw new ArgumentOutOfRangeException(
                nameof(condition.Comparison),
                condition.Comparison,
                "Unknown rule comparison.")
        };
    }

    private static double RequireValue(PopulationRuleCondition condition)
    {
        // A missing Value throws when the comparison needs it, so a condition that is never
        // evaluated does not raise the error.
        return condition.Value is { } value
            ? value
            : throw new ArgumentException(
                $"Rule condition for column '{condition.Column}' requires a value.",
                nameof(condition));
    }

    private static double RequireMinimum(PopulationRuleCondition condition)
    {
        if (condition.Minimum is not { } minimum)
        {
            throw new ArgumentException(
                $"Rule condition for column '{condition.Column}' requires a minimum.",
                nameof(condition));
        }

        // The inversion check sits in both RequireMinimum and RequireMaximum because Outside
        // comparisons can return after reading only the minimum. This way a minimum greater than
        // the maximum throws whichever bound is read first.
        if (condition.Maximum is { } maximum && minimum > maximum)
        {
            throw new ArgumentException(
                $"Rule condition for column '{condition.Column}' has a minimum greater than its maximum.",
                nameof(condition));
        }

        return minimum;
    }

    private static double RequireMaximum(PopulationRuleCondition condition)
    {
        if (condition.Maximum is not { } maximum)
        {
            throw new ArgumentException(
                $"Rule condition for column '{condition.Column}' requires a maximum.",
                nameof(condition));
        }

        if (condition.Minimum is { } minimum && minimum > maximum)
        {
            throw new ArgumentException(
                $"Rule condition for column '{condition.Column}' has a minimum greater than its maximum.",
                nameof(condition));
        }

        return maximum;
    }

    /// <summary>
    /// Conditions hold one resolved entry per definition condition, in the same order.
    /// </summary>
    private sealed record ResolvedRule(
        PopulationRuleDefinition Definition,
        IReadOnlyList<ResolvedCondition> Conditions);

    /// <summary>
    /// Column is null when the table has no column with the condition's name.
    /// </summary>
    private sealed record ResolvedCondition(
        PopulationRuleCondition Definition,
        TableColumn? Column);
}
