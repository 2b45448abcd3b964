/*
 * Tests input and output services in fresh temporary folders: per-FOV cell counts for the density
 * preview, export of tables as CSV and summaries as JSON, and resolving scan-layout sidecar
 * metadata at launch. Each test writes its own files, calls one service, and checks the returned
 * object and the files it wrote.
 */
using System.Text.Json;
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using Xunit;

namespace Talbevia.Tests;

public sealed class IoServicesTests
{
    private static string NewFolder() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public async Task DensityPreview_CountsCellRowsPerFieldOfView()
    {
        var path = Path.Combine(NewFolder(), "cells.txt");
        File.WriteAllText(path, "PlateID\tWELL LABEL\tFOV\tNUCLEI AREA WVH\nP1\tA01\t1\t5\nP1\tA01\t1\t6\nP1\tA01\t2\t7\n");

        var loaded = await new DensityPreviewTableLoader().LoadAsync(path, TestContext.Current.CancellationToken);

        Assert.False(loaded.UsedCompanionAggregate);
        Assert.Equal(["PlateID", "WELL LABEL", "FOV", "CELLSPERFIELD"], loaded.Table.Columns);
        // FOV 1 of A01 has two cell lines and FOV 2 one, so CELLSPERFIELD reads 2 then 1, and the
        // plate, well and FOV columns are kept.
        Assert.Equal(["2", "1"], Enumerable.Range(0, 2).Select(row => loaded.Table.GetString(row, 3)));
    }

    [Fact]
    public async Task Export_WritesTablesAsCsvAndSettingsAsJson()
    {
        var folder = NewFolder();
        var cells = new AnalysisTable(["Well", "Label"], [new Dictionary<string, string> { ["Well"] = "A01", ["Label"] = "a,b" }]);
        var empty = new AnalysisTable([], []);

        var files = await new ExportService().ExportAsync(
            cells, empty, empty, new AnalysisSummary { TotalCellCount = 1 }, new AnalysisSettings(), folder,
            TestContext.Current.CancellationToken);

        Assert.Equal(
            ["annotated_cells.csv", "well_summary.csv", "condition_summary.csv", "analysis_summary.json", "analysis_settings.json"],
            files.Select(Path.GetFileName));
        // The label holding a comma is quoted in the CSV, and the summary JSON uses camelCase
        // property names.
        Assert.Equal(["Well,Label", "A01,\"a,b\""], File.ReadAllLines(files[0]));
        using var summary = JsonDocument.Parse(File.ReadAllText(files[3]));
        Assert.Equal(1, summary.RootElement.GetProperty("totalCellCount").GetInt32());
    }

    [Fact]
    public void ScanLayout_InlineSidecar_BecomesManualColumnsWhenNoPlateMapIsLinked()
    {
        var scan = NewFolder();
        File.WriteAllText(Path.Combine(scan, "FIV_ScanLayout.json"), """
            { "plateId": "P1", "columns": ["Well", "Treatment"], "groupingColumns": ["Treatment"],
              "rows": [ { "Well": "A1", "Treatment": "DMSO" }, { "Well": "B02", "Treatment": "Drug" } ] }
            """);

        // With no plate map linked, the inline sidecar rows become manual metadata columns: layout
        // well A1 is matched to feature well A01, and C03, which has no layout row, gives the one
        // warning.
        var result = new ScanLayoutMetadataService().TryResolveForLaunch(null, [scan], Path.Combine(scan, "manifest.json"), ["A01", "C03"]);

        Assert.NotNull(result);
        Assert.Equal(ScanLayoutMetadataSourceKind.Inline, result.SourceKind);
        Assert.Equal("Plate", result.MetadataMapping.MetadataPlateColumn);
        var treatment = Assert.Single(result.ManualMetadataColumns);
        Assert.Contains(treatment.Values, value => value is { Plate: "P1", Well: "A01", Value: "DMSO" });
        Assert.Equal("1 feature-table well(s) have no scan layout row.", Assert.Single(result.Warnings));
    }

    [Fact]
    public void ScanLayout_NothingToResolve_ReturnsNull()
    {
        var scan = NewFolder();

        // An empty manifest item and a scan folder with no layout file leave nothing to resolve,
        // so the result is null.
        Assert.Null(new ScanLayoutMetadataService().TryResolveForLaunch([new PlateWellFieldManifestItem()], [scan], Path.Combine(scan, "m.json")));
    }
}
