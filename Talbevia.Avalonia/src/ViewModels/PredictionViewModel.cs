/*
 * Bindable view models for the prediction screen. Most are read-only wrappers that copy model
 * results (class metrics, confusion cells, feature statistics, score-only summaries) into display
 * strings, or label model-family, ranking, normalization and holdout choices. The mutable ones are
 * the class role, which switches a class between training and score-only control, and the feature
 * option and group pair. In that pair, a selection can only be held by an eligible feature, and
 * group commands act only on currently visible features.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed class PredictionHoldoutUnitOptionViewModel
{
    public PredictionHoldoutUnitOptionViewModel(PredictionHoldoutUnit unit, string label)
    {
        Unit = unit;
        Label = label;
    }

    public PredictionHoldoutUnit Unit { get; }

    public string Label { get; }
}

public sealed class PredictionModelOptionViewModel
{
    public PredictionModelOptionViewModel(
        ClassificationModelFamily family,
        string label,
        string status,
        bool isAvailable)
    {
        Family = family;
        Label = label;
        Status = status;
        IsAvailable = isAvailable;
    }

    public ClassificationModelFamily Family { get; }

    public string Label { get; }

    public string Status { get; }

    public bool IsAvailable { get; }

    /// <summary>
    /// This adds a "current" or "planned" tag after the label, based on availability.
    /// </summary>
    public string DisplayLabel => IsAvailable ? $"{Label} | current" : $"{Label} | planned";

    public IBrush StatusBrush
    {
        // A new brush is created on each read.
        get => IsAvailable
            ? new SolidColorBrush(Color.Parse("#62C7B4"))
            : new SolidColorBrush(Color.Parse("#7F8A94"));
    }
}

public sealed class PredictionClassMetricViewModel
{
    public PredictionClassMetricViewModel(ClassificationClassMetrics metric)
    {
        ClassLabel = metric.ClassLabel;
        Support = metric.Support;
        PredictedCount = metric.PredictedCount;
        Precision = metric.Precision;
        Recall = metric.Recall;
        F1 = metric.F1;
    }

    public string ClassLabel { get; }

    public int Support { get; }

    public int PredictedCount { get; }

    public double Precision { get; }

    public double Recall { get; }

    public double F1 { get; }

    public string Summary => $"{ClassLabel}: precision {Precision:P1}, recall {Recall:P1}, F1 {F1:P1}";

    public string Counts => $"support {Support:N0}; predicted {PredictedCount:N0}";
}

public sealed class PredictionScoreOnlyClassSummaryViewModel
{
    public PredictionScoreOnlyClassSummaryViewModel(PredictionScoreOnlyClassSummary summary)
    {
        ClassLabel = summary.ClassLabel;
        RowCount = summary.RowCount;
        PredictionCounts = summary.PredictionCounts;
    }

    public string ClassLabel { get; }

    public int RowCount { get; }

    public IReadOnlyDictionary<string, int> PredictionCounts { get; }

    public string Summary => $"{ClassLabel}: {RowCount:N0} score-only row(s)";

    public string Distribution
    {
        get
        {
            if (PredictionCounts.Count == 0)
            {
                return "No predictions were produced.";
            }

            // Entries are sorted by count (highest first), with ties broken by ordinal key order.
            // Each percentage is taken over RowCount, floored at 1 to avoid dividing by zero. For
            // example, 200 rows with A=150 and B=50 give "A 75.0% (150), B 25.0% (50)".
            return string.Join(", ", PredictionCounts
                .OrderByDescending(item => item.Value)
                .ThenBy(item => item.Key, StringComparer.Ordinal)
                .Select(item => $"{item.Key} {(double)item.Value / Math.Max(1, RowCount):P1} ({item.Value:N0})"));
        }
    }
}

public sealed class PredictionClassRoleViewModel : ObservableObject
{
    public const string TrainingRole = "Train";
    public const string ScoreOnlyControlRole = "Score-only control";

    private bool _isTraining;
    /// <summary>
    /// The index stays 0 until SetTrainingClassIndex is called, so the training label reads "Train
    /// 0".
    /// </summary>
    private int _trainingClassIndex;

    public PredictionClassRoleViewModel(string classLabel, bool isTraining)
    {
        ClassLabel = classLabel;
        _isTraining = isTraining;
    }

    public string ClassLabel { get; }

    public int TrainingClassIndex => _trainingClassIndex;

    public string TrainingRoleLabel => $"{TrainingRole} {TrainingClassIndex}";

    /// <summary>
    /// A new list is built on each read so it always contains the current numbered training label.
    /// </summary>
    public IReadOnlyList<string> RoleOptions => [TrainingRoleLabel, ScoreOnlyControlRole];

    public bool IsTraining
    {
        get => _isTraining;
        set
        {
            if (SetProperty(ref _isTraining, value))
            {
                OnPropertyChanged(nameof(RoleLabel));
                OnPropertyChanged(nameof(SelectedRole));
            }
        }
    }

    public string RoleLabel => IsTraining ? TrainingRoleLabel : ScoreOnlyControlRole;

    public string SelectedRole
    {
        get => RoleLabel;
        // Any value other than the exact score-only text marks the class as training, including
        // null or an older "Train n" label.
        set => IsTraining = !string.Equals(value, ScoreOnlyControlRole, StringComparison.Ordinal);
    }

    public void SetTrainingClassIndex(int index)
    {
        // A negative index is clamped to 0. Every property that embeds the index is then
        // re-announced, so the option list and selected label stay in step.
        index = Math.Max(0, index);
        if (_trainingClassIndex == index)
        {
            return;
        }

        _trainingClassIndex = index;
        OnPropertyChanged(nameof(TrainingClassIndex));
        OnPropertyChanged(nameof(TrainingRoleLabel));
        OnPropertyChanged(nameof(RoleOptions));
        OnPropertyChanged(nameof(RoleLabel));
        OnPropertyChanged(nameof(SelectedRole));
    }
}

public sealed class PredictionConfusionCellViewModel
{
    public PredictionConfusionCellViewModel(ClassificationConfusionMatrixCell cell)
    {
        ActualClass = cell.ActualClass;
        PredictedClass = cell.PredictedClass;
        Count = cell.Count;
    }

    public string ActualClass { get; }

    public string PredictedClass { get; }

    public int Count { get; }

    public string Summary => ActualClass + " -> " + PredictedClass;
}

public sealed class PredictionFeatureStatisticViewModel
{
    public PredictionFeatureStatisticViewModel(ClassificationFeatureStatistics statistic)
    {
        FeatureColumn = statistic.FeatureColumn;
        Mean = statistic.Mean;
        StandardDeviation = statistic.StandardDeviation;
        TrainingValueCount = statistic.TrainingValueCount;
    }

    public string FeatureColumn { get; }

    public double Mean { get; }

    public double StandardDeviation { get; }

    public int TrainingValueCount { get; }

    public string Summary => $"{FeatureColumn}: mean {Mean:G4}, sd {StandardDeviation:G4}";

    public string CountLabel => $"{TrainingValueCount:N0} train values";
}

public sealed class PredictionRankingMethodOptionViewModel
{
    public PredictionRankingMethodOptionViewModel(
        PredictionFeatureRankingMethod method,
        string label,
        string description)
    {
        Method = method;
        Label = label;
        Description = description;
    }

    public PredictionFeatureRankingMethod Method { get; }

    public string Label { get; }

    public string Description { get; }
}

public sealed class PredictionNormalizationOptionViewModel
{
    public PredictionNormalizationOptionViewModel(PredictionNormalizationKind kind, string label, string description)
    {
        Kind = kind;
        Label = label;
        Description = description;
    }

    public PredictionNormalizationKind Kind { get; }

    public string Label { get; }

    public string Description { get; }
}

public sealed class PredictionFeatureOptionViewModel : ObservableObject
{
    private bool _isSelected;
    private bool _isVisible = true;

    public PredictionFeatureOptionViewModel(PredictionFeatureDescriptor descriptor, bool isSelected)
    {
        Descriptor = descriptor;
        // An ineligible feature can never start out selected, whatever the caller asks.
        _isSelected = isSelected && descriptor.IsEligible;
    }

    public PredictionFeatureDescriptor Descriptor { get; private set; }

    public string ColumnName => Descriptor.ColumnName;

    public PredictionFeatureFamily Family => Descriptor.Family;

    public PredictionFeatureDataType DataType => Descriptor.DataType;

    public bool IsEligible => Descriptor.IsEligible;

    public bool IsAutoPruned => Descriptor.IsAutoPruned;

    public int Rank => Descriptor.Rank;

    /// <summary>
    /// A rank of zero or less means the feature is unranked, and it shows "-".
    /// </summary>
    public string RankLabel => Rank <= 0 ? "-" : $"#{Rank:N0}";

    public string ScoreLabel =>
        Rank <= 0
            ? "-"
            : Descriptor.CombinedScore.ToString("0.###", CultureInfo.InvariantCulture);

    public string DataTypeLabel => DataType switch
    {
        PredictionFeatureDataType.Integer => "Integer",
        PredictionFeatureDataType.FloatingPoint => "Floating point",
        PredictionFeatureDataType.String => "String",
        _ => "Unknown",
    };

    /// <summary>
    /// Blank facets are skipped, so only the parts that exist are joined with " | ".
    /// </summary>
    public string FacetSummary =>
        string.Join(
            " | ",
            new[]
            {
                DataTypeLabel,
                Descriptor.Compartment,
                Descriptor.Wavelength,
                Descriptor.SegmentationMask,
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Pruning reasons take priority; otherwise an unranked feature gets a generic line and a
    /// ranked one gets its ranking details.
    /// </summary>
    public string DiagnosticSummary =>
        Descriptor.PruningReasons.Count > 0
            ? string.Join(" ", Descriptor.PruningReasons)
            : Rank <= 0
                ? "Eligible numeric predictor."
                : Descriptor.RankingDetails;

    public IBrush StatusBrush
    {
        get
        {
            // Gray marks an ineligible feature, goldenrod an auto-pruned one, and the accent
            // colour any other.
            if (!IsEligible)
            {
                return Brushes.Gray;
            }

            return IsAutoPruned
                ? Brushes.Goldenrod
                : new SolidColorBrush(Color.Parse("#62C7B4"));
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        // Selecting an ineligible feature stores false, so the eligibility rule holds however the
        // value is set.
        set => SetProperty(ref _isSelected, value && IsEligible);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public void UpdateDescriptor(PredictionFeatureDescriptor descriptor, bool isSelected)
    {
        Descriptor = descriptor;
        // The field is written directly, bypassing SetProperty, so IsSelected is always
        // re-announced. The selection is again forced to false for an ineligible descriptor.
        _isSelected = isSelected && descriptor.IsEligible;
        OnPropertyChanged(nameof(Descriptor));
        OnPropertyChanged(nameof(Family));
        OnPropertyChanged(nameof(DataType));
        OnPropertyChanged(nameof(IsEligible));
        OnPropertyChanged(nameof(IsAutoPruned));
        OnPropertyChanged(nameof(Rank));
        OnPropertyChanged(nameof(RankLabel));
        OnPropertyChanged(nameof(ScoreLabel));
        OnPropertyChanged(nameof(DataTypeLabel));
        OnPropertyChanged(nameof(FacetSummary));
        OnPropertyChanged(nameof(DiagnosticSummary));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(IsSelected));
    }
}

public sealed class PredictionFeatureGroupViewModel : ObservableObject
{
    private bool _isVisible = true;

    public PredictionFeatureGroupViewModel(
        PredictionFeatureFamily family,
        string label,
        IEnumerable<PredictionFeatureOptionViewModel> features)
    {
        Family = family;
        Label = label;
        Features = new ObservableCollection<PredictionFeatureOptionViewModel>(features);
        // Only features that are both eligible and visible are selected; features hidden by a
        // filter keep their current state.
        SelectAllCommand = new RelayCommand(() =>
        {
            foreach (PredictionFeatureOptionViewModel feature in Features.Where(
                         feature => feature.IsEligible && feature.IsVisible))
            {
                feature.IsSelected = true;
            }
        });
        ClearCommand = new RelayCommand(() =>
        {
            // Only visible features are cleared, so hidden selections survive.
            foreach (PredictionFeatureOptionViewModel feature in Features.Where(feature => feature.IsVisible))
            {
                feature.IsSelected = false;
            }
        });
    }

    public PredictionFeatureFamily Family { get; }

    public string Label { get; }

    public ObservableCollection<PredictionFeatureOptionViewModel> Features { get; }

    public RelayCommand SelectAllCommand { get; }

    public RelayCommand ClearCommand { get; }

    /// <summary>
    /// This is counted on each read and only refreshes in the view when RefreshVisibility announces
    /// it.
    /// </summary>
    public int VisibleCount => Features.Count(feature => feature.IsVisible);

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    /// <summary>
    /// The group does not watch its features, so this must be called after their IsVisible values
    /// change. The group hides itself when none of its features remain visible.
    /// </summary>
    public void RefreshVisibility()
    {
        IsVisible = Features.Any(feature => feature.IsVisible);
        OnPropertyChanged(nameof(VisibleCount));
    }
}
