/*
 * Reasons a classification row is skipped, each with an explicit integer value.
 */
using System.Collections.Immutable;

namespace Talbevia.Core.Models;

public enum ClassificationRowSkipReason
{
    MissingClassValue = 0,
    InvalidFeatureValue = 1,
    ClassBelowMinimumRows = 2,
    ConflictingGroupClass = 3
}
