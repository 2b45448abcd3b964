using System;
using System.Collections.Generic;

namespace Talbevia.Core.Models;

/// <summary>
/// Maps a set of named stratum values to a per‑panel control group value
/// for the right‑panel statistical control mapping.
/// </summary>
public sealed record StatisticalStratumControl
{
    /// <summary>
    /// Stratum column name to value pairs that identify a panel.
    /// </summary>
    public IReadOnlyDictionary<string, string> StratumValues { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Control group value for panels matching <see cref="StratumValues"/>.
    /// </summary>
    public string GroupValue { get; init; } = string.Empty;
}
