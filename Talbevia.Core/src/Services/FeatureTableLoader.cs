/*
 * Loads delimited feature tables into an AnalysisTable through DelimitedText, using the column
 * filter from FeatureColumnLoadPolicy. The LoadAsync overloads all lead to one method, which turns
 * any required column names into a case-insensitive set and captures that set in the filter
 * lambda. LoadWithMetricsAsync instead collects per-phase timings in an accumulator and pairs them
 * with the table. DetectDelimiterAsync looks only at the header line.
 */
using Talbevia.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Talbevia.Core.Services;

/// <summary>
/// Timings and counts from one load that collects metrics, produced by
/// DelimitedTextLoadMetricsAccumulator.Complete.
/// </summary>
public sealed record FeatureTableLoadMetrics
{
    public TimeSpan Total { get; init; }
    public char Delimiter { get; init; }
    public TimeSpan Open { get; init; }
    public TimeSpan BatchReadAndNewlineScan { get; init; }
    public TimeSpan LineRangeDiscovery { get; init; }
    public TimeSpan HeaderAndColumnSetup { get; init; }
    public TimeSpan TokenizationAndColumnBuild { get; init; }
    public TimeSpan RowPreparation { get; init; }
    public TimeSpan TokenBoundaryDiscovery { get; init; }
    public TimeSpan TypedValueAppend { get; init; }
    public TimeSpan Finalization { get; init; }
    public TimeSpan TextFallback { get; init; }
    public bool UsedTextFallback { get; init; }
    public int BatchCount { get; init; }
    public long BufferedBytes { get; init; }
    public int RowCount { get; init; }
    public int ColumnCount { get; init; }
}

public sealed record FeatureTableLoadResult(
    AnalysisTable Table,
    FeatureTableLoadMetrics Metrics);

public sealed class FeatureTableLoader
{
    /// <summary>
    /// Reads just the first line, taking the encoding from any byte order mark, and passes it to
    /// DelimitedText.DetectDelimiter. A file with no lines throws InvalidDataException.
    /// </summary>
    public static async Task<char> DetectDelimiterAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();

        await using var stream = File.OpenRead(path);
        using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true);
        var headerLine = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException($"Feature table '{path}' is empty.");

        return DelimitedText.DetectDelimiter(headerLine);
    }

    public Task<AnalysisTable> LoadAsync(
        string path,
        CancellationToken cancellationToken = default) =>
        LoadAsync(path, null, cancellationToken);

    /// <summary>
    /// Applies the default exclusions with no required columns, so every column whose name holds an
    /// ignored token is dropped.
    /// </summary>
    public Task<AnalysisTable> LoadAsync(
        string path,
        int? maxRows,
        CancellationToken cancellationToken = default) =>
        LoadAsync(path, maxRows, null, true, cancellationToken);

    public Task<AnalysisTable> LoadAsync(
        string path,
        int? maxRows,
        IEnumerable<string>? requiredColumns,
        bool applyDefaultColumnExclusions,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();

        // A null list forces no column in. Otherwise blank names are dropped and the rest are
        // trimmed before lookup.
        var requiredColumnSet = requiredColumns is null
            ? null
            : FeatureColumnLoadPolicy.BuildRequiredColumnSet(requiredColumns);

        // With exclusions turned off, no filter is passed and requiredColumnSet is not used.
        return DelimitedText.LoadAsync(
            path,
            maxRows,
            applyDefaultColumnExclusions
                ? column => FeatureColumnLoadPolicy.ShouldLoadByDefault(column, requiredColumnSet)
                : null,
            cancellationToken);
    }

    public async Task<FeatureTableLoadResult> LoadWithMetricsAsync(
        string path,
        int? maxRows,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();

        // Unlike LoadAsync, this path always applies the default exclusions and accepts no
        // required columns.
        bool Filter(string column) =>
            FeatureColumnLoadPolicy.ShouldLoadByDefault(column);

        var accumulator = new DelimitedTextLoadMetricsAccumulator();
        var table = await DelimitedText.LoadWithMetricsAsync(
            path,
            maxRows,
            Filter,
            accumulator,
            cancellationToken).ConfigureAwait(false);

        // Complete runs only after the load has finished, and it is given the finished table.
        return new FeatureTableLoadResult(table, accumulator.Complete(table));
    }
}
