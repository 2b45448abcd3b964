/*
 * View models for dose-response screens: a selectable feature option with its score, and a
 * read-only wrapper that turns a fit result into labels. Numbers are formatted with the invariant
 * culture, and missing or unusable values show as "-".
 */
using System.Globalization;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed class DoseResponseFeatureOptionViewModel : ObservableObject
{
    private bool _isSelected;

    public DoseResponseFeatureOptionViewModel(
        string responseColumn,
        string wavelength,
        double score,
        bool isSelected)
    {
        ResponseColumn = responseColumn;
        Wavelength = string.IsNullOrWhiteSpace(wavelength) ? "-" : wavelength;
        Score = score;
        _isSelected = isSelected;
    }

    public string ResponseColumn { get; }
    public string Wavelength { get; }
    public double Score { get; }
    /// <summary>
    /// !(Score &gt; 0) also catches zero, negative values and NaN; e.g. 1.23456 shows as "1.235".
    /// </summary>
    public string ScoreLabel => !(Score > 0)
        ? "-"
        : Score.ToString("0.###", CultureInfo.InvariantCulture);
    public string Summary => $"{Wavelength} | score {ScoreLabel}";

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

public sealed class DoseResponseFitResultViewModel
{
    public DoseResponseFitResultViewModel(DoseResponseFitResult result)
    {
        Result = result;
    }

    public DoseResponseFitResult Result { get; }
    public string ResponseColumn => Result.ResponseColumn;
    public string Wavelength => string.IsNullOrWhiteSpace(Result.Wavelength) ? "-" : Result.Wavelength;
    /// <summary>
    /// Without a model, the status name is used instead.
    /// </summary>
    public string ModelLabel => Result.Model?.ToString() ?? Result.Status.ToString();
    public string StatusLabel => Result.Status.ToString();
    public string EC50Label => FormatNullable(Result.EC50);
    public string HillSlopeLabel => FormatNullable(Result.HillSlope);
    public string RSquaredLabel => Result.RSquared is null
        ? "-"
        : Result.RSquared.Value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// The quality score is shown only for a successful fit.
    /// </summary>
    public string QualityLabel => Result.Status == DoseResponseFitStatus.Success
        ? Result.QualityScore.ToString("0.###", CultureInfo.InvariantCulture)
        : "-";
    public string Summary => Result.Status == DoseResponseFitStatus.Success
        ? $"{Wavelength} | EC50 {EC50Label} | R2 {RSquaredLabel} | n={Result.ObservationCount:N0}"
        : $"{Wavelength} | {Result.Message}";
    /// <summary>
    /// Success is green, InsufficientData is goldenrod, and every other status is coral.
    /// </summary>
    public IBrush StatusBrush => Result.Status switch
    {
        DoseResponseFitStatus.Success => Brushes.MediumSeaGreen,
        DoseResponseFitStatus.InsufficientData => Brushes.Goldenrod,
        _ => Brushes.LightCoral
    };

    private static string FormatNullable(double? value)
    {
        // Null, NaN and infinite values all show as "-".
        if (value is null || !double.IsFinite(value.Value))
        {
            return "-";
        }

        var number = value.Value;
        // Very large or very small nonzero magnitudes use exponent form: 250000 gives "2.5e5" and
        // 0.0004 gives "4e-4", while 12.34567 gives "12.346" and 0 gives "0".
        return Math.Abs(number) >= 100000 || (Math.Abs(number) is > 0 and < 0.001)
            ? number.ToString("0.###e0", CultureInfo.InvariantCulture)
            : number.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
