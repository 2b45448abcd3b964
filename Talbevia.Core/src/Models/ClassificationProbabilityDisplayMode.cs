/*
 * Chooses density or cumulative display for classification probabilities; Density is the default.
 */
namespace Talbevia.Core.Models;

public enum ClassificationProbabilityDisplayMode
{
    Density = 0,
    Cumulative = 1
}
