/*
 * Checks how the manifest service handles two cases: a camel-case JSON manifest is loaded and can
 * be summarized, and a missing manifest throws a FileNotFoundException that carries its path. Each
 * test writes into its own new temporary folder, so the tests share no files.
 */
using Talbevia.Core.Services;
using Xunit;

namespace Talbevia.Tests;

public sealed class ManifestTests
{
    [Fact]
    public void LoadForLaunch_ReadsCamelCaseManifest()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "manifest.json");
        // The second feature path is whitespace only, and the test expects one feature table, so
        // that blank entry must not be counted.
        File.WriteAllText(path, """
            {
              "datasetName": "Screen 7",
              "selectedAnalyses": [ { "plateId": "P1", "featureTablePaths": [ "a.txt", " " ] } ],
              "channels": [ { "index": 1, "name": "DAPI" } ]
            }
            """);

        var summary = ManifestSummarizer.Summarize(new FiveAnalysisManifestService().LoadForLaunch(path));

        Assert.Equal("Screen 7", summary.DisplayName);
        Assert.Equal(1, summary.FeatureTableCount);
        Assert.Equal(1, summary.ChannelCount);
    }

    [Fact]
    public void LoadForLaunch_MissingManifest_ThrowsFileNotFoundNamingThePath()
    {
        // Only the folder is created here, so the file named by this path does not exist.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "missing.json");

        var error = Assert.Throws<FileNotFoundException>(() => new FiveAnalysisManifestService().LoadForLaunch(path));

        // The app shows "Manifest load failed: " + this message.
        Assert.Contains(path, error.Message);
        // The exception's FileName must be the exact path, not just text somewhere in the message.
        Assert.Equal(path, error.FileName);
    }
}
