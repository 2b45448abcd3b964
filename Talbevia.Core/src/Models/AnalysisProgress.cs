/*
 * Records for stage progress messages and each stage's elapsed time.
 */
namespace Talbevia.Core.Models;

public sealed record AnalysisProgressUpdate(string Stage, string Message);

public sealed record AnalysisStageTiming(
    string Stage,
    TimeSpan Elapsed,
    string Summary);
