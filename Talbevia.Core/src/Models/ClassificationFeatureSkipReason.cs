/*
 * Reasons a classification feature is skipped: absent column or no numeric values.
 */
using System.Collections.Immutable;

namespace Talbevia.Core.Models;

public enum ClassificationFeatureSkipReason
{
    ColumnNotFound = 0,
    NoNumericValues = 1
}
