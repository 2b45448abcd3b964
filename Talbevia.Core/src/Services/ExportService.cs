using System.Text.Json;
using System.Text.Json.Serialization;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Writes one analysis run into its output folder: the annotated cells and both summaries as CSV,
/// and the run summary, the effective settings and any diagnostics as JSON.
/// </summary>
public sealed class ExportService
{
    private const string ExportStage = "Write exports";
    private static readonly AnalysisTableCsvExporter CsvExporter = new();

    /// <summary>
    /// Same JSON form as the other settings files (camelCase, enums as names), so the exported
    /// analysis_settings.json can be loaded back as settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        // Gate bounds default to infinities.
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Files are written in a fixed order and existing files of the same name are overwritten. The
    /// diagnostics files are written only when the run produced them. Returns the full paths in
    /// writing order.
    /// </summary>
    public async Task<IReadOnlyList<string>> ExportAsync(
        AnalysisTable annotatedCells,
        AnalysisTable wellSummary,
        AnalysisTable conditionSummary,
        AnalysisSummary summary,
        AnalysisSettings settings,
        string outputFolder,
        CancellationToken cancellationToken = default,
        MetadataJoinDiagnostics? metadataJoinDiagnostics = null,
        FieldOfViewSpatialSummaryResult? fieldOfViewSpatialSummary = null,
        IProgress<AnalysisProgressUpdate>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(annotatedCells);
        ArgumentNullException.ThrowIfNull(wellSummary);
        ArgumentNullException.ThrowIfNull(conditionSummary);
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolder);

        Directory.CreateDirectory(outputFolder);
        var files = new List<string>();
        await WriteCsvAsync(annotatedCells, "annotated_cells.csv").ConfigureAwait(false);
        await WriteCsvAsync(wellSummary, "well_summary.csv").ConfigureAwait(false);
        await WriteCsvAsync(conditionSummary, "condition_summary.csv").ConfigureAwait(false);
        await WriteJsonAsync(summary, "analysis_summary.json").ConfigureAwait(false);
        await WriteJsonAsync(settings, "analysis_settings.json").ConfigureAwait(false);
        if (metadataJoinDiagnostics is not null)
        {
            await WriteJsonAsync(metadataJoinDiagnostics, "metadata_join_diagnostics.json").ConfigureAwait(false);
        }

        if (fieldOfViewSpatialSummary is not null)
        {
            await WriteJsonAsync(fieldOfViewSpatialSummary, "fov_spatial_summary.json").ConfigureAwait(false);
        }

        return files;

        async Task WriteCsvAsync(AnalysisTable table, string fileName)
        {
            var path = Begin(fileName);
            await CsvExporter.ExportAsync(table, path).ConfigureAwait(false);
            files.Add(path);
        }

        async Task WriteJsonAsync<T>(T value, string fileName)
        {
            var path = Begin(fileName);
            await using var stream = File.Create(path);
            await JsonSerializer.SerializeAsync(stream, value, JsonOptions, cancellationToken).ConfigureAwait(false);
            files.Add(path);
        }

        string Begin(string fileName)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new AnalysisProgressUpdate(ExportStage, $"Writing {fileName}..."));
            return Path.Combine(outputFolder, fileName);
        }
    }
}
