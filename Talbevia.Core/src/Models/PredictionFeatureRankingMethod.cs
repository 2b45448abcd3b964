/*
 * Methods for ranking prediction features, from random forest to linear regression.
 */
namespace Talbevia.Core.Models;

public enum PredictionFeatureRankingMethod
{
    RandomForest = 0,
    Lasso = 1,
    Anova = 2,
    ChiSquare = 3,
    KruskalWallis = 4,
    LinearRegression = 5
}
