/*
 * Checks what the Import page view model reports for the bundled example feature table and for a
 * metadata file with a duplicate key and a missing well. It also checks that inferring marker
 * columns keeps channel WV1 apart from WV10.
 */
using Avalonia.Headless.XUnit;
using Talbevia.Core.Services;
using Xunit;

namespace Talbevia.Tests;

public sealed class ImportPageTests
{
    [AvaloniaFact]
    public void Inspect_ExampleFeatureTable_ShowsShapePlatesAndFeatureGroups()
    {
        var viewModel = ViewModelHarness.Launch();

        viewModel.InspectFeatureTableCommand.Execute(null);
        // The command runs asynchronously, and waiting until it can execute again is how the test
        // knows the inspection has finished.
        ViewModelHarness.WaitUntil(() => viewModel.InspectFeatureTableCommand.CanExecute(null));

        Assert.Equal("96 rows | 7 columns | comma", viewModel.TableShape);
        Assert.Equal("P1, P2", viewModel.PlateIdsLine);
        Assert.Equal(["CELL WV2", "NUCLEI WVH"], viewModel.FeatureGroups.Select(group => group.Name));
    }

    [AvaloniaFact]
    public void LoadMetadata_DuplicateKeyAndMissingWell_EachCountInTheirQaItem()
    {
        var viewModel = ViewModelHarness.Launch();
        // The example metadata matches every sampled row before it is replaced.
        Assert.StartsWith("96 / 96 sampled feature row(s) match metadata", viewModel.MetadataQaSummary);

        // P1 A01 twice, P2 B02 (12 cells) left out.
        viewModel.MetadataPath = Path.Combine(Directory.CreateTempSubdirectory("talbevia-test-").FullName, "metadata.csv");
        File.WriteAllText(viewModel.MetadataPath, "Plate,Well,Treatment\nP1,A01,DMSO\nP1,A01,DMSO\nP1,A02,DMSO\nP1,B01,Drug\nP1,B02,Drug\nP2,A01,DMSO\nP2,A02,DMSO\nP2,B01,Drug\n");
        viewModel.LoadMetadataCommand.Execute(null);
        ViewModelHarness.WaitUntil(() => viewModel.LoadMetadataCommand.CanExecute(null));

        // Leaving out P2 B02 removes its 12 cells, so 96 minus 12 gives 84 matched rows.
        Assert.StartsWith("84 / 96 sampled feature row(s) match metadata", viewModel.MetadataQaSummary);
        var counts = viewModel.MetadataQaItems.ToDictionary(item => item.Label, item => item.Count);
        // The doubled P1 A01 counts once, as one duplicated key.
        Assert.Equal(1, counts["Duplicate metadata keys"]);
        Assert.Equal(1, counts["Feature wells missing metadata"]);
    }

    [Fact]
    public void MarkerColumns_OfChannelWV1_AreNotTakenFromChannelWV10()
    {
        // WV10 is listed before WV1, so matching on a channel prefix would give WV1 the WV10
        // column.
        var mapping = FeatureTableSchemaInferer.Infer(["Well", "CELL MEAN INTENSITY WV10", "CELL MEAN INTENSITY WV1"]);

        Assert.Equal("CELL MEAN INTENSITY WV1", mapping.MarkerIntensityColumns["WV1"]);
        Assert.Equal("CELL MEAN INTENSITY WV10", mapping.MarkerIntensityColumns["WV10"]);
    }
}
