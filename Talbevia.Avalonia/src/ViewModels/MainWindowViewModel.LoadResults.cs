/*
 * Private nested records that carry results between loading steps of the main window view model:
 * cached table loads, full cell loads, hover image previews and population gate previews.
 */
using System.Collections.Concurrent;
using Avalonia.Media.Imaging;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private sealed partial record PendingPreviewCacheWrite;
    private sealed record CachedTableLoadResult(AnalysisTable Table, bool CacheHit, string PendingCacheKey);
    private sealed record FullCellLoadResult(FeatureTableProfile Profile, AnalysisTable PreviewTable, AnalysisTable FullTable, IReadOnlyList<ThresholdColumnCandidate> ThresholdCandidates);
    private sealed record HoverImagePreviewResult(
        string ImagePath,
        Bitmap? Bitmap,
        string Message,
        string Diagnostics)
    {
        /// <summary>
        /// A successful preview has a path and a bitmap, with empty message and diagnostics.
        /// </summary>
        public static HoverImagePreviewResult Loaded(string imagePath, Bitmap bitmap)
            => new(imagePath, bitmap, string.Empty, string.Empty);

        /// <summary>
        /// A failed preview has an empty path and a null bitmap, so a null Bitmap tells a failure
        /// from a success.
        /// </summary>
        public static HoverImagePreviewResult Issue(string message, string diagnostics)
            => new(string.Empty, null, message, diagnostics);
    }
    private sealed record PopulationPreviewAssignment(string Label, bool IsGateMatch);
    /// <summary>
    /// Pairs a gate's view model and definition with value arrays for each axis, each alongside its
    /// own validity flags.
    /// </summary>
    private sealed record CompiledPopulationGate(
        PopulationGateViewModel ViewModel,
        PopulationGateDefinition Definition,
        double[] XValues,
        bool[] XIsValid,
        double[] YValues,
        bool[] YIsValid);
}
