/*
 * Checks the settings page in two ways. Gate bounds and a threshold saved to a settings file must
 * come back in a separate launch that loads the file. Setting the output folder through the page's
 * text box must enable the Export page and its cells export button. The second test shows the real
 * MainWindow headlessly and finds controls in the logical tree by their text.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Talbevia.Avalonia;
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
        // Saving finishes asynchronously, so the test waits for the status message that marks
        // success.
        ViewModelHarness.WaitUntil(() => viewModel.StatusMessage == "Saved analysis settings.");

        // A separate view model, so the values checked below can only have come through the file.
        var relaunched = ViewModelHarness.Launch();
        relaunched.SettingsPath = path;
        relaunched.LoadSettingsCommand.Execute(null);
        ViewModelHarness.WaitUntil(() => relaunched.StatusMessage == "Loaded analysis settings.");

        Assert.Equal(("100", "450", "1200"), (relaunched.GateXMinimum, relaunched.GateYMaximum, relaunched.ThresholdValue));
    }

    [AvaloniaFact]
    public void OutputFolder_SetOnSettingsPage_UnlocksExportAndAggregationExport()
    {
        var viewModel = ViewModelHarness.Launch();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // The aggregation source is prepared and must be current first, so the export controls
        // below change only with the output folder.
        viewModel.PrepareAggregationSourceCommand.Execute(null);
        ViewModelHarness.WaitUntil(() => viewModel.IsPreparedAggregationSourceCurrent && !viewModel.IsBusy);
        viewModel.OpenSettingsCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var exportPage = viewModel.WorkflowNavigationItems.First(item => item.Title == "Export");
        var exportCellsButton = window.GetLogicalDescendants().OfType<Button>().First(button => Equals(button.Content, "Export cells now"));
        Assert.False(exportPage.IsEnabled);
        Assert.False(exportCellsButton.IsEffectivelyEnabled);

        // Only the title whose logical ancestors are all visible belongs to the page now shown,
        // which avoids matching a hidden copy.
        var title = window.GetLogicalDescendants().OfType<TextBlock>().First(block => block.Text == "OUTPUT FOLDER" && block.GetLogicalAncestors().OfType<Control>().All(control => control.IsVisible));
        var panel = (Panel)title.GetLogicalParent()!;
        // The folder box is the only TextBox in the Grid that follows the title in the same panel.
        var folderBox = ((Grid)panel.Children[panel.Children.IndexOf(title) + 1]).Children.OfType<TextBox>().Single();
        folderBox.Text = Directory.CreateTempSubdirectory("talbevia-test-").FullName;
        // Running the jobs lets the text reach the view model before the enabled states are
        // checked.
        Dispatcher.UIThread.RunJobs();

        Assert.True(exportPage.IsEnabled);
        Assert.True(exportCellsButton.IsEffectivelyEnabled);
        window.Close();
    }
}
