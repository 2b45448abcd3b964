/*
 * Turns per-row class scores into chart data: for each class, a histogram of the probability given
 * to the true class of rows that truly belong to it, plus a calibration table of confidence
 * against observed accuracy. CreatePrediction normalizes raw scores through NormalizeScores and
 * picks the top class. Build filters the rows and hands them to BuildDistribution and
 * BuildCalibration. Both builders map values in [0, 1] to bin indices through ResolveBin. Nothing
 * is stored between calls.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public sealed class ClassificationVisualizationService
{
    public const int DefaultProbabilityBinCount = 24;
    public const int DefaultCalibrationBinCount = 10;

    public ClassificationVisualizationData Build(
        IReadOnlyList<string> classLabels,
        IEnumerable<ClassificationProbabilityPrediction> predictions,
        ClassificationVisualizationSource source,
        int probabilityBinCount = DefaultProbabilityBinCount,
        int calibrationBinCount = DefaultCalibrationBinCount,
        string confidenceMethod = "Normalized class scores")
    {
        ArgumentNullException.ThrowIfNull(classLabels);
        ArgumentNullException.ThrowIfNull(predictions);
        // Both bin counts must be at least two, or the call throws before any rows are read.
        if (probabilityBinCount < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(probabilityBinCount));
        }

        if (calibrationBinCount < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(calibrationBinCount));
        }

        // Labels are matched ordinally, so they are case-sensitive and duplicates collapse in this
        // set but not in classLabels.
        var classes = new HashSet<string>(classLabels, StringComparer.Ordinal);
        // Rows are dropped without notice when either class is unknown, confidence is non-finite,
        // or the probability vector length differs from the label count. The length check keeps
        // the classIndex lookup in BuildDistribution in range.
        var usable = predictions
            .Where(prediction =>
                classes.Contains(prediction.ActualClass) &&
                classes.Contains(prediction.PredictedClass) &&
                double.IsFinite(prediction.Confidence) &&
                prediction.ClassProbabilities.Count == classLabels.Count)
            .ToArray();
        // With no usable rows, only Source and ConfidenceMethod are set and every other property
        // keeps its default.
        if (usable.Length == 0)
        {
            return new ClassificationVisualizationData { Source = source, ConfidenceMethod = confidenceMethod };
        }

        // A class's probability is read at that label's position in classLabels, so label order
        // must match score order. Classes without any finite probabilities are left out, so there
        // can be fewer series than labels.
        ClassificationProbabilitySeries[] distributions = classLabels
            .Select((classLabel, classIndex) => BuildDistribution(
                classLabel,
                classIndex,
                usable.Where(prediction => string.Equals(prediction.ActualClass, classLabel, StringComparison.Ordinal)),
                probabilityBinCount))
            .Where(series => series.RowCount > 0)
            .ToArray();

        return new ClassificationVisualizationData
        {
            Source = source,
            ConfidenceMethod = confidenceMethod,
            RowCount = usable.Length,
            ProbabilitySeries = distributions,
            CalibrationBins = BuildCalibration(usable, calibrationBinCount),
        };
    }

    public static ClassificationProbabilityPrediction CreatePrediction(
        int sourceRowIndex,
        string actualClass,
        IReadOnlyList<string> classLabels,
        ReadOnlySpan<double> rawScores)
    {
        ArgumentNullException.ThrowIfNull(classLabels);
        if (classLabels.Count == 0 || rawScores.Length != classLabels.Count)
        {
            throw new ArgumentException("Class labels and model scores must have the same non-zero length.");
        }

        double[] probabilities = NormalizeScores(rawScores);
        // Only a strictly greater value moves the choice, so ties go to the earliest label; [0.4,
        // 0.4, 0.2] predicts the first one.
        int predictedIndex = 0;
        for (int i = 1; i < probabilities.Length; i++)
        {
            if (probabilities[i] > probabilities[predictedIndex])
            {
                predictedIndex = i;
            }
        }

        return new ClassificationProbabilityPrediction
        {
            SourceRowIndex = sourceRowIndex,
            ActualClass = actualClass,
            PredictedClass = classLabels[predictedIndex],
            ClassProbabilities = probabilities,
            Confidence = probabilities[predictedIndex],
        };
    }

    public static double[] NormalizeScores(ReadOnlySpan<double> rawScores)
    {
        if (rawScores.Length == 0)
        {
            return Array.Empty<double>();
        }

        // Scores count as probabilities only when each is finite and within [0, 1.000001] and
        // their sum is within 1e-3 of 1. Such scores are rescaled to sum to exactly 1; anything
        // else is treated as unnormalized and softmaxed below.
        bool alreadyProbabilities = true;
        double sum = 0.0;
        for (int i = 0; i < rawScores.Length; i++)
        {
            double score = rawScores[i];
            if (!double.IsFinite(score) || score < 0.0 || score > 1.000001)
            {
                alreadyProbabilities = false;
                break;
            }

            sum += score;
        }

        var probabilities = new double[rawScores.Length];
        if (alreadyProbabilities && sum > 0.0 && Math.Abs(sum - 1.0) <= 1.0e-3)
        {
            for (int i = 0; i < rawScores.Length; i++)
            {
                probabilities[i] = rawScores[i] / sum;
            }

            return probabilities;
        }

        // Subtracting the largest finite score before Math.Exp keeps exponents at or below zero,
        // so nothing overflows. For example, scores [2, 1, 0] become 1, 0.368 and 0.135, summing
        // to 1.503, which gives 0.665, 0.245 and 0.090.
        double maximum = double.NegativeInfinity;
        for (int i = 0; i < rawScores.Length; i++)
        {
            if (double.IsFinite(rawScores[i]))
            {
                maximum = Math.Max(maximum, rawScores[i]);
            }
        }

        // If no score is finite, every class gets the same share, for example 1/3 each for three
        // classes.
        if (!double.IsFinite(maximum))
        {
            Array.Fill(probabilities, 1.0 / rawScores.Length);
            return probabilities;
        }

        sum = 0.0;
        for (int i = 0; i < rawScores.Length; i++)
        {
            // Infinite or NaN scores get zero weight rather than poisoning the sum.
            double value = double.IsFinite(rawScores[i]) ? Math.Exp(rawScores[i] - maximum) : 0.0;
            probabilities[i] = value;
            sum += value;
        }

        if (sum <= 0.0 || !double.IsFinite(sum))
        {
            Array.Fill(probabilities, 1.0 / rawScores.Length);
            return probabilities;
        }

        for (int i = 0; i < probabilities.Length; i++)
        {
            probabilities[i] /= sum;
        }

        return probabilities;
    }

    private static ClassificationProbabilitySeries BuildDistribution(
        string actualClass,
        int actualClassIndex,
        IEnumerable<ClassificationProbabilityPrediction> predictions,
        int binCount)
    {
        var counts = new int[binCount];
        int count = 0;
        foreach (ClassificationProbabilityPrediction prediction in predictions)
        {
            double probability = prediction.ClassProbabilities[actualClassIndex];
            if (!double.IsFinite(probability))
            {
                continue;
            }

            counts[ResolveBin(probability, binCount)]++;
            count++;
        }

        if (count == 0)
        {
            return new ClassificationProbabilitySeries { ActualClass = actualClass };
        }

        // Density divides each count by the row count times the bin width, so density times width
        // sums to 1 over all bins. With 24 bins and 10 rows, a bin of 3 rows has density 3 /
        // (10/24) = 7.2.
        double binWidth = 1.0 / binCount;
        int running = 0;
        var bins = new ClassificationProbabilityBin[binCount];
        for (int i = 0; i < binCount; i++)
        {
            // The running total includes the current bin, so the last bin's CumulativeFraction is
            // always 1.
            running += counts[i];
            bins[i] = new ClassificationProbabilityBin
            {
                Probability = (i + 0.5) * binWidth,
                Density = counts[i] / (count * binWidth),
                CumulativeFraction = (double)running / count,
                Count = counts[i],
            };
        }

        return new ClassificationProbabilitySeries { ActualClass = actualClass, RowCount = count, Bins = bins };
    }

    private static IReadOnlyList<ClassificationCalibrationBin> BuildCalibration(
        IReadOnlyList<ClassificationProbabilityPrediction> predictions,
        int binCount)
    {
        var counts = new int[binCount];
        var correct = new int[binCount];
        var confidenceSum = new double[binCount];
        foreach (ClassificationProbabilityPrediction prediction in predictions)
        {
            // Calibration bins by the confidence of the predicted class. With 10 bins, 0.73 lands
            // in bin 7, which covers [0.7, 0.8).
            int bin = ResolveBin(prediction.Confidence, binCount);
            counts[bin]++;
            confidenceSum[bin] += prediction.Confidence;
            if (string.Equals(prediction.ActualClass, prediction.PredictedClass, StringComparison.Ordinal))
            {
                correct[bin]++;
            }
        }

        double binWidth = 1.0 / binCount;
        var result = new ClassificationCalibrationBin[binCount];
        for (int i = 0; i < binCount; i++)
        {
            // An empty bin reports its centre as mean confidence, zero accuracy and zero row
            // fraction. Build never calls this with no rows, so the RowFraction division has a
            // nonzero divisor.
            double nominalCenter = (i + 0.5) * binWidth;
            result[i] = new ClassificationCalibrationBin
            {
                LowerBound = i * binWidth,
                UpperBound = (i + 1.0) * binWidth,
                MeanConfidence = counts[i] == 0 ? nominalCenter : confidenceSum[i] / counts[i],
                ObservedAccuracy = counts[i] == 0 ? 0.0 : (double)correct[i] / counts[i],
                RowFraction = (double)counts[i] / predictions.Count,
                Count = counts[i],
            };
        }

        return result;
    }

    private static int ResolveBin(double value, int binCount)
    {
        // Out-of-range values are clamped first. Exactly 1.0 would yield index binCount, so
        // Math.Min places it in the last bin: with 10 bins, 1.0 goes to bin 9 and -0.2 goes to bin
        // 0.
        double clamped = Math.Clamp(value, 0.0, 1.0);
        return Math.Min(binCount - 1, (int)(clamped * binCount));
    }
}
