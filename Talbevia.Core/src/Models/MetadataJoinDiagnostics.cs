using System;
using System.Collections.Generic;

namespace Talbevia.Core.Models;

/// <summary>
/// Summary of how metadata rows would join to parsed feature rows.
/// </summary>
public sealed record MetadataJoinDiagnostics
{
    /// <summary>
    /// Column mapping used to construct plate/well join keys.
    /// </summary>
    public MetadataMapping Mapping { get; init; } = new();

    /// <summary>
    /// Count of parsed feature rows.
    /// </summary>
    public int FeatureRowCount { get; init; }

    /// <summary>
    /// Count of metadata rows.
    /// </summary>
    public int MetadataRowCount { get; init; }

    /// <summary>
    /// Count of parsed feature rows with a valid plate/well join key.
    /// </summary>
    public int FeatureRowsWithJoinKey { get; init; }

    /// <summary>
    /// Count of metadata rows with a valid plate/well join key.
    /// </summary>
    public int MetadataRowsWithJoinKey { get; init; }

    /// <summary>
    /// Count of parsed feature rows missing a valid plate/well join key or required metadata.
    /// </summary>
    public int FeatureRowsWithoutJoinKey { get; init; }

    /// <summary>
    /// Count of metadata rows missing a valid plate/well join key.
    /// </summary>
    public int MetadataRowsWithoutJoinKey { get; init; }

    /// <summary>
    /// Count of feature rows whose join key has metadata.
    /// </summary>
    public int MatchedFeatureRowCount { get; init; }

    /// <summary>
    /// Count of valid feature join keys without metadata.
    /// </summary>
    public int FeatureRowsMissingMetadataCount { get; init; }

    /// <summary>
    /// Count of valid metadata join keys absent from parsed features.
    /// </summary>
    public int MetadataRowsAbsentFromFeaturesCount { get; init; }

    /// <summary>
    /// Valid metadata join keys that appear more than once.
    /// </summary>
    public IReadOnlyList<MetadataJoinKeyDiagnostic> DuplicateMetadataKeys { get; init; } = Array.Empty<MetadataJoinKeyDiagnostic>();

    /// <summary>
    /// Valid feature join keys that do not have metadata.
    /// </summary>
    public IReadOnlyList<MetadataJoinKeyDiagnostic> FeatureKeysMissingMetadata { get; init; } = Array.Empty<MetadataJoinKeyDiagnostic>();

    /// <summary>
    /// Valid metadata join keys absent from parsed features.
    /// </summary>
    public IReadOnlyList<MetadataJoinKeyDiagnostic> MetadataKeysAbsentFromFeatures { get; init; } = Array.Empty<MetadataJoinKeyDiagnostic>();

    /// <summary>
    /// Feature rows whose configured plate/well mapping cannot form a join key.
    /// </summary>
    public IReadOnlyList<MetadataJoinRowDiagnostic> InvalidFeatureJoinRows { get; init; } = Array.Empty<MetadataJoinRowDiagnostic>();

    /// <summary>
    /// Metadata rows whose configured plate/well mapping cannot form a join key.
    /// </summary>
    public IReadOnlyList<MetadataJoinRowDiagnostic> InvalidMetadataJoinRows { get; init; } = Array.Empty<MetadataJoinRowDiagnostic>();

    /// <summary>
    /// Row-level diagnostics for plate values that were dropped or backfilled.
    /// Populated only by mapping-aware join diagnostics.
    /// </summary>
    public IReadOnlyList<MetadataPlateHandlingDiagnostic> PlateHandlingDiagnostics { get; init; } = Array.Empty<MetadataPlateHandlingDiagnostic>();

    /// <summary>
    /// Controlled-vocabulary candidates detected from available string metadata columns.
    /// </summary>
    public IReadOnlyList<MetadataControlledVocabularyCandidate> ControlledVocabularyCandidates { get; init; } = Array.Empty<MetadataControlledVocabularyCandidate>();
}
