/*
 * Edits one categorical subset filter: a column, the values to keep and whether missing entries
 * pass. It copies a PlotCategoricalFilterDefinition in, tracks edits, and builds a cleaned
 * definition through ToModel. Any change to Column, IncludeMissing or the IncludedValues
 * collection re-announces IsActive and Summary, so bound views and an owning configuration can
 * react.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed class PlotCategoricalFilterViewModel : ObservableObject
{
    private string? _column;
    private bool _includeMissing;

    public PlotCategoricalFilterViewModel()
        : this(new PlotCategoricalFilterDefinition())
    {
    }

    public PlotCategoricalFilterViewModel(PlotCategoricalFilterDefinition filter)
    {
        ArgumentNullException.ThrowIfNull(filter);

        _column = filter.Column;
        _includeMissing = filter.IncludeMissing;
        // The values are copied into a new collection, so later edits don't touch the source
        // definition's list.
        IncludedValues = new ObservableCollection<string>(filter.IncludedValues);
        IncludedValues.CollectionChanged += OnIncludedValuesCollectionChanged;
    }

    public string? Column
    {
        get => _column;
        set
        {
            if (SetProperty(ref _column, value))
            {
                NotifyStateChanged();
            }
        }
    }

    public bool IncludeMissing
    {
        get => _includeMissing;
        set
        {
            if (SetProperty(ref _includeMissing, value))
            {
                NotifyStateChanged();
            }
        }
    }

    public ObservableCollection<string> IncludedValues { get; }

    /// <summary>
    /// Active only with a non-blank column and something to match: missing entries or at least one
    /// non-blank value. A column whose values are all blank counts as inactive.
    /// </summary>
    public bool IsActive
        => !string.IsNullOrWhiteSpace(Column)
           && (IncludeMissing || IncludedValues.Any(static value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Blank values are dropped and the rest are trimmed and de-duplicated ignoring case. For
    /// column Col, [" a", "A", ""] with IncludeMissing yields "Col: a, (missing)". With nothing
    /// left, only the column name is returned.
    /// </summary>
    public string Summary
    {
        get
        {
            List<string> values = IncludedValues
                .Where(static value => !string.IsNullOrWhiteSpace(value))
                .Select(static value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (IncludeMissing)
            {
                values.Add("(missing)");
            }

            return values.Count == 0
                ? Column!
                : $"{Column}: {string.Join(", ", values)}";
        }
    }

    /// <summary>
    /// Applies the same value cleanup as Summary and turns a null column into an empty string.
    /// </summary>
    public PlotCategoricalFilterDefinition ToModel()
    {
        return new PlotCategoricalFilterDefinition
        {
            Column = Column?.Trim() ?? string.Empty,
            IncludedValues = IncludedValues
                .Where(static value => !string.IsNullOrWhiteSpace(value))
                .Select(static value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            IncludeMissing = IncludeMissing
        };
    }

    private void OnIncludedValuesCollectionChanged(
        object? sender,
        NotifyCollectionChangedEventArgs eventArgs)
    {
        OnPropertyChanged(nameof(IncludedValues));
        NotifyStateChanged();
    }

    private void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(Summary));
    }
}
