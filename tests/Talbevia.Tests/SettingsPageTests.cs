using Avalonia.Headless.XUnit;
using Xunit;

namespace Talbevia.Tests;

public sealed class SettingsPageTests
{
    [AvaloniaFact]
    public void SavedThenLoaded_RestoresAChangedGateAndThreshold()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("talbevia-settings-").FullName, "settings.json");
        var viewModel = ViewModelHarness.Launch();
        viewModel.GateXMinimum = "100";
        viewModel.GateYMaximum = "450";
        viewModel.ThresholdValue = "1200";
        viewModel.SettingsPath = path;
        viewModel.SaveSettingsCommand.Execute(null);
        ViewModelHarness.WaitUntil(() => viewModel.StatusMessage == "Saved analysis settings.");

        var relaunched = ViewModelHarness.Launch();
        relaunched.SettingsPath = path;
        relaunched.LoadSettingsCommand.Execute(null);
        ViewModelHarness.WaitUntil(() => relaunched.StatusMessage == "Loaded analysis settings.");

        Assert.Equal(("100", "450", "1200"), (relaunched.GateXMinimum, relaunched.GateYMaximum, relaunched.ThresholdValue));
    }
}
