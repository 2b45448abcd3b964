/*
 * Bundles a loaded table with its source paths and a companion-aggregate flag.
 */
using System.Text.Json;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public sealed record DensityPreviewBatchLoadResult(
    AnalysisTable Table,
    IReadOnlyList<string> SourcePaths,
    bool UsedCompanionAggregate);
