namespace Talbevia.Core.Models;

/// <summary>
/// Stores evaluation metrics for one class label.
/// </summary>
public sealed record ClassificationClassMetrics
{
    /// <summary>
    /// Gets class label these metrics describe.
    /// </summary>
    public string ClassLabel { get; init; } = string.Empty;

    /// <summary>
    /// Gets number of actual examples for this class.
    /// </summary>
    public int Support { get; init; }

    /// <summary>
    /// Gets number of examples predicted as this class.
    /// </summary>
    public int PredictedCount { get; init; }

    /// <summary>
    /// Gets precision score from zero through one.
    /// </summary>
    public double Precision { get; init; }

    /// <summary>
    /// Gets recall score from zero through one.
    /// </summary>
    public double Recall { get; init; }

    /// <summary>
    /// Gets F1 score from zero through one.
    /// </summary>
    public double F1 { get; init; }
}

/// <summary>
/// Stores distribution summary for one numeric feature column.
/// </summary>
public sealed record ClassificationFeatureStatistics
{
    /// <summary>
    /// Gets numeric feature column name.
    /// </summary>
    public string FeatureColumn { get; init; } = string.Empty;

    /// <summary>
    /// Gets arithmetic mean of finite training values.
    /// </summary>
    public double Mean { get; init; }

    /// <summary>
    /// Gets sample standard deviation of finite training values.
    /// </summary>
    public double StandardDeviation { get; init; }

    /// <summary>
    /// Gets number of finite training values used for statistics.
    /// </summary>
    public int TrainingValueCount { get; init; }
}

/// <summary>
/// Stores confusion-matrix values for actual and predicted class pairs.
/// </summary>
public sealed record ClassificationConfusionMatrix
{
    /// <summary>
    /// Gets class labels along matrix rows and columns.
    /// </summary>
    public IReadOnlyList<string> ClassLabels { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets nonzero predicted cells.
    /// </summary>
    public IReadOnlyList<ClassificationConfusionMatrixCell> Cells { get; init; } = Array.Empty<ClassificationConfusionMatrixCell>();

    /// <summary>
    /// Gets count for actual and predicted class pair.
    /// </summary>
    /// <param name="actualClass">Actual class label.</param>
    /// <param name="predictedClass">Predicted class label.</param>
    /// <returns>Count or zero when no cell exists.</returns>
    public int GetCount(string actualClass, string predictedClass)
    {
        // Labels match by ordinal comparison, so they are case- and culture-sensitive: "Cat" and
        // "cat" are separate classes. Any pair without a cell, including a label absent from
        // ClassLabels, yields zero, since only nonzero cells are stored. If the same pair appears
        // twice, only the first cell counts and the counts are not added: cells (A,B,3) then
        // (A,B,2) give 3. Each call scans Cells linearly, so filling a k-by-k grid costs k² scans.
        return Cells
            .FirstOrDefault(item => string.Equals(item.ActualClass, actualClass, StringComparison.Ordinal) &&
                                    string.Equals(item.PredictedClass, predictedClass, StringComparison.Ordinal))
            ?.Count ?? 0;
    }
}
