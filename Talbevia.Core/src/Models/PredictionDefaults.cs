namespace Talbevia.Core.Models;

/// <summary>
/// Backend names recorded in prediction recipes.
/// </summary>
public static class BackendRegistry
{
    public const string Xgboost = "xgboost";
}

/// <summary>
/// Training defaults recorded in prediction recipes; the same values as the training options
/// (TestFraction) and PredictionNormalizationOptions.
/// </summary>
public static class PredictionTrainer
{
    public const double DefaultHoldoutFraction = 0.30;
    public const double DefaultLowerQuantile = 0.01;
    public const double DefaultUpperQuantile = 0.99;
    public const double DefaultClipIqr = 5.0;
}
