/*
 * Statistical analysis options: control scope and selection, error bars, overall and post tests,
 * and p-value adjustment.
 */
namespace Talbevia.Core.Models;

public enum StatisticalControlScope
{
    Global = 0,
    WithinEachPanel = 1
}

public enum StatisticalControlSelectionMode
{
    None = 0,
    GlobalGroup = 1,
    PerStratum = 2,
    MetadataPredicate = 3
}

public enum StatisticalErrorBarType
{
    ConfidenceInterval95 = 0,
    StandardError = 1,
    StandardDeviation = 2
}

public enum StatisticalOverallTest
{
    KruskalWallis = 0,
    OneWayAnova = 1
}

public enum StatisticalPostTestMethod
{
    Dunn = 0,
    PooledErrorT = 1
}

/// <summary>
/// Holm is the only member, so it is also the default.
/// </summary>
public enum StatisticalMultipleComparisonAdjustment
{
    Holm = 0
}
