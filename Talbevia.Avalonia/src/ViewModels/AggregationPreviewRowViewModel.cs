/*
 * Holds one preview row's number and its already formatted values text as read-only display data.
 */
namespace Talbevia.Avalonia.ViewModels;

/// <summary>One sampled, ephemeral aggregated-preview row.</summary>
public sealed class AggregationPreviewRowViewModel
{
    public AggregationPreviewRowViewModel(int rowNumber, string valuesText)
    {
        RowNumber = rowNumber;
        ValuesText = valuesText;
    }

    public int RowNumber { get; }
    public string ValuesText { get; }
}
