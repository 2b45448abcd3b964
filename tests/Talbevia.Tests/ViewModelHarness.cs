using System.Diagnostics;
using Avalonia.Threading;
using Talbevia.Avalonia.ViewModels;
using Xunit;

namespace Talbevia.Tests;

/// <summary>
/// The main view model as App makes it, launched with a manifest argument, and a pump that lets
/// its unawaited loads finish on the headless UI thread.
/// </summary>
internal static class ViewModelHarness
{
    /// <summary>Launches with the manifest and waits until the metadata and the feature preview are in.</summary>
    public static MainWindowViewModel Launch(string manifestPath = "example/manifest.json")
    {
        var viewModel = new MainWindowViewModel();
        Assert.True(viewModel.LoadManifestFromArguments([manifestPath]));
        WaitUntil(() => !viewModel.IsProgressActive && viewModel.FeatureColumnOptions.Count > 0);
        return viewModel;
    }

    /// <summary>Runs the UI thread's jobs until the condition holds.</summary>
    public static void WaitUntil(Func<bool> condition, int timeoutMilliseconds = 30000)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition())
            {
                return;
            }
            if (clock.ElapsedMilliseconds > timeoutMilliseconds)
            {
                throw new TimeoutException("The view model did not reach the expected state.");
            }
            Thread.Sleep(10);
        }
    }

    /// <summary>Waits for a task the view model started and rethrows its fault.</summary>
    public static void Run(Task task)
    {
        WaitUntil(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Writes a feature table and a manifest naming it into a new temporary folder and returns the
    /// manifest's path.
    /// </summary>
    public static string WriteManifest(string featureCsv, string? metadataCsv = null)
    {
        var folder = Directory.CreateTempSubdirectory("talbevia-test-").FullName;
        var featurePath = Path.Combine(folder, "features.csv");
        File.WriteAllText(featurePath, featureCsv);
        var plateWellFields = string.Empty;
        if (metadataCsv is not null)
        {
            File.WriteAllText(Path.Combine(folder, "metadata.csv"), metadataCsv);
            plateWellFields = """
                , "plateWellFields": [ { "plateId": "P1", "reference": { "filePath": "metadata.csv", "format": "comma", "plateColumn": "Plate", "wellColumn": "Well", "classColumn": "Treatment" } } ]
                """;
        }
        var manifestPath = Path.Combine(folder, "manifest.json");
        File.WriteAllText(manifestPath, $$"""
            { "manifestVersion": "1", "datasetName": "Test", "selectedAnalyses": [ { "analysisType": "Segmentation", "plateId": "P1", "featureTablePaths": [ "{{featurePath.Replace("\\", "\\\\")}}" ] } ]{{plateWellFields}} }
            """);
        return manifestPath;
    }
}
