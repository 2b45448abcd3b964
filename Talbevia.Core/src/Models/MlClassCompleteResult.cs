namespace Talbevia.Core.Models;

/// <summary>
/// Result of a materialised snake-class complete dataset: the <see cref="AnalysisTable"/> (one row per
/// snake), the <see cref="EffectiveDefinition"/> that was applied, the <see cref="Provenance"/> describing
/// every source file, and any warnings raised while building (e.g. a linked table skipped because the
/// surveyor / item answer file was missing, or rows that the definition's Age/State/Sex filters excluded).
/// </summary>
public sealed record MlClassCompleteResult(
    AnalysisTable Table,
    MlClassCompleteDefinition EffectiveDefinition,
    MlClassCompleteProvenance Provenance,
    IReadOnlyList<string> Warnings);
