/*
 * Sums the elapsed time of each phase of a delimited-text load, plus batch and byte counts, then
 * packs them with the table's size into a FeatureTableLoadMetrics result. Each Add method adds to
 * a running total, so a phase may be reported many times. Complete is called last and reads the
 * row and column counts from the finished table.
 */
using System.Diagnostics;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

internal sealed class DelimitedTextLoadMetricsAccumulator
{
    /// <summary>
    /// Taken at construction, so Total covers everything from creation to Complete, including time
    /// no Add method reports.
    /// </summary>
    private readonly long _startedAt = Stopwatch.GetTimestamp();

    public TimeSpan Open { get; private set; }

    public char Delimiter { get; private set; }

    public TimeSpan BatchReadAndNewlineScan { get; private set; }

    public TimeSpan LineRangeDiscovery { get; private set; }

    public TimeSpan HeaderAndColumnSetup { get; private set; }

    public TimeSpan TokenizationAndColumnBuild { get; private set; }

    public TimeSpan RowPreparation { get; private set; }

    public TimeSpan TokenBoundaryDiscovery { get; private set; }

    public TimeSpan TypedValueAppend { get; private set; }

    public TimeSpan Finalization { get; private set; }

    public TimeSpan TextFallback { get; private set; }

    public int BatchCount { get; private set; }

    public long BufferedBytes { get; private set; }

    public void AddOpen(TimeSpan elapsed)
        => Open += elapsed;

    /// <summary>
    /// Replaces rather than adds, so the last call wins; if never called, the result carries '\0'.
    /// </summary>
    public void SetDelimiter(char delimiter)
        => Delimiter = delimiter;

    public void AddBatchReadAndNewlineScan(TimeSpan elapsed, int bufferedBytes)
    {
        BatchReadAndNewlineScan += elapsed;
        // A zero-byte batch adds its time but no batch; calls with 4096, 4096 and 0 bytes give
        // BatchCount 2 and BufferedBytes 8192.
        if (bufferedBytes > 0)
        {
            BatchCount++;
        }

        BufferedBytes += bufferedBytes;
    }

    public void AddLineRangeDiscovery(TimeSpan elapsed)
        => LineRangeDiscovery += elapsed;

    public void AddHeaderAndColumnSetup(TimeSpan elapsed)
        => HeaderAndColumnSetup += elapsed;

    public void AddTokenizationAndColumnBuild(TimeSpan elapsed)
        => TokenizationAndColumnBuild += elapsed;

    public void AddRowPreparation(TimeSpan elapsed)
        => RowPreparation += elapsed;

    public void AddTokenBoundaryDiscovery(TimeSpan elapsed)
        => TokenBoundaryDiscovery += elapsed;

    public void AddTypedValueAppend(TimeSpan elapsed)
        => TypedValueAppend += elapsed;

    public void AddFinalization(TimeSpan elapsed)
        => Finalization += elapsed;

    public void AddTextFallback(TimeSpan elapsed)
        => TextFallback += elapsed;

    /// <summary>
    /// Total is measured anew on each call. UsedTextFallback is true only when the fallback time is
    /// above zero.
    /// </summary>
    public FeatureTableLoadMetrics Complete(AnalysisTable table)
        => new()
        {
            Total = Stopwatch.GetElapsedTime(_startedAt),
            Delimiter = Delimiter,
            Open = Open,
            BatchReadAndNewlineScan = BatchReadAndNewlineScan,
            LineRangeDiscovery = LineRangeDiscovery,
            HeaderAndColumnSetup = HeaderAndColumnSetup,
            TokenizationAndColumnBuild = TokenizationAndColumnBuild,
            RowPreparation = RowPreparation,
            TokenBoundaryDiscovery = TokenBoundaryDiscovery,
            TypedValueAppend = TypedValueAppend,
            Finalization = Finalization,
            TextFallback = TextFallback,
            UsedTextFallback = TextFallback > TimeSpan.Zero,
            BatchCount = BatchCount,
            BufferedBytes = BufferedBytes,
            RowCount = table.RowCount,
            ColumnCount = table.ColumnCount
        };
}
