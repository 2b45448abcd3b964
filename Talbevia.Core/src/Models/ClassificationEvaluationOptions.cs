/*
 * Immutable settings for a classification run: model family, held-out test fraction, split seed,
 * minimum rows per class, grouping columns, and a cell-object holdout flag.
 */
using System.Collections.Generic;

namespace Talbevia.Core.Models;

public sealed record ClassificationEvaluationOptions
{
    public ClassificationModelFamily ModelFamily { get; init; } = ClassificationModelFamily.StandardizedNearestCentroid;
    public double TestFraction { get; init; } = 0.30;
    public int SplitSeed { get; init; } = 17;
    public int MinimumRowsPerClass { get; init; } = 2;
    public IReadOnlyList<string> GroupColumns { get; init; } = [];
    public bool UseCellObjectHoldout { get; init; }
}
