using System.Text.Json.Serialization;

namespace Talbevia.Core.Models;

/// <summary>
/// Represents one feature-level normalization contract.
/// </summary>
public sealed record PredictionNormalizationFeatureParameters
{
    /// <summary>
    /// Gets the input feature column normalized by this contract.
    /// </summary>
    [JsonPropertyName("featureColumn")]
    public string FeatureColumn { get; init; } = string.Empty;

    /// <summary>
    /// Gets the fitted center value.
    /// </summary>
    [JsonPropertyName("center")]
    public double Center { get; init; }

    /// <summary>
    /// Gets the fitted scale value.
    /// </summary>
    [JsonPropertyName("scale")]
    public double Scale { get; init; } = 1d;

    /// <summary>
    /// Gets the fitted lower clip bound.
    /// </summary>
    [JsonPropertyName("lowerClip")]
    public double LowerClip { get; init; }

    /// <summary>
    /// Gets the fitted upper clip bound.
    /// </summary>
    [JsonPropertyName("upperClip")]
    public double UpperClip { get; init; }
}
