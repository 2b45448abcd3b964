/*
 * Names the four classification model families, numbered zero to three.
 */
namespace Talbevia.Core.Models;

public enum ClassificationModelFamily
{
    StandardizedNearestCentroid = 0,
    LogisticRegression = 1,
    XGBoost = 2,
    NeuralNetwork = 3
}
