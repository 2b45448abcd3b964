/*
 * Wraps one column descriptor as two editable flags, grouping key and retained metadata, plus
 * read-only display text taken from the descriptor's role and level. Each setter stores the value
 * through SetProperty and calls the optional Changed callback only when SetProperty reports a
 * change, so an owner can react to each real edit. The setters do not consult CanBeGroupingKey or
 * CanRetainMetadata; those two properties only report whether the role is Identity or Metadata.
 */
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

/// <summary>Editable source-column choice for a single-output group or populationwise aggregation.</summary>
public sealed class AggregationColumnChoiceViewModel : ObservableObject
{
    private bool _isGroupingKey;
    private bool _isRetainedMetadata;

    public AggregationColumnChoiceViewModel(
        DataColumnDescriptor descriptor,
        bool isGroupingKey,
        bool isRetainedMetadata,
        System.Action? changed = null)
    {
        Descriptor = descriptor;
        _isGroupingKey = isGroupingKey;
        _isRetainedMetadata = isRetainedMetadata;
        Changed = changed;
    }

    public DataColumnDescriptor Descriptor { get; }
    public string Name => Descriptor.Name;
    public string Role => Descriptor.Role.ToString();
    public string Level => Descriptor.Level.ToString();

    /// <summary>Plain-language role/default rationale, including one-level technical exclusions.</summary>
    public string Rationale => Descriptor.Role switch
    {
        DataColumnRole.Identity => $"Identity at {Descriptor.Level} level",
        DataColumnRole.Metadata => "Metadata retained when constant within each output row",
        DataColumnRole.Measurement => "Numeric feature summarized across selected cells",
        DataColumnRole.BinaryIndicator => "Binary derived column summarized as a fraction",
        DataColumnRole.PopulationCategory => "Population labels expanded into fraction columns",
        DataColumnRole.LowerLevelIdentifier => "Below the selected level; excluded from grouping",
        _ => "Technical provenance column"
    };

    /// <summary>
    /// Only the Identity and Metadata roles return true; every other role, including
    /// LowerLevelIdentifier and technical columns, returns false.
    /// </summary>
    public bool CanBeGroupingKey =>
        Descriptor.Role is DataColumnRole.Identity or DataColumnRole.Metadata;

    public bool CanRetainMetadata =>
        Descriptor.Role is DataColumnRole.Identity or DataColumnRole.Metadata;

    public bool IsGroupingKey
    {
        get => _isGroupingKey;
        set
        {
            // Re-assigning the current value invokes nothing, because the callback runs only when
            // SetProperty returns true.
            if (SetProperty(ref _isGroupingKey, value))
                Changed?.Invoke();
        }
    }

    public bool IsRetainedMetadata
    {
        get => _isRetainedMetadata;
        set
        {
            if (SetProperty(ref _isRetainedMetadata, value))
                Changed?.Invoke();
        }
    }

    /// <summary>
    /// Fixed at construction and cannot be replaced later; when it is null, flag edits invoke no
    /// callback.
    /// </summary>
    private System.Action? Changed { get; }
}
