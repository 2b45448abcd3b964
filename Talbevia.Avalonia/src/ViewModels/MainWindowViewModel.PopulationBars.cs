using Avalonia.Media;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// One bar per class of the configuration's colour column (the class layout), ordered by
    /// class name; each bar counts the populations its rows are assigned to. Without a colour
    /// column every row falls in "All cells"; a blank class value counts as "Unknown".
    /// </summary>
    private PopulationClassBarViewModel[] BuildPopulationClassBars(
        IReadOnlyList<int> rowIndices,
        PlotProjection projection,
        PlotConfiguration configuration,
        IReadOnlyDictionary<string, Color> populationColors,
        Func<int, PopulationPreviewAssignment> getAssignment)
    {
        var classColumn = configuration.ColorColumn;
        var classes = new Dictionary<string, PopulationClassAccumulator>(StringComparer.OrdinalIgnoreCase);
        foreach (var rowIndex in rowIndices)
        {
            var className = "All cells";
            if (!string.IsNullOrWhiteSpace(classColumn))
            {
                projection.Table.TryGetString(rowIndex, classColumn, out var value);
                className = string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
            }

            if (!classes.TryGetValue(className, out var accumulator))
            {
                accumulator = new PopulationClassAccumulator(className);
                classes.Add(className, accumulator);
            }

            accumulator.Add(getAssignment(projection.GetSourceRowIndex(rowIndex)).Label);
        }

        return classes.Values
            .OrderBy(accumulator => accumulator.ClassName, StringComparer.OrdinalIgnoreCase)
            .Select(accumulator => accumulator.ToViewModel(populationColors))
            .ToArray();
    }
}
