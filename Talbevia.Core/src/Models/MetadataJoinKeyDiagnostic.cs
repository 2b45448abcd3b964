using System;
using System.Collections.Generic;

namespace Talbevia.Core.Models;

/// <summary>
/// Diagnostic detail for a plate/well join key.
/// </summary>
public sealed record MetadataJoinKeyDiagnostic
{
    /// <summary>
    /// Canonical plate/well join key.
    /// </summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>
    /// Canonical plate value.
    /// </summary>
    public string Plate { get; init; }

    /// <summary>
    /// Canonical zero-padded well value.
    /// </summary>
    public string NormalizedWell { get; init; } = string.Empty;

    /// <summary>
    /// Number of source rows using this key.
    /// </summary>
    public int RowCount { get; init; }

    /// <summary>
    /// Zero-based source row indexes using this key.
    /// </summary>
    public IReadOnlyList<int> RowIndexes { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Raw plate values seen for this key before normalization.
    /// </summary>
    public IReadOnlyList<string> RawPlateValues { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Raw well values seen for this key before normalization.
    /// </summary>
    public IReadOnlyList<string> RawWellValues { get; init; } = Array.Empty<string>();
}
