/*
 * Declares init-only records that hold settings: a named population rule made of column conditions
 * joined by a condition mode, and the options for ranking and pruning prediction features. They
 * hold data and defaults only, so callers set values in object initializers or with-expressions.
 */
namespace Talbevia.Core.Models;

public sealed record PopulationRuleDefinition
{
    public string Name { get; init; } = "Rule";
    public string Label { get; init; } = "Keep";
    public PopulationRuleConditionMode ConditionMode { get; init; } =
        PopulationRuleConditionMode.All;
    /// <summary>
    /// The empty collection expression default keeps Conditions non-null unless a caller sets null
    /// on purpose.
    /// </summary>
    public IReadOnlyList<PopulationRuleCondition> Conditions { get; init; } =
        [];
    public bool MatchWhenNoConditions { get; init; }
    public string Version { get; init; } = "1";
}

public sealed record PopulationRuleCondition
{
    public string Column { get; init; } = string.Empty;
    public PopulationRuleComparison Comparison { get; init; } =
        PopulationRuleComparison.GreaterThanOrEqual;
    /// <summary>
    /// Value, Minimum and Maximum are nullable and have no defaults, so a condition can leave any
    /// of them unset.
    /// </summary>
    public double? Value { get; init; }
    public double? Minimum { get; init; }
    public double? Maximum { get; init; }
    public PopulationRuleValueTransform Transform { get; init; } =
        PopulationRuleValueTransform.None;
    public bool MatchMissing { get; init; }
}

public sealed record PredictionFeatureSelectionOptions
{
    public PredictionFeatureRankingMethod RankingMethod { get; init; } =
        PredictionFeatureRankingMethod.KruskalWallis;
    public bool AutomaticPruning { get; init; } = true;
    public bool IncludePipelineScoring { get; init; }
    public int TopFeatureCount { get; init; } = 50;
    public double MaximumMissingFraction { get; init; } = 0.25;
    public double MaximumAbsoluteCorrelation { get; init; } = 0.995;
    public double NearZeroVarianceTolerance { get; init; } = 1e-12;
    public int SplitSeed { get; init; } = 17;
    public int CrossValidationFoldCount { get; init; } = 5;
    public double ValidationFraction { get; init; } = 0.3;
    public IReadOnlyList<string> GroupColumns { get; init; } = [];
    public bool UseCellObjectHoldout { get; init; }
    public IReadOnlyList<string> MetadataColumns { get; init; } = [];
    /// <summary>
    /// Each options instance gets its own new nested records by default, not null references.
    /// </summary>
    public PredictionClassSelection ClassSelection { get; init; } = new();
    public PredictionNormalizationOptions Normalization { get; init; } = new();
}
