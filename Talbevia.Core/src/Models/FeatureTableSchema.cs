using System.Buffers;
using System.Collections.Generic;

namespace Talbevia.Core.Models;

/// <summary>
/// Shared schema metadata for one CSV/TSV feature payload.
/// </summary>
public sealed record FeatureTableSchema
{
    /// <summary>
    /// Gets the structured delimiter.
    /// </summary>
    public char Delimiter { get; init; }

    /// <summary>
    /// Gets the ordered CSV/TSV column names.
    /// </summary>
    public IReadOnlyList<string> Columns { get; init; } = [];

    /// <summary>
    /// Gets the inferred column mapping.
    /// </summary>
    public FeatureColumnMapping InferredMapping { get; init; } = new();
}
