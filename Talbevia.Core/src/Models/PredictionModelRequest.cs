/*
 * Service-facing normalization names and the matching normalization kinds for prediction recipes.
 */
using System.Collections.Immutable;

namespace Talbevia.Core.Models;

public static class PredictionRecipeServiceNames
{
    public const string NoNormalization = "none";
    public const string TrainingFittedRobustScaling = "training_fitted_robust_scaling";
    public const string PerGroupMeanDivideClipMinMax = "per_group_mean_divide_clip_minmax";
    /// <summary>
    /// Kept beside the per-group name; the enum below has no separate legacy member.
    /// </summary>
    public const string LegacyPerPlateMeanDivideClipMinMax = "per_plate_meandivide_clip_minmax";
}

public enum PredictionNormalizationKind
{
    None = 0,
    PerGroupMeanDivideClipMinMax = 1,
    TrainingFittedRobustScaling = 2
}
