/*
 * Tests that AnalysisRunner reads a feature CSV, applies a gate, joins a metadata CSV and writes
 * exported tables under its output folder. A second test checks that MetadataJoiner derives a
 * pseudo-column from Treatment with the dilution text removed. The first test writes small CSV
 * files to a temporary folder, and the second passes in-memory rows.
 */
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using Xunit;

namespace Talbevia.Tests;

public sealed class AnalysisRunnerTests
{
    [Fact]
    public async Task RunAsync_GatesCellsJoinsMetadataAndExportsTables()
    {
        // A fresh temporary folder holds both inputs and serves as OutputRoot, so the export
        // checks below see this run's files.
        var folder = Directory.CreateTempSubdirectory("talbevia-run-").FullName;
        var features = Path.Combine(folder, "features.csv");
        await File.WriteAllLinesAsync(features, new[]
        {
            "Plate,Well,FOV,NUCLEI AREA WVH,NUCLEI MEAN INTENSITY WVH",
            "P1,A01,1,100,50",
            "P1,A01,1,120,60",
            "P1,A01,2,5,40",
            "P1,B02,1,110,55",
            "P1,B02,1,900,70"
        });
        var metadata = Path.Combine(folder, "metadata.csv");
        await File.WriteAllLinesAsync(metadata, new[] { "Plate,Well,Treatment", "P1,A01,DMSO", "P1,B02,Drug" });

        var settings = new AnalysisSettings
        {
            Manifest = new DatasetManifest
            {
                DatasetName = "Run test",
                FeatureFilePaths = new[] { features },
                MetadataFilePath = metadata,
                OutputRoot = folder
            },
            Metadata = new MetadataMapping { FeaturePlateColumn = "Plate", MetadataPlateColumn = "Plate" },
            Gates = new[]
            {
                new GateDefinition
                {
                    // Only XMinimum and XMaximum are set, so the gate tests nuclear area. Of the
                    // areas 100, 120, 5, 110 and 900, only 100, 120 and 110 lie in 50 to 500.
                    XColumn = "NUCLEI AREA WVH",
                    YColumn = "NUCLEI MEAN INTENSITY WVH",
                    XMinimum = 50,
                    XMaximum = 500,
                    UseLog10 = false
                }
            },
            UseGatedAreaOnly = true
        };

        var result = await new AnalysisRunner().RunAsync(settings);

        // The gate only changes the included count: 5 cells in total, 3 inside it.
        Assert.Equal(5, result.Summary.TotalCellCount);
        Assert.Equal(3, result.Summary.IncludedCellCount);
        // AnnotatedCells keeps every cell, including the two outside the gate, and carries the
        // joined Treatment column.
        Assert.Equal(5, result.AnnotatedCells.RowCount);
        Assert.Contains("Treatment", result.AnnotatedCells.Columns);
        // One summary row per well: A01 and B02.
        Assert.Equal(2, result.WellSummary.RowCount);
        Assert.NotEmpty(result.ExportedFiles);
        Assert.All(result.ExportedFiles, path =>
        {
            Assert.True(File.Exists(path), path);
            Assert.StartsWith(result.OutputFolder, path);
        });
    }

    [Fact]
    public void MetadataJoin_RemoveDilution_DropsMolarAndPercentAmounts()
    {
        // Feature rows carry only Well, and metadata rows add the Treatment that the pseudo-column
        // reads.
        static Dictionary<string, string> Row(string well, string? treatment = null) =>
            treatment is null ? new() { ["Well"] = well } : new() { ["Well"] = well, ["Treatment"] = treatment };
        var mapping = new MetadataMapping
        {
            PseudoColumns = [new MetadataPseudoColumnDefinition { Name = "Compound", Kind = MetadataPseudoColumnKinds.Source, SourceColumn = "Treatment", Transform = MetadataPseudoColumnTransforms.RemoveDilution }]
        };

        var joined = new MetadataJoiner().JoinByMapping(
            [Row("A01"), Row("A02"), Row("A03")],
            [Row("A01", "Drug (10 uM)"), Row("A02", "DMSO 0.1%"), Row("A03", "Ethanol (2 %)")],
            mapping);

        // The transform strips a bracketed molar amount and a bare or bracketed percent, with or
        // without a space before the sign.
        Assert.Equal(["Drug", "DMSO", "Ethanol"], joined.Select(row => row["Compound"]));
    }
}
