/*
 * Tests settings persistence, the local analysis cache, CSV export read back by the feature-table
 * loader, and the training bundle exporter, all inside one temporary folder that Dispose deletes
 * with its contents. Table here leaves empty strings out of each row's dictionary, so they become
 * missing cells, and Cells reads every cell by column index so a table and its round-tripped copy
 * compare as nested arrays.
 */
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using Xunit;

namespace Talbevia.Tests;

public sealed class LibraryServicesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("talbevia-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Empty values are filtered out before the dictionary is built, so they stay missing rather
    /// than becoming empty strings.
    /// </summary>
    private static AnalysisTable Table(string[] columns, params string[][] rows)
        => new(columns, rows.Select(row => (IReadOnlyDictionary<string, string>)columns
            .Select((column, index) => (column, value: row[index]))
            .Where(cell => cell.value.Length > 0)
            .ToDictionary(cell => cell.column, cell => cell.value)).ToArray());

    private static string?[][] Cells(AnalysisTable table)
        => Enumerable.Range(0, table.RowCount)
            .Select(row => Enumerable.Range(0, table.ColumnCount).Select(column => table.GetString(row, column)).ToArray())
            .ToArray();

    [Fact]
    public async Task SettingsSavedThenLoadedAreTheSame()
    {
        // The new-folder directory does not exist yet, so SaveAsync has to create it for the later
        // load to succeed.
        var path = Path.Combine(_folder, "new-folder", "talbevia-analysis.settings.json");
        var settings = new AnalysisSettings
        {
            Manifest = new DatasetManifest { DatasetName = "Plate A", FeatureFilePaths = ["/data/a.csv", "/data/b.csv"] },
            UseGatedAreaOnly = true
        };
        var service = new AnalysisSettingsService();

        await service.SaveAsync(settings, path);
        var loaded = await service.LoadAsync(path);

        Assert.Equal("Plate A", loaded.Manifest.DatasetName);
        Assert.Equal(settings.Manifest.FeatureFilePaths, loaded.Manifest.FeatureFilePaths);
        Assert.True(loaded.UseGatedAreaOnly);
    }

    [Fact]
    public async Task CacheHitsUntilTheSourceFileChanges()
    {
        var source = Path.Combine(_folder, "cells.csv");
        await File.WriteAllTextAsync(source, "Well,Area\nA01,1\n");
        var cache = new LocalAnalysisCache(Path.Combine(_folder, "cache"));
        // The second row has a missing Area, a leading-zero well and a large exponent, all of
        // which must read back from the cache unchanged.
        var table = Table(["Well", "Area", "Ratio"], ["A01", "12", "0.5"], ["007", "", "1e300"]);
        var key = cache.BuildCacheKey([source], "settings", "talbevia.analysis-cache.v2");

        // Before any write the key misses and the read returns null.
        Assert.Null(await cache.TryReadAsync(key));
        await cache.WriteAsync(key, table);
        var cached = await cache.TryReadAsync(key);
        Assert.NotNull(cached);
        Assert.Equal(table.Columns, cached.Columns);
        Assert.Equal(Cells(table), Cells(cached));

        // Appending a line changes the source file, so a key built again from the same arguments
        // differs and finds nothing cached.
        await File.AppendAllTextAsync(source, "A02,2\n");
        var changedKey = cache.BuildCacheKey([source], "settings", "talbevia.analysis-cache.v2");
        Assert.NotEqual(key, changedKey);
        Assert.Null(await cache.TryReadAsync(changedKey));
    }

    [Fact]
    public async Task CsvExportIsReadBackByFeatureTableLoader()
    {
        var path = Path.Combine(_folder, "out", "aggregated.csv");
        // A comma inside a field, embedded quotes and an empty cell must all survive the CSV write
        // and the re-read.
        var table = Table(["Well", "Treatment", "Area"], ["A01", "DMSO, 0.1%", "12.5"], ["A02", "say \"hi\"", ""]);

        await new AnalysisTableCsvExporter().ExportAsync(table, path);
        var loaded = await new FeatureTableLoader().LoadAsync(path);

        Assert.Equal(table.Columns, loaded.Columns);
        Assert.Equal(Cells(table), Cells(loaded));
    }

    /// <summary>
    /// Thirty rows, three per well from index / 3: rows 0 to 26 alternate A and B by even index,
    /// rows 27 and 28 are Ctrl and row 29 has no label, so W9 holds no training row; Area is index
    /// times 1.5.
    /// </summary>
    private static AnalysisTable BundleTable()
    {
        // Wells W0..W9, three cells each; W9 holds the score-only control and an unlabelled cell.
        var rows = Enumerable.Range(0, 30).Select(index => new[]
        {
            "W" + index / 3,
            index >= 27 ? (index == 29 ? "" : "Ctrl") : index % 2 == 0 ? "A" : "B",
            (index * 1.5).ToString(System.Globalization.CultureInfo.InvariantCulture)
        }).ToArray();
        return Table(["Well", "Label", "Area"], rows);
    }

    /// <summary>
    /// Only A and B are training classes and Ctrl is scored only; rows are split grouped by Well,
    /// with ValidationFraction 0.3 and SplitSeed 17.
    /// </summary>
    private static TrainingBundleOptions BundleOptions() => new()
    {
        OutcomeColumn = "Label",
        FeatureColumns = ["Area"],
        GroupColumns = ["Well"],
        ClassLabels = ["A", "B", "Ctrl"],
        ClassSelection = new PredictionClassSelection { TrainingClassLabels = ["A", "B"], ScoreOnlyClassLabels = ["Ctrl"] },
        IncludeGroupedSplit = true,
        ValidationFraction = 0.3,
        SplitSeed = 17,
        DatasetName = "Test plate"
    };

    [Fact]
    public async Task TrainingBundleWritesItsFilesAndSplitCounts()
    {
        var result = await new TrainingBundleExporter().ExportAsync(BundleTable(), _folder, BundleOptions());

        Assert.Equal(["data.csv", "schema.json", "README.md"], result.Files.Select(Path.GetFileName));
        Assert.All(result.Files, file => Assert.True(File.Exists(file)));
        // W9's three rows are score-only, leaving 27 training rows in the 9 wells W0 to W8 and one
        // feature; the 9 validation rows are three whole wells, and the data file holds a header
        // plus all 30 rows.
        Assert.Equal((30, 3, 9, 1), (result.RowCount, result.ScoreOnlyRowCount, result.GroupCount, result.FeatureCount));
        Assert.Equal(27, result.TrainRowCount + result.ValidationRowCount);
        Assert.Equal(9, result.ValidationRowCount);
        Assert.Equal(31, File.ReadAllLines(result.Files[0]).Length);
    }

    [Fact]
    public async Task GroupedSplitNeverPutsOneWellOnBothSides()
    {
        var result = await new TrainingBundleExporter().ExportAsync(BundleTable(), _folder, BundleOptions() with { ValidationFraction = 0.5 });

        var lines = File.ReadAllLines(result.Files[0]);
        // Columns run label, split, group, features; after score-only rows are set aside, every
        // well must carry one split value and at least one well must be in validation.
        Assert.Equal("Label,split,Well,Area", lines[0]);
        var splitsByWell = lines.Skip(1)
            .Select(line => line.Split(','))
            .Where(cells => cells[1] != TrainingBundleExporter.ScoreOnlySplit)
            .GroupBy(cells => cells[2], cells => cells[1]);
        Assert.All(splitsByWell, well => Assert.Single(well.Distinct()));
        Assert.Contains(splitsByWell, well => well.First() == TrainingBundleExporter.ValidationSplit);
    }
}
