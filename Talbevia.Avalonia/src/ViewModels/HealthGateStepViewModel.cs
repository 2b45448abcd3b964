/*
 * Holds the editable settings and the latest preview counts for one step in a sequence of health
 * gates, with column names and axis bounds kept as raw text. Counts arrive only through
 * SetPreview, and the step's place in the sequence only through SetSequenceContext. Summary is
 * rebuilt on every read from the names, counts and sequence fields, so each setter that feeds it
 * also announces Summary whenever SetProperty reports a change.
 */
using System;
using Talbevia.Avalonia.Mvvm;

namespace Talbevia.Avalonia.ViewModels;

public sealed class HealthGateStepViewModel : ObservableObject
{
  private string _name;
  private string _xColumn;
  private string _yColumn;
  private string _xMinimum;
  private string _xMaximum;
  private string _yMinimum;
  private string _yMaximum;
  private bool _useLog10;
  private bool _isEnabled = true;
  private bool _showOverlay = true;
  private int _passCount;
  private int _totalCount;
  private int _missingCount;
  /// <summary>
  /// Sequence position starts at 1 with the default label, and SetSequenceContext keeps it that
  /// way: the number never drops below 1 and a blank label becomes the same default.
  /// </summary>
  private int _sequenceNumber = 1;
  private string _sequenceSourceLabel = "after primary";

  public HealthGateStepViewModel(
    string name,
    string xColumn,
    string yColumn,
    string xMinimum,
    string xMaximum,
    string yMinimum,
    string yMaximum,
    bool useLog10,
    string sourceKey)
  {
    _name = name;
    _xColumn = xColumn;
    _yColumn = yColumn;
    _xMinimum = xMinimum;
    _xMaximum = xMaximum;
    _yMinimum = yMinimum;
    _yMaximum = yMaximum;
    _useLog10 = useLog10;
    SourceKey = sourceKey;
  }

  public string SourceKey { get; }

  public string Name
  {
    get => _name;
    set
    {
      if (SetProperty(ref _name, value))
        OnPropertyChanged(nameof(Summary));
    }
  }

  public string XColumn
  {
    get => _xColumn;
    set
    {
      if (SetProperty(ref _xColumn, value))
        OnPropertyChanged(nameof(Summary));
    }
  }

  public string YColumn
  {
    get => _yColumn;
    set
    {
      if (SetProperty(ref _yColumn, value))
        OnPropertyChanged(nameof(Summary));
    }
  }

  /// <summary>
  /// The four bounds feed no computed property here, so their setters announce only themselves.
  /// </summary>
  public string XMinimum
  {
    get => _xMinimum;
    set => SetProperty(ref _xMinimum, value);
  }

  public string XMaximum
  {
    get => _xMaximum;
    set => SetProperty(ref _xMaximum, value);
  }

  public string YMinimum
  {
    get => _yMinimum;
    set => SetProperty(ref _yMinimum, value);
  }

  public string YMaximum
  {
    get => _yMaximum;
    set => SetProperty(ref _yMaximum, value);
  }

  public bool UseLog10
  {
    get => _useLog10;
    set => SetProperty(ref _useLog10, value);
  }

  public bool IsEnabled
  {
    get => _isEnabled;
    set => SetProperty(ref _isEnabled, value);
  }

  public bool ShowOverlay
  {
    get => _showOverlay;
    set => SetProperty(ref _showOverlay, value);
  }

  public int PassCount
  {
    get => _passCount;
    private set
    {
      if (SetProperty(ref _passCount, value))
      {
        OnPropertyChanged(nameof(FractionLabel));
        OnPropertyChanged(nameof(Summary));
      }
    }
  }

  public int TotalCount
  {
    get => _totalCount;
    private set
    {
      if (SetProperty(ref _totalCount, value))
      {
        OnPropertyChanged(nameof(FractionLabel));
        OnPropertyChanged(nameof(Summary));
      }
    }
  }

  public int MissingCount
  {
    get => _missingCount;
    private set
    {
      if (SetProperty(ref _missingCount, value))
        OnPropertyChanged(nameof(Summary));
    }
  }

  /// <summary>
  /// A zero total shows a dash, which also keeps the division from running. Otherwise, 250 of 1000
  /// in an en-US culture reads 250/1,000 (25.0%).
  /// </summary>
  public string FractionLabel => TotalCount == 0
    ? "-"
    : $"{PassCount:N0}/{TotalCount:N0} ({PassCount / (double)TotalCount:P1})";

  public string Summary
  {
    get
    {
      // Names that match ignoring case collapse to the X name, so GFP and gfp give GFP rather than
      // GFP x gfp.
      var channel = string.Equals(XColumn, YColumn, StringComparison.OrdinalIgnoreCase)
        ? XColumn
        : $"{XColumn} x {YColumn}";
      var missing = MissingCount == 0 ? string.Empty : $"; {MissingCount:N0} missing";
      var scale = UseLog10 ? "log10" : "raw";
      // For gate 2 after primary, with 250 of 1000 passing, one shared channel, log10 and 3
      // missing, this gives Gate 2 after primary: 250/1,000 (25.0%) pass; GFP; log10; 3 missing.
      return $"{BuildSequenceLabel()}: {FractionLabel} pass; {channel}; {scale}{missing}";
    }
  }

  public void SetSequenceContext(int sequenceNumber, string sequenceSourceLabel)
  {
    var normalizedNumber = Math.Max(1, sequenceNumber);
    var normalizedSource = string.IsNullOrWhiteSpace(sequenceSourceLabel) ? "after primary" : sequenceSourceLabel;
    // Comparing the normalized values skips the notification when nothing would change, for
    // example when 0 is passed while already at 1.
    if (_sequenceNumber == normalizedNumber
        && string.Equals(_sequenceSourceLabel, normalizedSource, StringComparison.Ordinal))
    {
      return;
    }

    _sequenceNumber = normalizedNumber;
    _sequenceSourceLabel = normalizedSource;
    OnPropertyChanged(nameof(Summary));
  }

  /// <summary>
  /// Each assignment raises its own notifications, so one call can announce Summary up to three
  /// times.
  /// </summary>
  public void SetPreview(int passCount, int totalCount, int missingCount)
  {
    PassCount = passCount;
    TotalCount = totalCount;
    MissingCount = missingCount;
  }

  private string BuildSequenceLabel() => $"Gate {_sequenceNumber:N0} {_sequenceSourceLabel}";
}
