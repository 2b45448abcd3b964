/*
 * Declares immutable, init-only records nested in the view model that carry plate map gate
 * settings: a primary gate, health gate steps, population gates, a selection settings record and a
 * plate field for manual classes. Axis columns and bounds are kept as nullable strings rather than
 * numbers. The defaults in the initializers apply whenever a property is left out of an object
 * initializer.
 */
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private sealed partial record PlateMapMemoryGateSettings
    {
        public bool? UseGatedAreaOnly { get; init; }
        /// <summary>
        /// Defaults to -1, which lies outside every zero-based list index.
        /// </summary>
        public int SelectedHealthGateStepIndex { get; init; } = -1;
        public int SelectedPopulationGateIndex { get; init; } = -1;
    }

    private sealed record PlateMapMemoryPrimaryGate
    {
        public string? XColumn { get; init; }
        public string? YColumn { get; init; }
        public string? XMinimum { get; init; }
        public string? XMaximum { get; init; }
        public string? YMinimum { get; init; }
        public string? YMaximum { get; init; }
        /// <summary>
        /// Log scaling is on by default here, as in the population gate record.
        /// </summary>
        public bool UseLog10 { get; init; } = true;
    }

    private sealed record PlateMapMemoryHealthGateStep
    {
        public string Name { get; init; } = "Gate";
        public string? XColumn { get; init; }
        public string? YColumn { get; init; }
        public string? XMinimum { get; init; }
        public string? XMaximum { get; init; }
        public string? YMinimum { get; init; }
        public string? YMaximum { get; init; }
        /// <summary>
        /// Defaults to false, unlike the primary and population gate records.
        /// </summary>
        public bool UseLog10 { get; init; }
        public bool IsEnabled { get; init; } = true;
        /// <summary>
        /// Null leaves the overlay choice unset, which is distinct from an explicit true or false.
        /// </summary>
        public bool? ShowOverlay { get; init; }
        public string SourceKey { get; init; } = "memory";
    }

    private sealed record PlateMapMemoryPopulationGate
    {
        public string Name { get; init; } = "Population";
        public string ColorHex { get; init; } = "#62C7B4";
        public string SourceKey { get; init; } = "health";
        public string? XColumn { get; init; }
        public string? YColumn { get; init; }
        public string? XMinimum { get; init; }
        public string? XMaximum { get; init; }
        public string? YMinimum { get; init; }
        public string? YMaximum { get; init; }
        public PopulationGateShape Shape { get; init; }
        public bool UseLog10 { get; init; } = true;
        public bool? ShowOverlay { get; init; }
        /// <summary>
        /// Starts as an empty collection, so a record built without points holds no null here
        /// unless null is set explicitly.
        /// </summary>
        public IReadOnlyList<PopulationGatePoint> PolygonPoints { get; init; } = [];
    }

    private sealed partial record PlateMapMemoryManualClass
    {
        public string? Plate { get; init; }
    }
}
