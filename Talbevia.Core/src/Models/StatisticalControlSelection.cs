using System;
using System.Collections.Generic;

namespace Talbevia.Core.Models;

/// <summary>
/// Selects a control group for a comparison, either globally or per stratum.
/// </summary>
public sealed record StatisticalControlSelection
{
    /// <summary>
    /// How the control group is selected.
    /// </summary>
    public StatisticalControlSelectionMode Mode { get; init; }

    /// <summary>
    /// Control group label for <see cref="StatisticalControlSelectionMode.GlobalGroup"/>.
    /// </summary>
    public string? GlobalGroupValue { get; init; }

    /// <summary>
    /// Stratum column whose value determines which panel shows the control.
    /// </summary>
    public string? SelectorColumn { get; init; }

    /// <summary>
    /// Selector value identifying the panel for <see cref="StatisticalControlSelectionMode.MetadataPredicate"/>.
    /// </summary>
    public string? SelectorValue { get; init; }

    /// <summary>
    /// Per‑panel control assignments when <see cref="Mode"/> requires stratum mapping.
    /// </summary>
    public IReadOnlyList<StatisticalStratumControl> StratumControls { get; init; } = Array.Empty<StatisticalStratumControl>();
}
