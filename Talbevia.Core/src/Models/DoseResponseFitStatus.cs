/*
 * Outcome of a dose-response fit; Success is zero, so it is also the default value.
 */
using System.Collections.Immutable;

namespace Talbevia.Core.Models;

public enum DoseResponseFitStatus
{
    Success = 0,
    InsufficientData = 1,
    Failed = 2
}
