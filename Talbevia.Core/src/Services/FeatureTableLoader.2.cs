/*
 * Loads delimited feature tables through DelimitedText. DetectDelimiterAsync reads only the header
 * line to guess the delimiter. LoadAsync hands the path, an optional row cap and an optional
 * column filter to DelimitedText.LoadAsync. The filter is built from FeatureColumnLoadPolicy,
 * which can exclude some columns or force them back in. The shorter LoadAsync overloads fall
 * through to the full one with no row cap, no required columns and default exclusions on.
 */
using System.Text;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public sealed class FeatureTableLoader
{
    public static async Task<char> DetectDelimiterAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();

        await using var stream = File.OpenRead(path);
        // The reader falls back to UTF-8 but honours a byte order mark, so a UTF-16 file with a
        // BOM is still read correctly. Only one line is consumed before the stream is disposed.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var headerLine = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        // A file with no lines at all has no header to inspect, so it is reported as invalid data
        // rather than given a guessed delimiter.
        if (headerLine is null)
        {
            throw new InvalidDataException($"Feature table '{path}' is empty.");
        }

        return DelimitedText.DetectDelimiter(headerLine);
    }

    public Task<AnalysisTable> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        return LoadAsync(path, maxRows: null, cancellationToken);
    }

    public Task<AnalysisTable> LoadAsync(string path, int? maxRows, CancellationToken cancellationToken = default)
    {
        // Default exclusions stay on with no required columns, so every column named with an
        // ignored token, such as "Intensity_HIST", is left out.
        return LoadAsync(path, maxRows, requiredColumns: null, applyDefaultColumnExclusions: true, cancellationToken);
    }

    public Task<AnalysisTable> LoadAsync(
        string path,
        int? maxRows,
        IEnumerable<string>? requiredColumns,
        bool applyDefaultColumnExclusions,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();

        // The required set is built once per call and captured by the selector below, so its
        // trimming and case-insensitive matching apply to every column test.
        var requiredColumnSet = requiredColumns is null
            ? null
            : FeatureColumnLoadPolicy.BuildRequiredColumnSet(requiredColumns);
        // When exclusions are off, null goes in place of a selector. Any required columns are then
        // never consulted, because only the selector reads them.
        Func<string, bool>? columnSelector = applyDefaultColumnExclusions
            ? column => FeatureColumnLoadPolicy.ShouldLoadByDefault(column, requiredColumnSet)
            : null;

        return DelimitedText.LoadAsync(path, maxRows, columnSelector, cancellationToken);
    }
}
