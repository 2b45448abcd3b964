/*
 * Fits logistic dose response curves to the numeric columns of an analysis table and ranks the
 * results. Fit picks the response columns, either from the options or by pattern-matching column
 * names, then calls FitColumn once per column. FitColumn collects rows with a positive dose,
 * builds a list of model attempts, and runs each attempt through an internal Nelder-Mead minimiser
 * on an objective object that penalises implausible EC50 values. Each successful attempt is
 * scored, and only the best one is kept per column. The start vector, the step vector and the
 * parameter decoding must all use the same order of free parameters: floor, ceiling, log EC50,
 * Hill slope.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>Fits four-parameter logistic dose response curves while preserving traceable model metadata.</summary>
public sealed class DoseResponseEngine
{
    /// <summary>
    /// Column names are matched ignoring case, and the matched text, upper-cased, becomes the
    /// wavelength tag; a name with no match gets an empty tag.
    /// </summary>
    private static readonly Regex WavelengthRegex = new("WV[A-Za-z]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// This limits the number of simplex iterations; each iteration evaluates the objective between
    /// one and dimension plus two times.
    /// </summary>
    private const int MaximumIterations = 900;

    /// <summary>
    /// Keeps only the columns that carry a wavelength tag. Names that differ only in case are
    /// reduced to the first one seen, and the result is ordered by tag and then by name.
    /// </summary>
    public IReadOnlyList<DoseResponseFeatureCandidate> FindResponseColumns(IEnumerable<string> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);
        return columns.Select(column => new DoseResponseFeatureCandidate(column, InferWavelength(column)))
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Wavelength))
            .GroupBy(candidate => candidate.ResponseColumn, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(candidate => candidate.Wavelength, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.ResponseColumn, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Ranks the results with successes first, then by quality score, R squared, observation count
    /// and, to break ties, column name. A fit column that names the dose column is dropped, so the
    /// dose is never fitted against itself.
    /// </summary>
    public IReadOnlyList<DoseResponseFitResult> Fit(AnalysisTable table, DoseResponseOptions options)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.DoseColumn);

        return ResolveResponseColumns(table.Columns, options)
            .Where(column => !string.Equals(column, options.DoseColumn, StringComparison.OrdinalIgnoreCase))
            .ToArray()
            .Select(column => FitColumn(table, options, column))
            .OrderBy(result => result.Status != DoseResponseFitStatus.Success ? 1 : 0)
            .ThenByDescending(result => result.QualityScore)
            .ThenByDescending(result => result.RSquared ?? double.NegativeInfinity)
            .ThenByDescending(result => result.ObservationCount)
            .ThenBy(result => result.ResponseColumn, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Works in log space, so a dose or EC50 of zero or less returns NaN instead of throwing. For
    /// example, floor 0, ceiling 100 and dose equal to ec50 gives exponent 0, proportion 0.5 and a
    /// prediction of 50.
    /// </summary>
    public static double Predict(double dose, double floor, double ceiling, double ec50, double hillSlope)
    {
        if (dose <= 0 || ec50 <= 0)
            return double.NaN;
        return PredictFromLogDose(Math.Log(dose), floor, ceiling, Math.Log(ec50), hillSlope);
    }

    private IReadOnlyList<string> ResolveResponseColumns(IReadOnlyList<string> tableColumns, DoseResponseOptions options)
    {
        // Response columns listed in the options replace name-based discovery; blank entries are
        // dropped and case-insensitive duplicates are collapsed.
        if (options.ResponseColumns.Count > 0)
        {
            return options.ResponseColumns
                .Where(column => !string.IsNullOrWhiteSpace(column))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        return FindResponseColumns(tableColumns).Select(candidate => candidate.ResponseColumn).ToArray();
    }

    private DoseResponseFitResult FitColumn(AnalysisTable table, DoseResponseOptions options, string responseColumn)
    {
        var observations = CollectObservations(table, options.DoseColumn, responseColumn);
        // Dose levels are counted by exact double equality, so 1.0 and 1.0000001 count as two
        // levels.
        var doseLevelCount = observations.Select(observation => observation.Dose).Distinct().Count();
        var observedPoints = BuildObservedPoints(observations);
        var wavelength = InferWavelength(responseColumn);
        // Whatever the options ask for, at least three observations are required.
        var minimumObservations = Math.Max(3, options.MinimumObservations);
        if (observations.Count < minimumObservations || doseLevelCount < 3)
        {
            return new DoseResponseFitResult
            {
                ResponseColumn = responseColumn,
                Wavelength = wavelength,
                Status = DoseResponseFitStatus.InsufficientData,
                Message = "Dose response fitting needs at least three positive dose levels and enough numeric responses.",
                ObservationCount = observations.Count,
                DoseLevelCount = doseLevelCount,
                ObservedPoints = observedPoints
            };
        }

        // An attempt that has more free parameters than the column has distinct doses is skipped.
        // For example, a four-parameter fit needs four levels, so a column with three doses only
        // runs the three-parameter fallbacks.
        var attempts = BuildFitAttempts(options, observations, doseLevelCount);
        var successfulResults = new List<DoseResponseFitResult>();
        foreach (var attempt in attempts)
        {
            var requiredLevels = RequiredDoseLevels(attempt);
            if (doseLevelCount < requiredLevels)
                continue;

            var result = TryFitAttempt(responseColumn, wavelength, observations, observedPoints, options, attempt);
            if (result.Status == DoseResponseFitStatus.Success)
                successfulResults.Add(result);
        }

        // Among the attempts that succeeded, the one with the highest quality score wins, with R
        // squared breaking ties; attempts that failed are discarded.
        var best = successfulResults
            .OrderByDescending(result => result.QualityScore)
            .ThenByDescending(result => result.RSquared ?? double.NegativeInfinity)
            .FirstOrDefault();
        if (best is not null)
            return best;

        return new DoseResponseFitResult
        {
            ResponseColumn = responseColumn,
            Wavelength = wavelength,
            Status = DoseResponseFitStatus.Failed,
            Message = "No logistic dose response fit converged for this response column.",
            ObservationCount = observations.Count,
            DoseLevelCount = doseLevelCount,
            MinimumDose = observations.Min(observation => observation.Dose),
            MaximumDose = observations.Max(observation => observation.Dose),
            ObservedPoints = observedPoints
        };
    }

    /// <summary>
    /// The first attempt always follows the fixed floor and ceiling from the options. The
    /// fixed-floor and fixed-ceiling fallbacks, pinned to the observed minimum and maximum
    /// response, are added only when fallback is allowed and neither bound is fixed.
    /// </summary>
    private static IReadOnlyList<FitAttempt> BuildFitAttempts(DoseResponseOptions options, IReadOnlyList<DoseObservation> observations, int doseLevelCount)
    {
        var attempts = new List<FitAttempt>
        {
            new(ResolveModel(options.FixedFloor.HasValue, options.FixedCeiling.HasValue), options.FixedFloor, options.FixedCeiling)
        };
        if (!options.AllowThreeParameterFallback || options.FixedFloor.HasValue || options.FixedCeiling.HasValue)
            return attempts;

        var minimumResponse = observations.Min(observation => observation.Response);
        var maximumResponse = observations.Max(observation => observation.Response);
        if (options.FixedFloor is null && doseLevelCount >= 3)
            attempts.Add(new FitAttempt(DoseResponseFitModel.ThreeParameterLogisticFixedFloor, minimumResponse, options.FixedCeiling));
        if (options.FixedCeiling is null && doseLevelCount >= 3)
            attempts.Add(new FitAttempt(DoseResponseFitModel.ThreeParameterLogisticFixedCeiling, options.FixedFloor, maximumResponse));

        // Removes attempts that share the same model and fixed values, keeping the first of each.
        return attempts
            .GroupBy(attempt => (attempt.Model, attempt.FixedFloor, attempt.FixedCeiling))
            .Select(group => group.First())
            .ToArray();
    }

    /// <summary>
    /// Turns the pair of fixed-bound flags into the model label that is reported on the result.
    /// </summary>
    private static DoseResponseFitModel ResolveModel(bool hasFixedFloor, bool hasFixedCeiling)
    {
        return (hasFixedFloor, hasFixedCeiling) switch
        {
            (false, false) => DoseResponseFitModel.FourParameterLogistic,
            (true, false) => DoseResponseFitModel.ThreeParameterLogisticFixedFloor,
            (false, true) => DoseResponseFitModel.ThreeParameterLogisticFixedCeiling,
            _ => DoseResponseFitModel.LogisticFixedFloorAndCeiling
        };
    }

    /// <summary>
    /// Counts the free parameters, with a lower bound of three: four for a free floor and ceiling,
    /// three with one bound fixed, and two with both fixed, which is then raised to three.
    /// </summary>
    private static int RequiredDoseLevels(FitAttempt attempt)
    {
        var freeParameters = (attempt.FixedFloor.HasValue ? 0 : 1) + (attempt.FixedCeiling.HasValue ? 0 : 1) + 2; // log EC50 and Hill slope are always free.
        return Math.Max(3, freeParameters);
    }

    private static DoseResponseFitResult TryFitAttempt(
        string responseColumn,
        string wavelength,
        IReadOnlyList<DoseObservation> observations,
        IReadOnlyList<DoseResponseObservedPoint> observedPoints,
        DoseResponseOptions options,
        FitAttempt attempt)
    {
        // The ranges are given a lower bound of 1e-6 so that the step sizes and the penalty window
        // stay non-zero even when all responses, or all log doses, are equal.
        var minimumResponse = observations.Min(observation => observation.Response);
        var maximumResponse = observations.Max(observation => observation.Response);
        var observedResponseRange = Math.Max(maximumResponse - minimumResponse, 1e-6);
        var minimumLogDose = observations.Min(observation => observation.LogDose);
        var maximumLogDose = observations.Max(observation => observation.LogDose);
        var logDoseRange = Math.Max(maximumLogDose - minimumLogDose, 1e-6);

        // A free floor starts at the smallest observed response and a free ceiling at the largest.
        var fixedFloor = attempt.FixedFloor ?? minimumResponse;
        var fixedCeiling = attempt.FixedCeiling ?? maximumResponse;
        // A fixed bound can sit past the observed data; for example, a fixed floor of 50 with a
        // largest response of 40. The ceiling is then moved to the floor plus the response range.
        // Only when both bounds are fixed is the conflict reported as a failure.
        if (fixedCeiling <= fixedFloor)
        {
            if (attempt.FixedFloor is not null && attempt.FixedCeiling is not null)
            {
                return BuildFailedResult(responseColumn, wavelength, observations, observedPoints, "Fixed ceiling must be greater than fixed floor.");
            }
            fixedCeiling = fixedFloor + observedResponseRange;
        }

        var midpoint = fixedFloor + ((fixedCeiling - fixedFloor) / 2.0);
        // The EC50 starts at the observed dose whose mean response is closest to the halfway point
        // between floor and ceiling. The mid-point of the log doses is used only if there are no
        // observed points.
        var estimatedLogEC50 = observedPoints
            .OrderBy(point => Math.Abs(point.MeanResponse - midpoint))
            .Select(point => Math.Log(point.Dose))
            .FirstOrDefault((minimumLogDose + maximumLogDose) / 2.0);
        var lowestDoseMean = observedPoints.OrderBy(point => point.Dose).First().MeanResponse;
        var highestDoseMean = observedPoints.OrderBy(point => point.Dose).Last().MeanResponse;
        // With this curve form, a positive slope rises with dose, so the starting slope sign
        // follows whether the mean at the highest dose is above the mean at the lowest dose.
        var estimatedHillSlope = highestDoseMean >= lowestDoseMean ? 1.0 : -1.0;

        var start = BuildStartVector(attempt, fixedFloor, fixedCeiling, estimatedLogEC50, estimatedHillSlope);
        var steps = BuildStepVector(attempt, observedResponseRange, logDoseRange);
        var objectiveContext = new ObjectiveContext(observations, attempt, minimumLogDose, maximumLogDose, logDoseRange);
        var optimized = NelderMead.Minimize(values => objectiveContext.Calculate(values), start, steps, MaximumIterations);
        // The optimiser returns only the free coordinates; ToParameters adds the fixed bounds back
        // in.
        var parameters = objectiveContext.ToParameters(optimized.Parameters);

        if (!parameters.IsValid)
            return BuildFailedResult(responseColumn, wavelength, observations, observedPoints, "Optimized parameters were outside the valid logistic range.");

        // The SSE is computed again here because the optimiser's error may include EC50 penalty
        // terms, and R squared must use only the plain residuals.
        var sse = CalculateSse(observations, parameters);
        if (!double.IsFinite(sse))
            return BuildFailedResult(responseColumn, wavelength, observations, observedPoints, "Fit produced a non-finite error.");

        var meanResponse = observations.Average(observation => observation.Response);
        var totalSumOfSquares = observations.Sum(observation => Math.Pow(observation.Response - meanResponse, 2));
        // When the responses have almost no variance, R squared is 1 if the curve also fits almost
        // exactly, and 0 otherwise.
        var rSquared = totalSumOfSquares > 1e-12
            ? 1.0 - (sse / totalSumOfSquares)
            : sse <= 1e-12 ? 1.0 : 0.0;
        var rmse = Math.Sqrt(sse / observations.Count);
        var ec50 = Math.Exp(parameters.LogEC50);
        var curvePoints = BuildCurvePoints(parameters, observations, options.CurvePointCount);
        var qualityScore = CalculateQualityScore(rSquared, ec50, parameters.HillSlope, observations);

        return new DoseResponseFitResult
        {
            ResponseColumn = responseColumn,
            Wavelength = wavelength,
            Status = DoseResponseFitStatus.Success,
            Model = attempt.Model,
            Message = optimized.Converged ? "Fit converged." : "Fit reached the iteration limit with usable parameters.",
            ObservationCount = observations.Count,
            DoseLevelCount = observedPoints.Count,
            Floor = parameters.Floor,
            Ceiling = parameters.Ceiling,
            EC50 = ec50,
            LogEC50 = parameters.LogEC50,
            HillSlope = parameters.HillSlope,
            RSquared = rSquared,
            RMSE = rmse,
            QualityScore = qualityScore,
            MinimumDose = observations.Min(observation => observation.Dose),
            MaximumDose = observations.Max(observation => observation.Dose),
            ObservedPoints = observedPoints,
            CurvePoints = curvePoints
        };
    }

    /// <summary>
    /// Needs a non-empty list of observations, because the minimum and maximum dose are read from
    /// it.
    /// </summary>
    private static DoseResponseFitResult BuildFailedResult(
        string responseColumn,
        string wavelength,
        IReadOnlyList<DoseObservation> observations,
        IReadOnlyList<DoseResponseObservedPoint> observedPoints,
        string message)
    {
        return new DoseResponseFitResult
        {
            ResponseColumn = responseColumn,
            Wavelength = wavelength,
            Status = DoseResponseFitStatus.Failed,
            Message = message,
            ObservationCount = observations.Count,
            DoseLevelCount = observedPoints.Count,
            MinimumDose = observations.Min(observation => observation.Dose),
            MaximumDose = observations.Max(observation => observation.Dose),
            ObservedPoints = observedPoints
        };
    }

    /// <summary>
    /// A row is skipped if either value cannot be read as a number, if either is not finite, or if
    /// the dose is zero or negative, because the model takes the log of the dose. The log is stored
    /// once here for reuse.
    /// </summary>
    private static IReadOnlyList<DoseObservation> CollectObservations(AnalysisTable table, string doseColumn, string responseColumn)
    {
        var observations = new List<DoseObservation>();
        foreach (var row in table.Rows)
        {
            if (!RowValues.TryGetDouble(row, doseColumn, out var dose)
                || !RowValues.TryGetDouble(row, responseColumn, out var response)
                || !double.IsFinite(dose) || !double.IsFinite(response)
                || dose <= 0)
            {
                continue;
            }
            observations.Add(new DoseObservation(dose, Math.Log(dose), response));
        }
        return observations;
    }

    private static IReadOnlyList<DoseResponseObservedPoint> BuildObservedPoints(IReadOnlyList<DoseObservation> observations)
    {
        // Groups replicate rows by exact dose, ordered from lowest to highest, with the mean
        // response and the replicate count for each dose.
        return observations
            .GroupBy(observation => observation.Dose)
            .OrderBy(group => group.Key)
            .Select(group => new DoseResponseObservedPoint(group.Key, group.Average(observation => observation.Response), group.Count()))
            .ToArray();
    }

    /// <summary>
    /// The point count is clamped to between 2 and 500, and the points are spaced evenly in log
    /// dose. For example, three points over doses 1 to 100 fall at 1, 10 and 100.
    /// </summary>
    private static IReadOnlyList<DoseResponseCurvePoint> BuildCurvePoints(LogisticParameters parameters, IReadOnlyList<DoseObservation> observations, int requestedPointCount)
    {
        var count = Math.Clamp(requestedPointCount, 2, 500);
        var minimumLog = observations.Min(observation => observation.LogDose);
        var maximumLog = observations.Max(observation => observation.LogDose);
        // When every dose is the same there is no span to sample, so one point is returned; this
        // also avoids a zero-width spacing.
        if (Math.Abs(maximumLog - minimumLog) < 1e-12)
            return [new DoseResponseCurvePoint(Math.Exp(minimumLog), PredictFromLogDose(minimumLog, parameters))];
        return Enumerable.Range(0, count).Select(index =>
        {
            var fraction = index / (double)(count - 1);
            var logDose = minimumLog + (maximumLog - minimumLog) * fraction;
            return new DoseResponseCurvePoint(Math.Exp(logDose), PredictFromLogDose(logDose, parameters));
        }).ToArray();
    }

    /// <summary>
    /// Returns an empty string when no tag matches, and FindResponseColumns uses that to exclude
    /// the column.
    /// </summary>
    private static string InferWavelength(string column)
    {
        var match = WavelengthRegex.Match(column);
        return match.Success ? match.Value.ToUpperInvariant() : string.Empty;
    }

    /// <summary>
    /// A bound is added to the vector only when the attempt leaves it free, and the order must
    /// match ToParameters.
    /// </summary>
    private static double[] BuildStartVector(FitAttempt attempt, double floor, double ceiling, double logEC50, double hillSlope)
    {
        var values = new List<double>();
        if (attempt.FixedFloor is null)
            values.Add(floor);
        if (attempt.FixedCeiling is null)
            values.Add(ceiling);
        values.Add(logEC50);
        values.Add(hillSlope);
        return values.ToArray();
    }

    /// <summary>
    /// Floor and ceiling steps are 20 percent of the response range, with a lower bound of 0.001.
    /// The log-EC50 step has a lower bound of 0.25. For example, a response range of 10 gives steps
    /// of 2, and doses 1 to 1000 give a log step of about 1.38.
    /// </summary>
    private static double[] BuildStepVector(FitAttempt attempt, double responseRange, double logDoseRange)
    {
        var values = new List<double>();
        if (attempt.FixedFloor is null)
            values.Add(Math.Max(responseRange * 0.20, 0.001));
        if (attempt.FixedCeiling is null)
            values.Add(Math.Max(responseRange * 0.20, 0.001));
        values.Add(Math.Max(logDoseRange * 0.20, 0.25));
        values.Add(0.5);
        return values.ToArray();
    }

    private static double CalculateSse(IReadOnlyList<DoseObservation> observations, LogisticParameters parameters)
    {
        return observations.Sum(observation => Math.Pow(PredictFromLogDose(observation.LogDose, parameters) - observation.Response, 2));
    }

    /// <summary>
    /// Starts from R squared clamped to the range 0 to 1, with NaN treated as 0. It subtracts 0.20
    /// when EC50 falls outside the tested doses, 0.15 for a nearly flat slope, and 0.05 for fewer
    /// than four dose levels. For example, R squared 0.9 with EC50 out of range and three levels
    /// gives 0.65.
    /// </summary>
    private static double CalculateQualityScore(double rSquared, double ec50, double hillSlope, IReadOnlyList<DoseObservation> observations)
    {
        var minimumDose = observations.Min(observation => observation.Dose);
        var maximumDose = observations.Max(observation => observation.Dose);
        var score = Math.Clamp(double.IsFinite(rSquared) ? rSquared : 0.0, 0, 1);
        if (ec50 < minimumDose || ec50 > maximumDose)
            score -= 0.20;
        if (Math.Abs(hillSlope) < 0.1)
            score -= 0.15;
        if (observations.Select(observation => observation.Dose).Distinct().Count() < 4)
            score -= 0.05;
        return Math.Clamp(score, 0, 1);
    }

    private static double PredictFromLogDose(double logDose, LogisticParameters parameters)
        => PredictFromLogDose(logDose, parameters.Floor, parameters.Ceiling, parameters.LogEC50, parameters.HillSlope);

    private static double PredictFromLogDose(double logDose, double floor, double ceiling, double logEC50, double hillSlope)
    {
        // The exponent is clamped to plus or minus 60 so that Exp cannot overflow; at 60 the
        // proportion is about 8.8e-27, which is effectively the floor.
        var exponent = Math.Clamp(-hillSlope * (logDose - logEC50), -60.0, 60.0);
        var proportion = 1.0 / (1.0 + Math.Exp(exponent));
        return floor + ((ceiling - floor) * proportion);
    }

    private readonly record struct DoseObservation(double Dose, double LogDose, double Response);

    /// <summary>
    /// A null bound means the optimiser treats that bound as a free parameter.
    /// </summary>
    private sealed record FitAttempt(
        DoseResponseFitModel Model,
        double? FixedFloor,
        double? FixedCeiling);

    /// <summary>
    /// IsValid marks values that are not finite, a ceiling that is not above the floor, or a slope
    /// steeper than 25, so that both the objective and TryFitAttempt can reject them.
    /// </summary>
    private readonly record struct LogisticParameters(double Floor, double Ceiling, double LogEC50, double HillSlope, bool IsValid);

    private sealed class ObjectiveContext(
        IReadOnlyList<DoseObservation> observations,
        FitAttempt attempt,
        double logDoseMinimum,
        double logDoseMaximum,
        double logDoseRange)
    {
        /// <summary>
        /// Invalid or non-finite parameters return 1e100, so the simplex always sees such points as
        /// worse than any real fit and moves away from them.
        /// </summary>
        public double Calculate(double[] values)
        {
            var parameters = ToParameters(values);
            if (!parameters.IsValid)
                return 1e100;
            var sse = CalculateSse(observations, parameters);
            if (!double.IsFinite(sse))
                return 1e100;

            // The bounded search keeps EC50 near the observed dose window rather than drifting to a
            // numerically convenient but uninformative parameter value during plateau fits.
            var lowerPenaltyBound = logDoseMinimum - (2 * logDoseRange) - 1;
            // For example, doses 1 to 100 give log doses 0 to about 4.6, so the window runs from
            // about -10.2 to 14.8. The squared excess is multiplied by the observation count so
            // that it grows on the same scale as the SSE.
            var upperPenaltyBound = logDoseMaximum + (2 * logDoseRange) + 1;
            if (parameters.LogEC50 < lowerPenaltyBound)
                sse += Math.Pow(lowerPenaltyBound - parameters.LogEC50, 2) * observations.Count;
            if (parameters.LogEC50 > upperPenaltyBound)
                sse += Math.Pow(parameters.LogEC50 - upperPenaltyBound, 2) * observations.Count;
            return sse;
        }

        /// <summary>
        /// Reads the free coordinates in the order floor, ceiling, log EC50, slope. A fixed bound
        /// takes no slot, so the length of the vector depends on the attempt.
        /// </summary>
        public LogisticParameters ToParameters(double[] values)
        {
            var index = 0;
            var floor = attempt.FixedFloor ?? values[index++];
            var ceiling = attempt.FixedCeiling ?? values[index++];
            var logEC50 = values[index++];
            var hillSlope = values[index];
            var valid = double.IsFinite(floor)
                && double.IsFinite(ceiling)
                && double.IsFinite(logEC50)
                && double.IsFinite(hillSlope)
                && ceiling > floor + 1e-12
                && Math.Abs(hillSlope) <= 25.0;
            return new LogisticParameters(floor, ceiling, logEC50, hillSlope, valid);
        }
    }

    /// <summary>
    /// A standard Nelder-Mead simplex with reflection 1, expansion 2, contraction 0.5 and shrink
    /// 0.5. It works on arrays that it changes in place, and the values array stays parallel to the
    /// simplex.
    /// </summary>
    private static class NelderMead
    {
        public static OptimizationResult Minimize(Func<double[], double> objective, double[] start, double[] steps, int maximumIterations)
        {
            var dimension = start.Length;
            // The simplex holds the start point plus one vertex per coordinate, each moved along
            // that single axis by its step.
            var simplex = new double[dimension + 1][];
            simplex[0] = start.ToArray();
            for (var index = 0; index < dimension; index++)
            {
                var vertex = start.ToArray();
                vertex[index] += steps[index];
                simplex[index + 1] = vertex;
            }

            var values = simplex.Select(objective).ToArray();
            var converged = false;
            for (var iteration = 0; iteration < maximumIterations; iteration++)
            {
                Sort(simplex, values);
                // Convergence is reached when the spread of objective values across the vertices
                // is at most 1e-10 times one plus the size of the best value, so the test scales
                // with the size of the error.
                if (values.Max() - values.Min() <= 1e-10 * (1.0 + Math.Abs(values[0])))
                {
                    converged = true;
                    break;
                }

                var centroid = new double[dimension];
                // After sorting, the first dimension vertices are all except the worst, and their
                // mean is the centroid.
                for (var vertex = 0; vertex < dimension; vertex++)
                    for (var coordinate = 0; coordinate < dimension; coordinate++)
                        centroid[coordinate] += simplex[vertex][coordinate];
                for (var coordinate = 0; coordinate < dimension; coordinate++)
                    centroid[coordinate] /= dimension;

                var worst = simplex[dimension];
                // Reflects the worst vertex through the centroid; if that point beats the best
                // vertex, an expansion twice as far is also tried.
                var reflected = Transform(centroid, worst, 1.0);
                var reflectedValue = objective(reflected);
                if (reflectedValue < values[0])
                {
                    var expanded = Transform(centroid, worst, 2.0);
                    var expandedValue = objective(expanded);
                    if (expandedValue < reflectedValue)
                    {
                        simplex[dimension] = expanded;
                        values[dimension] = expandedValue;
                    }
                    else
                    {
                        simplex[dimension] = reflected;
                        values[dimension] = reflectedValue;
                    }
                }
                else if (reflectedValue < values[dimension - 1])
                {
                    simplex[dimension] = reflected;
                    values[dimension] = reflectedValue;
                }
                else
                {
                    // If the reflection beat the worst vertex, the contraction goes halfway toward
                    // the reflected point; otherwise it goes halfway back toward the worst vertex.
                    var contracted = reflectedValue < values[dimension] ? Contract(centroid, reflected, 0.5) : Contract(centroid, worst, 0.5);
                    var contractedValue = objective(contracted);
                    if (contractedValue < Math.Min(reflectedValue, values[dimension]))
                    {
                        simplex[dimension] = contracted;
                        values[dimension] = contractedValue;
                    }
                    else
                    {
                        // When even the contraction fails, every vertex except the best moves
                        // halfway toward the best, and each is evaluated again.
                        for (var vertex = 1; vertex < simplex.Length; vertex++)
                        {
                            for (var coordinate = 0; coordinate < dimension; coordinate++)
                                simplex[vertex][coordinate] = simplex[0][coordinate] + (0.5 * (simplex[vertex][coordinate] - simplex[0][coordinate]));
                            values[vertex] = objective(simplex[vertex]);
                        }
                    }
                }
            }

            Sort(simplex, values);
            // The best vertex is returned whether or not the loop converged; TryFitAttempt reports
            // which of the two happened in its message.
            return new OptimizationResult(simplex[0], values[0], converged);
        }

        /// <summary>
        /// Gives centroid + scale × (centroid − worst); a scale of 1 reflects the worst vertex and
        /// a scale of 2 expands past it.
        /// </summary>
        private static double[] Transform(double[] centroid, double[] worst, double scale)
        {
            var result = new double[centroid.Length];
            for (var index = 0; index < result.Length; index++)
                result[index] = centroid[index] + (scale * (centroid[index] - worst[index]));
            return result;
        }

        private static double[] Contract(double[] centroid, double[] point, double scale)
        {
            var result = new double[centroid.Length];
            for (var index = 0; index < result.Length; index++)
                result[index] = centroid[index] + (scale * (point[index] - centroid[index]));
            return result;
        }

        /// <summary>
        /// Sorts by objective value with the stable OrderBy and writes the sorted order back into
        /// the arrays the caller passed in. The vertex arrays are moved, not copied, so the simplex
        /// and its values stay aligned.
        /// </summary>
        private static void Sort(double[][] simplex, double[] values)
        {
            var ordered = values.Select((value, index) => (value, index)).OrderBy(item => item.value).ToArray();
            var sortedSimplex = ordered.Select(item => simplex[item.index]).ToArray();
            var sortedValues = ordered.Select(item => item.value).ToArray();
            for (var index = 0; index < simplex.Length; index++)
            {
                simplex[index] = sortedSimplex[index];
                values[index] = sortedValues[index];
            }
        }
    }

    private sealed record OptimizationResult(double[] Parameters, double Error, bool Converged);
}
