/*
 * Data type and measurement family categories for prediction features, each with an Unknown
 * member.
 */
using System.Collections.Immutable;

namespace Talbevia.Core.Models;

/// <summary>
/// The default value is Integer, not Unknown, since Unknown is 3.
/// </summary>
public enum PredictionFeatureDataType
{
    Integer = 0,
    FloatingPoint = 1,
    String = 2,
    Unknown = 3
}

public enum PredictionFeatureFamily
{
    Area = 0,
    Intensity = 1,
    Shape = 2,
    Autocorrelation = 3,
    Histogram = 4,
    RunLengthMatrix = 5,
    Texture = 6,
    Spatial = 7,
    ColocalizationPearson = 8,
    CountsDensity = 9,
    MetadataIdentifiers = 10,
    Unknown = 11
}
