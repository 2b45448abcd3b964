using System;
using System.Collections.Generic;

namespace Talbevia.Core.Models;

/// <summary>
/// Declares how the experiment's statistical comparisons should drive the
/// default figure configuration for bar‑chart preset templates.
/// </summary>
public sealed record PlotStatisticsConfiguration
{
    /// <summary>
    /// When true, statistics-derived defaults are applied to the figure configuration.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>Preferred error‑bar statistic family.</summary>
    public StatisticalErrorBarType ErrorBarType { get; init; }

    /// <summary>Overall significance test.</summary>
    public StatisticalOverallTest OverallTest { get; init; }

    /// <summary>
    /// When non‑null, the named group is treated as the shared control.
    /// </summary>
    public string? ControlGroupValue { get; init; }

    /// <summary>
    /// Scope at which the control mapping applies.
    /// </summary>
    public StatisticalControlScope ControlScope { get; init; }

    /// <summary>
    /// Explicit selector column name for the right‑panel control mapping.
    /// </summary>
    public string? ControlSelectorColumn { get; init; }

    /// <summary>
    /// Stratum selector value identifying the right panel; with
    /// <see cref="ControlSelectorColumn"/> it selects the control by
    /// <see cref="StatisticalControlSelectionMode.MetadataPredicate"/>.
    /// </summary>
    public string? ControlSelectorValue { get; init; }

    /// <summary>
    /// Optional editable per‑panel control declarations, used when the
    /// experiment specifies an explicit per‑panel control or suppresses
    /// control wording in a particular panel.
    /// </summary>
    public IReadOnlyList<StatisticalStratumControl> PanelControls { get; init; } =
        Array.Empty<StatisticalStratumControl>();
}
