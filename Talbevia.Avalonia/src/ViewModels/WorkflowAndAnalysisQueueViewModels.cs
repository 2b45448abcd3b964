/*
 * View models for the sidebar navigation entries, the workflow step list, the selected analyses
 * and the roadmap entries. The two observable classes keep a backing field for each settable value
 * and compute the rest (brush, glyph, tooltip, description, opacity) on read. Each setter that
 * changes a value also raises change notifications for the computed properties that read it, so
 * bound views refresh. SelectedAnalysisViewModel replaces blank manifest fields with placeholders
 * and shortens the folder path to its last segment for display.
 */
using System;
using System.IO;
using Avalonia.Media;
using System.Text.Json;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed class NavigationItemViewModel : ObservableObject
{
    private bool _isSelected;
    private bool _isEnabled;
    private string _status;
    private WorkflowStepState _state;
    private string _disabledReason = string.Empty;
    private bool _showLabels = true;

    public NavigationItemViewModel(string title, string key, string description, bool isEnabled = true, string status = "Not started", WorkflowStepState state = WorkflowStepState.Waiting)
    {
        Title = title;
        Key = key;
        Description = description;
        _isEnabled = isEnabled;
        _status = status;
        _state = state;
    }

    public string Title { get; }

    public string Key { get; }

    public string Description { get; }

    /// <summary>The sidebar badge's symbol.</summary>
    public string Glyph { get; init; } = string.Empty;

    /// <summary>
    /// Shows the disabled reason only when the item is disabled and a non-blank reason is set; an
    /// enabled item, or a disabled one without a reason, shows Description.
    /// </summary>
    public string DisplayDescription => IsEnabled || string.IsNullOrWhiteSpace(DisabledReason) ? Description : DisabledReason;

    public string Tooltip
    {
        get
        {
            // Uses the same rule as DisplayDescription; for example, Title "Segment" with Status
            // "Done", enabled, gives "Segment — Done. " followed by the description.
            var detail = IsEnabled || string.IsNullOrWhiteSpace(DisabledReason) ? Description : DisabledReason;
            return $"{Title} — {Status}. {detail}";
        }
    }

    public string Status
    {
        get => _status;
        set
        {
            // SetProperty returns true only when the value actually changed, so Tooltip is
            // re-announced only then.
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(Tooltip));
            }
        }
    }

    public WorkflowStepState State
    {
        get => _state;
        set
        {
            if (SetProperty(ref _state, value))
            {
                // The computed properties have no setters of their own, so each one that reads
                // State must be announced here, or bound views keep showing the old brush, glyph
                // and tooltip.
                OnPropertyChanged(nameof(IndicatorBrush));
                OnPropertyChanged(nameof(StatusGlyph));
                OnPropertyChanged(nameof(Tooltip));
            }
        }
    }

    /// <summary>
    /// Waiting, and any state not listed, falls back to gray.
    /// </summary>
    public IBrush IndicatorBrush => State switch
    {
        WorkflowStepState.Active => Brushes.LightSkyBlue,
        WorkflowStepState.Done => Brushes.MediumSeaGreen,
        WorkflowStepState.Warning => Brushes.Goldenrod,
        WorkflowStepState.Error => Brushes.IndianRed,
        _ => Brushes.LightSlateGray
    };


    public string StatusGlyph => State switch
    {
        WorkflowStepState.Active => "◐",
        WorkflowStepState.Done => "✓",
        WorkflowStepState.Warning => "!",
        WorkflowStepState.Error => "✕",
        _ => "○"
    };

    public bool ShowLabels
    {
        get => _showLabels;
        set => SetProperty(ref _showLabels, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Opacity, DisplayDescription and Tooltip all read IsEnabled.
            if (SetProperty(ref _isEnabled, value))
            {
                OnPropertyChanged(nameof(Opacity));
                OnPropertyChanged(nameof(DisplayDescription));
                OnPropertyChanged(nameof(Tooltip));
            }
        }
    }

    public string DisabledReason
    {
        get => _disabledReason;
        set
        {
            if (SetProperty(ref _disabledReason, value))
            {
                // DisplayDescription and Tooltip read the reason only while the item is disabled,
                // but both are announced on every change.
                OnPropertyChanged(nameof(DisplayDescription));
                OnPropertyChanged(nameof(Tooltip));
            }
        }
    }

    /// <summary>
    /// Disabled items are dimmed to 42% opacity.
    /// </summary>
    public double Opacity => IsEnabled ? 1.0 : 0.42;
}

public sealed class SelectedAnalysisViewModel
{
    public SelectedAnalysisViewModel(SelectedAnalysisManifestItem item)
    {
        // Blank or whitespace fields fall back to "Analysis" or "-", so the display properties are
        // never blank.
        AnalysisType = string.IsNullOrWhiteSpace(item.AnalysisType) ? "Analysis" : item.AnalysisType;
        PlateId = string.IsNullOrWhiteSpace(item.PlateId) ? "-" : item.PlateId;
        AnalysisFolder = string.IsNullOrWhiteSpace(item.AnalysisFolder) ? "-" : item.AnalysisFolder;
        // Runs after AnalysisFolder is assigned so that it reads the value with the placeholder
        // already applied.
        AnalysisFolderDisplay = BuildFolderDisplay(AnalysisFolder);
        FeatureTableCount = item.FeatureTablePaths.Count;
    }

    public string AnalysisType { get; }

    public string PlateId { get; }

    public string AnalysisFolder { get; }

    public string AnalysisFolderDisplay { get; }

    public int FeatureTableCount { get; }

    private static string BuildFolderDisplay(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path == "-")
            return "-";

        // Trailing separators are trimmed first, so "/data/run1/" gives "run1" instead of an empty
        // name; if the name is still blank, as for a root path such as "/", the full path is
        // returned.
        var folderName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrWhiteSpace(folderName) ? path : folderName;
    }
}

public sealed class WorkflowStepViewModel : ObservableObject
{
    private string _status;
    private WorkflowStepState _state;

    public WorkflowStepViewModel(string name, string status, WorkflowStepState state)
    {
        Name = name;
        _status = status;
        _state = state;
    }

    public string Name { get; }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public WorkflowStepState State
    {
        get => _state;
        set
        {
            if (SetProperty(ref _state, value))
            {
                // Of the computed properties here, only IndicatorBrush reads State, so it is the
                // only one announced.
                OnPropertyChanged(nameof(IndicatorBrush));
            }
        }
    }

    public IBrush IndicatorBrush => State switch
    {
        WorkflowStepState.Active => Brushes.LightSkyBlue,
        WorkflowStepState.Done => Brushes.MediumSeaGreen,
        WorkflowStepState.Warning => Brushes.Goldenrod,
        WorkflowStepState.Error => Brushes.IndianRed,
        _ => Brushes.LightSlateGray
    };
}

public sealed class RoadmapItemViewModel
{
    public RoadmapItemViewModel(string title, string detail)
    {
        Title = title;
        Detail = detail;
    }

    public string Title { get; }

    public string Detail { get; }
}
