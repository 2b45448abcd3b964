/*
 * Fits a logistic dose-response curve to each response column of a table against one positive dose
 * column, then ranks the fits. Fit takes the response columns from the options, or else from
 * column names that carry a WV-plus-letter marker. FitColumn gathers finite rows with a positive
 * dose, averages responses per dose, and tries one or more models that differ in which asymptotes
 * are held fixed. Each attempt builds start and step vectors and minimizes a penalized sum of
 * squared errors with the nested Nelder–Mead simplex. The unpenalized fit is then scored by R²,
 * EC50 placement, slope and dose-level count. The best successful attempt per column is kept, and
 * the results are sorted with successes first.
 */
using System.Text.RegularExpressions;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Computes dose-response metrics by fitting a constrained logistic model.
/// </summary>
public sealed class DoseResponseEngine
{
    /// <summary>
    /// Caps simplex iterations per fit attempt. One iteration may call the objective several times,
    /// so this does not bound evaluations. A run that hits the cap still returns its best vertex,
    /// and that can be reported as a success.
    /// </summary>
    private const int MaximumIterations = 900;
    /// <summary>
    /// Matches the letters WV followed by one letter anywhere in a name, ignoring case.
    /// InferWavelength upper-cases the match, so "od_wva_2" and "OD_WVA_9" both yield "WVA". The
    /// compiled instance is static and shared by all engines.
    /// </summary>
    private static readonly Regex WavelengthRegex = new("WV[A-Za-z]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Finds columns that appear to contain response observations.
    /// </summary>
    /// <param name="columns">Available column names.</param>
    /// <returns>
    /// A stable collection of response column metadata. Duplicate column names
    /// and names without a wavelength marker are ignored.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="columns"/> is <see langword="null"/>.
    /// </exception>
    public IReadOnlyList<DoseResponseFeatureCandidate> FindResponseColumns(
        IEnumerable<string> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);

        var candidates = new List<DoseResponseFeatureCandidate>();
        // Case-insensitive, so "WVA_1" and "wva_1" count as one column and only the first spelling
        // seen is kept. A name is added only after it has a marker, so unmarked names never enter
        // the set.
        var seenColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Keep the first occurrence of each distinct column name and infer any
        // wavelength from the column name so callers can group responses.
        foreach (var column in columns)
        {
            // An empty string means no marker was found, and the check below drops such columns.
            var wavelength = InferWavelength(column);
            if (!string.IsNullOrWhiteSpace(wavelength) && seenColumns.Add(column))
            {
                candidates.Add(new DoseResponseFeatureCandidate(column, wavelength));
            }
        }

        // Order by wavelength first so related columns are predictable, then use
        // the original column name as a deterministic tie-breaker.
        candidates.Sort((left, right) =>
        {
            // List.Sort is not stable. Names are already unique ignoring case, so the name
            // tie-breaker gives every pair a definite order and the output does not depend on
            // input order.
            var wavelengthComparison = StringComparer.OrdinalIgnoreCase.Compare(
                left.Wavelength,
                right.Wavelength);

            if (wavelengthComparison != 0)
            {
                return wavelengthComparison;
            }

            return StringComparer.OrdinalIgnoreCase.Compare(
                left.ResponseColumn,
                right.ResponseColumn);
        });

        // Returns the list itself, which is empty when no name carries a marker.
        return candidates;
    }

    /// <summary>
    /// Fits each response column against a strictly positive dose column.
    /// </summary>
    /// <param name="table">Table containing dose and response columns.</param>
    /// <param name="options">
    /// Column selection, fitting constraints, optimization method, and result
    /// sizing options.
    /// </param>
    /// <returns>
    /// One fit result for each candidate response column. Successful fits are
    /// sorted first by quality, followed by failed and skipped fit results.
    /// </returns>
    /// <exception cref="ArgumentException">
    /// The dose column is <see langword="null"/>, empty, or whitespace.
    /// </exception>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="table"/> or <paramref name="options"/> is
    /// <see langword="null"/>.
    /// </exception>
    public IReadOnlyList<DoseResponseFitResult> Fit(
        AnalysisTable table,
        DoseResponseOptions options)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(options);
        // Checked before any work, so a blank dose column throws instead of producing a list of
        // insufficient-data results.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.DoseColumn);

        // Explicit response columns from the options win; otherwise columns are inferred from
        // names. The list may name columns that are absent from the table, and those produce
        // insufficient-data results rather than exceptions.
        var responseColumns =
            ResolveResponseColumns(table.Columns, options);

        var results = new List<DoseResponseFitResult>(responseColumns.Count);

        foreach (var responseColumn in responseColumns)
        {
            // A response column cannot also be used as the dose predictor.
            if (string.Equals(
                responseColumn,
                options.DoseColumn,
                StringComparison.OrdinalIgnoreCase))
            {
                // The match ignores case, so a response named "Dose" is dropped when the dose
                // column is "dose", and no result entry is produced for it.
                continue;
            }

            // Every other column yields exactly one result: a success, a failure or insufficient
            // data.
            results.Add(FitColumn(table, options, responseColumn));
        }

        // Present better fits first while retaining failures and skipped columns.
        results.Sort(CompareFitResults);
        return results;
    }
    /// <summary>
    /// Orders results for display and also picks the best attempt within a column. The keys are:
    /// success before any other status, then higher QualityScore, then higher R² with a missing R²
    /// ranked lowest, then more observations, then name ignoring case. For example, two successes
    /// scoring 0.90 with R² 0.95 and 0.97 put the 0.97 fit first.
    /// </summary>
    private static int CompareFitResults(
        DoseResponseFitResult left,
        DoseResponseFitResult right)
    {
        // Every non-success status shares rank 1, so failed and insufficient-data results are not
        // ordered against each other by status, only by the later keys.
        var leftFailureRank = left.Status != DoseResponseFitStatus.Success ? 1 : 0;
        var rightFailureRank = right.Status != DoseResponseFitStatus.Success ? 1 : 0;
        var statusComparison = leftFailureRank.CompareTo(rightFailureRank);

        if (statusComparison != 0)
        {
            return statusComparison;
        }

        // Operands are reversed so that higher scores sort first.
        var qualityComparison = right.QualityScore.CompareTo(left.QualityScore);

        if (qualityComparison != 0)
        {
            return qualityComparison;
        }

        // A result built without R² has null here. Treating null as negative infinity places it
        // after any fit that has an R² when the earlier keys tie.
        var rightRSquared =
            right.RSquared ?? double.NegativeInfinity;

        var leftRSquared =
            left.RSquared ?? double.NegativeInfinity;

        var rSquaredComparison =
            rightRSquared.CompareTo(leftRSquared);

        if (rSquaredComparison != 0)
        {
            return rSquaredComparison;
        }

        // Also descending; the final name comparison settles ties between distinct columns.
        var observationComparison =
            right.ObservationCount.CompareTo(left.ObservationCount);

        return observationComparison != 0
            ? observationComparison
            : StringComparer.OrdinalIgnoreCase.Compare(
                left.ResponseColumn,
                right.ResponseColumn);
    }

    /// <summary>
    /// Projects a dose to the logistic response curve.
    /// </summary>
    /// <param name="dose">Dose value.</param>
    /// <param name="floor">Lower asymptote.</param>
    /// <param name="ceiling">Upper asymptote.</param>
    /// <param name="ec50">Dose at the curve midpoint.</param>
    /// <param name="hillSlope">Slope at EC50. Negative values describe decreasing responses.</param>
    /// <returns>Estimated response, or <see cref="double.NaN"/> when dose or EC50 is not strictly positive.</returns>
    public static double Predict(
        double dose,
        double floor,
        double ceiling,
        double ec50,
        double hillSlope)
    {
        // Logarithms need positive inputs, so a non-positive dose or EC50 returns NaN instead of
        // being passed to Math.Log.
        if (dose <= 0 || ec50 <= 0)
        {
            return double.NaN;
        }

        // Uses the same log-dose form as the fitted curve points, so both give the same prediction
        // for the same parameters.
        return PredictFromLogDose(Math.Log(dose), floor, ceiling, Math.Log(ec50), hillSlope);
    }

    private IReadOnlyList<string> ResolveResponseColumns(
        IReadOnlyList<string> tableColumns,
        DoseResponseOptions options)
    {
        // A non-empty explicit list is used as given, even when every entry is blank. In that case
        // no columns are fitted and inference is not attempted.
        if (options.ResponseColumns.Count > 0)
        {
            // Keys keep first-seen order and ignore case, so ["WVA", " ", "wva", "WVB"] resolves
            // to ["WVA", "WVB"]. Only the keys are returned.
            var explicitColumns =
                new OrderedDictionary<string, bool>(
                    options.ResponseColumns.Count,
                    StringComparer.OrdinalIgnoreCase);

            foreach (var responseColumn in options.ResponseColumns)
            {
                if (!string.IsNullOrWhiteSpace(responseColumn))
                {
                    explicitColumns.TryAdd(responseColumn, true);
                }
            }

            return explicitColumns.Keys;
        }

        // Inferred columns keep the wavelength-then-name order from FindResponseColumns, though
        // Fit re-sorts the results afterwards.
        var candidates = FindResponseColumns(tableColumns);
        var inferredColumns = new string[candidates.Count];

        for (var index = 0; index < candidates.Count; index++)
        {
            inferredColumns[index] = candidates[index].ResponseColumn;
        }

        return inferredColumns;
    }

    private DoseResponseFitResult FitColumn(
        AnalysisTable table,
        DoseResponseOptions options,
        string responseColumn)
    {
        // Returns an empty list if either column is missing from the table, which leads to the
        // insufficient-data branch below.
        var observations = CollectObservations(
            table,
            options.DoseColumn,
            responseColumn);

        // Exact double equality defines a dose level, so 0.1 and 0.1000000001 count as two levels.
        var doseLevels = new HashSet<double>();

        foreach (var observation in observations)
        {
            doseLevels.Add(observation.Dose);
        }

        var distinctDoseCount = doseLevels.Count;
        // Sorted by dose. Every attempt reuses these points for start guesses, and every result
        // reports them.
        var observedPoints = BuildObservedPoints(observations);
        var wavelength = InferWavelength(responseColumn);

        // The option can raise this threshold but never lower it below three; MinimumObservations
        // 1 still requires 3 usable rows.
        var minimumObservations = Math.Max(
            3,
            options.MinimumObservations);

        // A three-parameter logistic has three unknown parameters. At least three
        // distinct positive dose levels are required for a stable attempted fit.
        if (observations.Count < minimumObservations || distinctDoseCount < 3)
        {
            // This result omits minimum and maximum dose, so the branch also handles an empty
            // observation list without calling Min or Max.
            return new DoseResponseFitResult
            {
                ResponseColumn = responseColumn,
                Wavelength = wavelength,
                Status = DoseResponseFitStatus.InsufficientData,
                Message =
                    "Dose response fitting needs at least three positive " +
                    "dose levels and enough numeric responses.",
                ObservationCount = observations.Count,
                DoseLevelCount = distinctDoseCount,
                ObservedPoints = observedPoints
            };
        }

        // Attempts run in the order built. On a full tie the earlier attempt stays, because only a
        // strictly better comparison replaces bestResult.
        var attempts = BuildFitAttempts(
            options,
            observations,
            distinctDoseCount);

        DoseResponseFitResult? bestResult = null;

        foreach (var attempt in attempts)
        {
            // A four-parameter attempt needs four dose levels, so with exactly three levels only
            // the fixed-asymptote attempts run.
            var requiredLevels = RequiredDoseLevels(attempt);

            if (distinctDoseCount < requiredLevels)
            {
                continue;
            }

            var result = TryFitAttempt(
                responseColumn,
                wavelength,
                observations,
                observedPoints,
                options,
                attempt);

            // Failed attempts are dropped one by one. The column fails only if no attempt
            // succeeds, and the specific failure messages are then lost.
            if (result.Status != DoseResponseFitStatus.Success)
            {
                continue;
            }

            // Uses the same ranking as the final sort, so the kept attempt is the successful one
            // with the highest quality score, then R², and so on.
            if (bestResult is null ||
                CompareFitResults(result, bestResult) < 0)
            {
                bestResult = result;
            }
        }

        if (bestResult is not null)
        {
            return bestResult;
        }

        // Reached when every attempt failed or was skipped for too few levels. There are at least
        // three observations here, so Min and Max are safe.
        return new DoseResponseFitResult
        {
            ResponseColumn = responseColumn,
            Wavelength = wavelength,
            Status = DoseResponseFitStatus.Failed,
            Message = "No logistic dose response fit converged for this response column.",
            ObservationCount = observations.Count,
            DoseLevelCount = distinctDoseCount,
            MinimumDose = observations.Min(observation => observation.Dose),
            MaximumDose = observations.Max(observation => observation.Dose),
            ObservedPoints = observedPoints
        };
    }

    /// <summary>
    /// Builds the candidate models for one column. The first attempt always follows the options:
    /// unset asymptotes are free and set ones are held at their values. Fallbacks are added only
    /// when they are enabled and neither asymptote is fixed.
    /// </summary>
    private static IReadOnlyList<FitAttempt> BuildFitAttempts(
        DoseResponseOptions options,
        IReadOnlyList<DoseObservation> observations,
        int doseLevelCount)
    {
        // The base model honours whichever asymptotes were supplied by the user.
        var attempts = new List<FitAttempt>
        {
            new(
                ResolveModel(
                    options.FixedFloor.HasValue,
                    options.FixedCeiling.HasValue),
                options.FixedFloor,
                options.FixedCeiling)
        };

        // Some assays do not reach both asymptotes within the tested dose range:
        // the response rises steadily but has no obvious upper plateau.
        //
        // Three-parameter fallbacks therefore lock one asymptote to an observed
        // value and fit the remaining asymptote, EC50, and Hill slope. This
        // avoids forcing an unconstrained four-parameter logistic to infer an
        // asymptote that has not been observed.
        if (!options.AllowThreeParameterFallback ||
            options.FixedFloor.HasValue ||
            options.FixedCeiling.HasValue)
        {
            // With a user-fixed asymptote, or with fallbacks disabled, only the option-driven
            // model is tried.
            return attempts;
        }

        // Here neither asymptote is fixed, so the base attempt is the four-parameter model. The
        // fallbacks pin the floor to the lowest observed response, or the ceiling to the highest.
        var (minimumResponse, maximumResponse) = FindResponseRange(observations);

        // For responses from 5 to 95, this attempt holds the floor at 5 and fits the ceiling, EC50
        // and slope.
        if (!options.FixedFloor.HasValue && doseLevelCount >= 3)
        {
            attempts.Add(new FitAttempt(
                DoseResponseFitModel.ThreeParameterLogisticFixedFloor,
                minimumResponse,
                options.FixedCeiling));
        }

        if (!options.FixedCeiling.HasValue && doseLevelCount >= 3)
        {
            attempts.Add(new FitAttempt(
                DoseResponseFitModel.ThreeParameterLogisticFixedCeiling,
                options.FixedFloor,
                maximumResponse));
        }

        // Deduplicates by model and held values while keeping insertion order; for a repeated key,
        // TryAdd keeps the first attempt.
        var uniqueAttempts =
            new OrderedDictionary<(
                DoseResponseFitModel Model,
                double? FixedFloor,
                double? FixedCeiling),
                FitAttempt>(attempts.Count);

        foreach (var attempt in attempts)
        {
            uniqueAttempts.TryAdd(
                (
                    attempt.Model,
                    attempt.FixedFloor,
                    attempt.FixedCeiling
                ),
                attempt);
        }

        return uniqueAttempts.Values;
    }

    /// <summary>
    /// Returns (+∞, −∞) for an empty list. This method is reached only after FitColumn has ensured
    /// at least three observations.
    /// </summary>
    private static (double MinimumResponse, double MaximumResponse) FindResponseRange(
        IReadOnlyList<DoseObservation> observations)
    {
        var minimumResponse = double.PositiveInfinity;
        var maximumResponse = double.NegativeInfinity;

        foreach (var observation in observations)
        {
            minimumResponse = Math.Min(minimumResponse, observation.Response);
            maximumResponse = Math.Max(maximumResponse, observation.Response);
        }

        return (minimumResponse, maximumResponse);
    }

    /// <summary>
    /// Maps the fixed asymptotes to a model. Neither fixed gives the four-parameter model, one
    /// fixed gives the matching three-parameter model, and both fixed gives the
    /// fixed-floor-and-ceiling model.
    /// </summary>
    private static DoseResponseFitModel ResolveModel(
        bool hasFixedFloor,
        bool hasFixedCeiling) =>
        hasFixedFloor
            ? hasFixedCeiling
                ? DoseResponseFitModel.LogisticFixedFloorAndCeiling
                : DoseResponseFitModel.ThreeParameterLogisticFixedFloor
            : hasFixedCeiling
                ? DoseResponseFitModel.ThreeParameterLogisticFixedCeiling
                : DoseResponseFitModel.FourParameterLogistic;

    /// <summary>
    /// Counts each unfixed asymptote plus EC50 and slope, then requires at least three levels. The
    /// four-parameter model needs 4 and one held asymptote needs 3. Both held gives 2, which is
    /// raised to 3.
    /// </summary>
    private static int RequiredDoseLevels(FitAttempt attempt)
    {
        var unknownParameters =
            (attempt.FixedFloor.HasValue ? 0 : 1) +
            (attempt.FixedCeiling.HasValue ? 0 : 1) +
            2;

        return Math.Max(3, unknownParameters);
    }

    /// <summary>
    /// Runs one constrained fit. It derives start values from the data, minimizes the penalized
    /// objective, then measures the unpenalized error and scores the result. It needs non-empty
    /// observations and observed points, which FitColumn ensures.
    /// </summary>
    private static DoseResponseFitResult TryFitAttempt(
        string responseColumn,
        string wavelength,
        IReadOnlyList<DoseObservation> observations,
        IReadOnlyList<DoseResponseObservedPoint> observedPoints,
        DoseResponseOptions options,
        FitAttempt attempt)
    {
        var minimumResponse =
            observations.Min(observation => observation.Response);

        var maximumResponse =
            observations.Max(observation => observation.Response);

        // The 1e-6 minimum keeps the step sizes and the lifted ceiling nonzero when every response
        // is identical.
        var responseRange =
            Math.Max(maximumResponse - minimumResponse, 1e-6);

        var minimumLogDose =
            observations.Min(observation => observation.LogDose);

        var maximumLogDose =
            observations.Max(observation => observation.LogDose);

        // Same minimum for the log-dose width, which feeds the EC50 step and the penalty
        // boundaries.
        var logDoseRange =
            Math.Max(maximumLogDose - minimumLogDose, 1e-6);

        // Free asymptotes start at the observed extremes; held ones use their fixed values.
        var initialFloor =
            attempt.FixedFloor ?? minimumResponse;

        var initialCeiling =
            attempt.FixedCeiling ?? maximumResponse;

        // A misordered start occurs when all responses are equal or a held value lies beyond the
        // data, for example a floor held at 100 above a highest response of 90.
        if (initialCeiling <= initialFloor)
        {
            if (!attempt.FixedFloor.HasValue || !attempt.FixedCeiling.HasValue)
            {
                // Only the starting ceiling moves. With the floor held at 100 and a range of 80,
                // it starts at 180. A held ceiling still applies in ToParameters.
                initialCeiling =
                    initialFloor + responseRange;
            }
            else
            {
                // Two held values in the wrong order can never give a valid curve, because
                // ToParameters requires the ceiling to be above the floor.
                return BuildFailedResult(
                    responseColumn,
                    wavelength,
                    observations,
                    observedPoints,
                    "Fixed ceiling must be greater than fixed floor.");
            }
        }

        var initialMidpoint =
            initialFloor +
            ((initialCeiling - initialFloor) / 2.0);

        // The middle of the log-dose span is only a default. The loop below always replaces it,
        // because there is at least one observed point.
        var initialLogEc50 =
            (minimumLogDose + maximumLogDose) / 2.0;

        var closestMidpointDistance = double.PositiveInfinity;

        // Takes the log dose of the point whose mean response is closest to halfway between floor
        // and ceiling; strict < keeps the lowest such dose on ties. With floor 10, ceiling 90 and
        // means 12, 45, 80 at doses 1, 10, 100, the start is ln 10.
        foreach (var point in observedPoints)
        {
            var distanceFromMidpoint = Math.Abs(
                point.MeanResponse - initialMidpoint);

            if (distanceFromMidpoint < closestMidpointDistance)
            {
                closestMidpointDistance =
                    distanceFromMidpoint;

                initialLogEc50 =
                    Math.Log(point.Dose);
            }
        }

        var firstResponse =
            observedPoints[0].MeanResponse;

        var lastResponse =
            observedPoints[^1].MeanResponse;

        // Sign only. Means that rise from the lowest to the highest dose start at slope +1,
        // falling means start at -1, and a flat series starts at +1.
        var initialHillSlope =
            lastResponse >= firstResponse
                ? 1.0
                : -1.0;

        // The start vector, the step vector and ToParameters must all list free floor, free
        // ceiling, logEC50 and slope in the same order.
        var startVector = BuildStartVector(
            attempt,
            initialFloor,
            initialCeiling,
            initialLogEc50,
            initialHillSlope);

        var stepVector = BuildStepVector(
            attempt,
            responseRange,
            logDoseRange);

        // Holds the data and log-dose bounds for the objective, and later converts the winning
        // vector back into named parameters.
        var context = new ObjectiveContext(
            observations,
            attempt,
            minimumLogDose,
            maximumLogDose,
            logDoseRange);

        var optimization =
            NelderMead.Minimize(
                context.Calculate,
                startVector,
                stepVector,
                MaximumIterations);

        // The optimizer's best vertex can still be invalid, for instance when every vertex hit the
        // 1e100 rejection value.
        var bestParameters =
            context.ToParameters(optimization.Parameters);

        if (!bestParameters.IsValid)
        {
            return BuildFailedResult(
                responseColumn,
                wavelength,
                observations,
                observedPoints,
                "Optimized parameters were outside the valid logistic range.");
        }

        // Recomputed without the EC50 penalties, so the reported error reflects only the
        // residuals.
        var sse = CalculateSse(
            observations,
            bestParameters);

        if (!double.IsFinite(sse))
        {
            return BuildFailedResult(
                responseColumn,
                wavelength,
                observations,
                observedPoints,
                "Fit produced a non-finite error.");
        }

        var meanResponse =
            observations.Average(observation => observation.Response);

        var totalSumSquares =
            observations.Sum(observation => Math.Pow(
                observation.Response - meanResponse,
                2.0));

        // When all responses are equal the total sum of squares is about zero; a near-perfect fit
        // then counts as R² 1 and anything else as 0. Otherwise R² can be negative when the curve
        // fits worse than the mean.
        var rSquared =
            totalSumSquares <= 1e-12
                ? sse <= 1e-12
                    ? 1.0
                    : 0.0
                : 1.0 - (sse / totalSumSquares);

        // For an SSE of 8 over 8 observations, RMSE is 1.
        var rmse = Math.Sqrt(
            sse / observations.Count);

        // The optimizer works in natural-log dose, so EC50 is returned to dose units; a logEC50 of
        // ln 10 gives 10.
        var ec50 = Math.Exp(
            bestParameters.LogEC50);

        var curvePoints = BuildCurvePoints(
            bestParameters,
            observations,
            options.CurvePointCount);

        var qualityScore = CalculateQualityScore(
            rSquared,
            ec50,
            bestParameters.HillSlope,
            observations);

        // A fit that stopped at the iteration limit is still reported as a success; only its
        // message differs.
        return new DoseResponseFitResult
        {
            ResponseColumn = responseColumn,
            Wavelength = wavelength,
            Status = DoseResponseFitStatus.Success,
            Model = attempt.Model,
            Message = optimization.Converged
                ? "Fit converged."
                : "Fit reached the iteration limit with usable parameters.",
            ObservationCount = observations.Count,
            DoseLevelCount = observedPoints.Count,
            Floor = bestParameters.Floor,
            Ceiling = bestParameters.Ceiling,
            EC50 = ec50,
            LogEC50 = bestParameters.LogEC50,
            HillSlope = bestParameters.HillSlope,
            RSquared = rSquared,
            RMSE = rmse,
            QualityScore = qualityScore,
            MinimumDose = observations.Min(
                observation => observation.Dose),
            MaximumDose = observations.Max(
                observation => observation.Dose),
            ObservedPoints = observedPoints,
            CurvePoints = curvePoints
        };
    }

    /// <summary>
    /// Shared shape for failed attempts, without fit statistics. The observations must be
    /// non-empty, because Min and Max throw on an empty sequence.
    /// </summary>
    private static DoseResponseFitResult BuildFailedResult(
        string responseColumn,
        string wavelength,
        IReadOnlyList<DoseObservation> observations,
        IReadOnlyList<DoseResponseObservedPoint> observedPoints,
        string message) =>
        new()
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

    /// <summary>
    /// Pairs dose and response row by row. A row is skipped when either value fails to parse as a
    /// double, either is NaN or infinite, or the dose is zero or negative, so only positive doses
    /// reach Math.Log.
    /// </summary>
    private static IReadOnlyList<DoseObservation> CollectObservations(
        AnalysisTable table,
        string doseColumn,
        string responseColumn
    )
    {
        if(!table.TryGetColumn(doseColumn, out var doseSeries) ||
                   !table.TryGetColumn(responseColumn, out var responseSeries)
        )
        {
            return [];
        }


        var observations = new List<DoseObservation>();

        for (var row = 0; row < table.RowCount; row++)
        {
            if (!doseSeries.TryGetDouble(row, out var dose) ||
                !responseSeries.TryGetDouble(row, out var response) ||
                !double.IsFinite(dose) ||
                !double.IsFinite(response) ||
                dose <= 0d)
            {
                continue;
            }

            // Log dose is computed once here and reused by the objective, the start guesses and
            // the curve bounds.
            observations.Add(new DoseObservation(
                Dose: dose,
                LogDose: Math.Log(dose),
                Response: response));
        }

        return observations;
    }

    /// <summary>
    /// Averages replicate responses per exact dose value and returns the points in ascending dose.
    /// For doses 1, 1, 10 with responses 2, 4, 7, it yields (1, mean 3, count 2) and (10, mean 7,
    /// count 1).
    /// </summary>
    private static IReadOnlyList<DoseResponseObservedPoint> BuildObservedPoints(
        IReadOnlyList<DoseObservation> observations)
    {
        var accumulators = new Dictionary<double, DoseAccumulator>();

        foreach (var observation in observations)
        {
            if (!accumulators.TryGetValue(observation.Dose, out var accumulator))
            {
                accumulator = new DoseAccumulator();
            }

            accumulator.Count++;
            accumulator.Sum += observation.Response;
            // DoseAccumulator is a struct, so the updated copy must be stored back. Without this
            // write, the dictionary would never record the new count and sum.
            accumulators[observation.Dose] = accumulator;
        }

        var doses = new double[accumulators.Count];
        accumulators.Keys.CopyTo(doses, 0);
        // Dictionary order is unspecified, so the keys are sorted. TryFitAttempt relies on the
        // first and last points being the lowest and highest doses.
        Array.Sort(doses);

        var points = new DoseResponseObservedPoint[doses.Length];

        for (var index = 0; index < doses.Length; index++)
        {
            var dose = doses[index];
            var accumulator = accumulators[dose];

            points[index] = new DoseResponseObservedPoint(
                Dose: dose,
                MeanResponse: accumulator.Sum / accumulator.Count,
                Count: accumulator.Count);
        }

        return points;
    }

    /// <summary>
    /// Samples the fitted curve at evenly spaced log doses between the smallest and largest
    /// observed dose, so the sampled doses form a geometric series. With doses 1 to 100 and three
    /// points, the samples fall at 1, 10 and 100.
    /// </summary>
    private static IReadOnlyList<DoseResponseCurvePoint> BuildCurvePoints(
        LogisticParameters parameters,
        IReadOnlyList<DoseObservation> observations,
        int requestedPointCount)
    {
        // Requests outside 2 to 500 are clamped, so 0 gives two points and 1000 gives 500.
        var pointCount =
            Math.Clamp(requestedPointCount, 2, 500);

        var minimumLogDose =
            observations.Min(observation => observation.LogDose);

        var maximumLogDose =
            observations.Max(observation => observation.LogDose);

        // With no log-dose span, a single point is returned instead of spreading points over a
        // zero width.
        if (Math.Abs(maximumLogDose - minimumLogDose) < 1e-12)
        {
            return
            [
                new DoseResponseCurvePoint(
                    Dose: Math.Exp(minimumLogDose),
                    PredictedResponse:
                        PredictFromLogDose(minimumLogDose, parameters))
            ];
        }

        var curvePoints =
            new DoseResponseCurvePoint[pointCount];

        for (var pointIndex = 0; pointIndex < pointCount; pointIndex++)
        {
            // pointCount is at least 2, so the divisor is positive and fraction runs from 0 to 1
            // inclusive.
            var fraction =
                (double)pointIndex / (pointCount - 1);

            var logDose =
                minimumLogDose +
                ((maximumLogDose - minimumLogDose) * fraction);

            curvePoints[pointIndex] = new DoseResponseCurvePoint(
                Dose: Math.Exp(logDose),
                PredictedResponse: PredictFromLogDose(logDose, parameters));
        }

        return curvePoints;
    }

    /// <summary>
    /// Returns the first marker only, upper-cased so that results group regardless of case, or an
    /// empty string when there is no marker.
    /// </summary>
    private static string InferWavelength(string column)
    {
        var match = WavelengthRegex.Match(column);

        return match.Success
            ? match.Value.ToUpperInvariant()
            : string.Empty;
    }

    /// <summary>
    /// Contains the free parameters only, in the order ToParameters reads them. A four-parameter
    /// attempt gives four entries; a both-held attempt gives two.
    /// </summary>
    private static double[] BuildStartVector(
        FitAttempt attempt,
        double floor,
        double ceiling,
        double logEc50,
        double hillSlope)
    {
        var parameters = new List<double>();

        if (!attempt.FixedFloor.HasValue)
        {
            parameters.Add(floor);
        }

        if (!attempt.FixedCeiling.HasValue)
        {
            parameters.Add(ceiling);
        }

        parameters.Add(logEc50);
        parameters.Add(hillSlope);

        return [.. parameters];
    }

    /// <summary>
    /// Initial simplex offsets, one per start entry and in the same order. With a response range of
    /// 80 and doses 1 to 100, the steps are 16 for each free asymptote, about 0.92 for logEC50 and
    /// 0.5 for slope.
    /// </summary>
    private static double[] BuildStepVector(
        FitAttempt attempt,
        double responseRange,
        double logDoseRange)
    {
        var steps = new List<double>();

        if (!attempt.FixedFloor.HasValue)
        {
            steps.Add(Math.Max(responseRange * 0.20, 0.001));
        }

        if (!attempt.FixedCeiling.HasValue)
        {
            steps.Add(Math.Max(responseRange * 0.20, 0.001));
        }

        // At least 0.25 in log units, about a 1.28-fold change in dose, so a narrow dose span
        // still lets EC50 move.
        steps.Add(Math.Max(logDoseRange * 0.20, 0.25));
        steps.Add(0.50);

        return [.. steps];
    }

    /// <summary>
    /// Sum of squared residuals on the raw response scale. It can be infinite or NaN, and the
    /// callers check for that.
    /// </summary>
    private static double CalculateSse(
        IReadOnlyList<DoseObservation> observations,
        LogisticParameters parameters) =>
        observations.Sum(observation =>
        {
            var predicted = PredictFromLogDose(
                observation.LogDose,
                parameters);

            var residual = predicted - observation.Response;
            return residual * residual;
        });

    /// <summary>
    /// Starts from R² clamped to 0..1, with NaN or infinity counted as 0, then subtracts fixed
    /// penalties and clamps again. R² 0.95 with EC50 inside the dose range, slope 1.2 and three
    /// dose levels scores 0.90; the same fit with EC50 outside the range scores 0.70.
    /// </summary>
    private static double CalculateQualityScore(
        double rSquared,
        double ec50,
        double hillSlope,
        IReadOnlyList<DoseObservation> observations)
    {
        var minimumDose = observations.Min(
            observation => observation.Dose);

        var maximumDose = observations.Max(
            observation => observation.Dose);

        var score =
            Math.Clamp(double.IsFinite(rSquared) ? rSquared : 0.0, 0.0, 1.0);

        // Keep modelled flank transitions close to the measured range.
        if (ec50 < minimumDose || ec50 > maximumDose)
        {
            score -= 0.20;
        }

        // Very shallow slopes can look acceptable by R-squared but provide
        // little useful classification evidence.
        if (Math.Abs(hillSlope) < 0.1)
        {
            score -= 0.15;
        }

        // Counts exact distinct doses again, matching FitColumn's level count, so a three-level
        // column loses 0.05.
        if (observations.Select(observation => observation.Dose).Distinct().Count() < 4)
        {
            score -= 0.05;
        }

        return Math.Clamp(score, 0.0, 1.0);
    }

    private static double PredictFromLogDose(
        double logDose,
        LogisticParameters parameters) =>
        PredictFromLogDose(
            logDose,
            parameters.Floor,
            parameters.Ceiling,
            parameters.LogEC50,
            parameters.HillSlope);

    /// <summary>
    /// Evaluates floor + (ceiling − floor) / (1 + exp(−slope × (logDose − logEC50))). At logEC50
    /// the result lies halfway between the asymptotes. With slope 1 and a dose ten times EC50, the
    /// exponent is about −2.303 and the fraction about 0.909.
    /// </summary>
    private static double PredictFromLogDose(
        double logDose,
        double floor,
        double ceiling,
        double logEc50,
        double hillSlope)
    {
        // Clamping to ±60 keeps Math.Exp far from overflow. At the clamp the fraction is within
        // about 1e-26 of 0 or 1, rather than producing infinities.
        var exponent = Math.Clamp(
            -hillSlope * (logDose - logEc50),
            -60.0,
            60.0);

        var fraction = 1.0 / (1.0 + Math.Exp(exponent));

        return floor + ((ceiling - floor) * fraction);
    }

    /// <summary>
    /// Fit strategy for one response column.
    /// </summary>
    /// <param name="Model">Optimization model used for the attempt.</param>
    /// <param name="FixedFloor">Lower asymptote held fixed for the attempt, if any.</param>
    /// <param name="FixedCeiling">Upper asymptote held fixed for the attempt, if any.</param>
    private sealed record FitAttempt(
        DoseResponseFitModel Model,
        double? FixedFloor,
        double? FixedCeiling);

    /// <summary>
    /// Optimization result for a candidate logistic curve.
    /// </summary>
    /// <param name="Parameters">Parameter values returned by the optimizer.</param>
    /// <param name="Error">Objective value, typically the sum of squared residuals.</param>
    /// <param name="Converged">Whether the optimizer met its convergence criteria.</param>
    private sealed record OptimizationResult(
        double[] Parameters,
        double Error,
        bool Converged);

    /// <summary>
    /// One dose and response pair retained for fitting and curve calculation.
    /// </summary>
    /// <param name="Dose">Strictly positive dose value.</param>
    /// <param name="LogDose">Natural logarithm of <paramref name="Dose"/>.</param>
    /// <param name="Response">Observed response value.</param>
    private readonly record struct DoseObservation(
        double Dose,
        double LogDose,
        double Response);

    /// <summary>
    /// Mutable accumulator used while averaging repeated observations at a dose.
    /// </summary>
    private struct DoseAccumulator
    {
        /// <summary>Number of observations added to the accumulator.</summary>
        public int Count;

        /// <summary>Sum of response values added to the accumulator.</summary>
        public double Sum;
    }

    /// <summary>
    /// Constrained parameters for a four-parameter logistic curve.
    /// </summary>
    /// <param name="Floor">Lower asymptote.</param>
    /// <param name="Ceiling">Upper asymptote.</param>
    /// <param name="LogEC50">Natural logarithm of the dose at the curve midpoint.</param>
    /// <param name="HillSlope">Slope at EC50; negative values describe decreasing responses.</param>
    /// <param name="IsValid">Whether the parameters satisfy the fitting constraints.</param>
    private readonly record struct LogisticParameters(
        double Floor,
        double Ceiling,
        double LogEC50,
        double HillSlope,
        bool IsValid);

    /// <summary>
    /// Evaluates model fit and applies mild penalties for unstable parameters.
    /// </summary>
    private sealed class ObjectiveContext
    {
        /// <summary>
        /// The observation list passed in by TryFitAttempt; this class only reads it.
        /// </summary>
        private readonly IReadOnlyList<DoseObservation> _observations;
        /// <summary>
        /// Tells ToParameters which asymptotes are held and at what values.
        /// </summary>
        private readonly FitAttempt _attempt;
        /// <summary>
        /// Log-dose bounds and width from TryFitAttempt, used to place the EC50 penalty boundaries.
        /// </summary>
        private readonly double _logDoseMinimum;
        private readonly double _logDoseMaximum;
        private readonly double _logDoseRange;

        /// <summary>
        /// Initializes a new <see cref="ObjectiveContext"/> instance.
        /// </summary>
        public ObjectiveContext(
            IReadOnlyList<DoseObservation> observations,
            FitAttempt attempt,
            double logDoseMinimum,
            double logDoseMaximum,
            double logDoseRange)
        {
            _observations = observations;
            _attempt = attempt;
            _logDoseMinimum = logDoseMinimum;
            _logDoseMaximum = logDoseMaximum;
            _logDoseRange = logDoseRange;
        }

        /// <summary>
        /// Calculates the objective value for an optimizer parameter vector.
        /// </summary>
        public double Calculate(double[] values)
        {
            var parameters = ToParameters(values);

            if (!parameters.IsValid)
            {
                // Returns a large finite value rather than NaN or infinity, so simplex sorting and
                // comparisons stay well defined and invalid vertices simply rank worst.
                return 1e100;
            }

            var error = CalculateSse(_observations, parameters);

            if (!double.IsFinite(error))
            {
                return 1e100;
            }

            // These mild penalties keep the optimizer away from unrealistic
            // midpoint estimates while remaining permissive for edge behaviour.
            var lowerPenaltyBoundary = _logDoseMinimum - (2.0 * _logDoseRange) - 1.0;
            // The boundaries sit twice the log-dose width plus one log unit beyond the data on
            // each side. For log doses 0 to 4.605, they are −10.21 and 14.82.
            var upperPenaltyBoundary = _logDoseMaximum + (2.0 * _logDoseRange) + 1.0;

            // Beyond a boundary, the squared distance times the observation count is added to the
            // error; between the boundaries the objective is plain SSE.
            if (parameters.LogEC50 < lowerPenaltyBoundary)
            {
                error += Math.Pow(
                    lowerPenaltyBoundary - parameters.LogEC50,
                    2.0) * _observations.Count;
            }

            if (parameters.LogEC50 > upperPenaltyBoundary)
            {
                error += Math.Pow(
                    parameters.LogEC50 - upperPenaltyBoundary,
                    2.0) * _observations.Count;
            }

            return error;
        }

        /// <summary>
        /// Converts optimizer values to constrained logistic parameters.
        /// </summary>
        public LogisticParameters ToParameters(double[] values)
        {
            // Reads the free values in start-vector order. A held asymptote takes no slot, so with
            // a fixed floor values[0] is the ceiling.
            var index = 0;

            var floor = _attempt.FixedFloor ?? values[index++];
            var ceiling = _attempt.FixedCeiling ?? values[index++];
            var logEC50 = values[index++];
            var hillSlope = values[index];

            // Valid parameters are all finite, have the ceiling above the floor by more than
            // 1e-12, and keep the absolute slope at or below 25. Calculate and TryFitAttempt
            // reject anything else.
            var isValid =
                double.IsFinite(floor) &&
                double.IsFinite(ceiling) &&
                double.IsFinite(logEC50) &&
                double.IsFinite(hillSlope) &&
                ceiling > floor + 1e-12 &&
                Math.Abs(hillSlope) <= 25.0;

            return new LogisticParameters(
                floor,
                ceiling,
                logEC50,
                hillSlope,
                isValid);
        }
    }

    /// <summary>
    /// Minimizes objective functions with the Nelder-Mead simplex method.
    /// </summary>
    private sealed class NelderMead
    {

        /// <summary>
        /// Minimizes the supplied objective from a starting vector.
        /// </summary>
        /// <param name="objective">Function returning lower values for better candidate solutions.</param>
        /// <param name="start">Initial parameter vector.</param>
        /// <param name="steps">Initial offsets used to build the simplex.</param>
        /// <param name="maximumIterations">Maximum optimizer iterations.</param>
        public static OptimizationResult Minimize(
            Func<double[], double> objective,
            double[] start,
            double[] steps,
            int maximumIterations)
        {
            // Simplex with reflection 1, expansion 2, contraction 0.5 and shrink 0.5. For n free
            // parameters it keeps n + 1 vertices: the start plus one offset along each axis.
            var dimensions = start.Length;

            var simplex = new double[dimensions + 1][];
            // ToArray copies, so the in-place shrinking below never changes the caller's start
            // vector.
            simplex[0] = start.ToArray();

            for (var dimension = 0; dimension < dimensions; dimension++)
            {
                var point = start.ToArray();
                point[dimension] += steps[dimension];
                simplex[dimension + 1] = point;
            }

            // values[i] always holds the objective of simplex[i]; every update below changes both
            // together.
            var values = simplex.Select(objective).ToArray();
            var converged = false;

            for (var iteration = 0; iteration < maximumIterations; iteration++)
            {
                // Sorting puts the best vertex at index 0 and the worst at index dimensions.
                Sort(simplex, values);

                // Only the spread of objective values is tested, not vertex positions, against a
                // relative 1e-10. For a best value of 0, the spread must be at most 1e-10.
                if (values.Max() - values.Min() <=
                    1e-10 * (1.0 + Math.Abs(values[0])))
                {
                    converged = true;
                    break;
                }

                // Centroid of every vertex except the worst, which is last after sorting.
                var centroid = new double[dimensions];

                for (var pointIndex = 0; pointIndex < dimensions; pointIndex++)
                {
                    for (var dimension = 0; dimension < dimensions; dimension++)
                    {
                        centroid[dimension] += simplex[pointIndex][dimension];
                    }
                }

                for (var dimension = 0; dimension < dimensions; dimension++)
                {
                    centroid[dimension] /= dimensions;
                }

                var worst = simplex[dimensions];
                // Reflection sends the worst vertex through the centroid, giving centroid +
                // (centroid − worst); expansion doubles that distance.
                var reflected = Transform(centroid, worst, 1.0);
                var reflectedValue = objective(reflected);

                // The reflected point beats the current best, so expansion is tried and the better
                // of the two replaces the worst.
                if (reflectedValue < values[0])
                {
                    var expanded = Transform(centroid, worst, 2.0);
                    var expandedValue = objective(expanded);

                    if (expandedValue < reflectedValue)
                    {
                        simplex[dimensions] = expanded;
                        values[dimensions] = expandedValue;
                    }
                    else
                    {
                        simplex[dimensions] = reflected;
                        values[dimensions] = reflectedValue;
                    }

                    continue;
                }

                // The reflected point beats the second-worst vertex, so it is accepted without
                // trying further moves.
                if (reflectedValue < values[dimensions - 1])
                {
                    simplex[dimensions] = reflected;
                    values[dimensions] = reflectedValue;
                    continue;
                }

                // Contracts halfway from the centroid toward the reflected point when it beats the
                // worst, otherwise toward the worst vertex.
                var contracted = reflectedValue < values[dimensions]
                    ? Contract(centroid, reflected, 0.5)
                    : Contract(centroid, worst, 0.5);

                var contractedValue = objective(contracted);

                // The contracted point is accepted only if it beats both the reflected point and
                // the worst; otherwise the whole simplex shrinks.
                if (contractedValue < Math.Min(reflectedValue, values[dimensions]))
                {
                    simplex[dimensions] = contracted;
                    values[dimensions] = contractedValue;
                    continue;
                }

                // Shrink the simplex towards the best point when neither
                // reflection nor contraction improves the worst point.
                for (var pointIndex = 1; pointIndex < simplex.Length; pointIndex++)
                {
                    for (var dimension = 0; dimension < dimensions; dimension++)
                    {
                        simplex[pointIndex][dimension] =
                            simplex[0][dimension] +
                            (0.5 * (
                                simplex[pointIndex][dimension] -
                                simplex[0][dimension]));
                    }

                    // Each moved vertex is re-evaluated. The best vertex stays in place and keeps
                    // its value.
                    values[pointIndex] = objective(simplex[pointIndex]);
                }
            }

            // A final sort is needed because the last iteration may have put a point better than
            // the current best into the worst slot.
            Sort(simplex, values);

            // Returns the best vertex array itself. converged stays false when the loop ran all
            // maximumIterations.
            return new OptimizationResult(
                simplex[0],
                values[0],
                converged);
        }

        /// <summary>
        /// Returns a new array of centroid + scale × (centroid − worst). With scale 1, centroid 2
        /// and worst 5, the result is −1.
        /// </summary>
        private static double[] Transform(
            double[] centroid,
            double[] worst,
            double scale)
        {
            var result = new double[centroid.Length];

            for (var index = 0; index < result.Length; index++)
            {
                result[index] =
                    centroid[index] +
                    scale * (centroid[index] - worst[index]);
            }

            return result;
        }

        /// <summary>
        /// Moves from the centroid toward a point by scale. With centroid 2, point 6 and scale 0.5,
        /// the result is 4.
        /// </summary>
        private static double[] Contract(
            double[] centroid,
            double[] point,
            double scale)
        {
            var result = new double[centroid.Length];

            for (var index = 0; index < result.Length; index++)
            {
                result[index] =
                    centroid[index] +
                    scale * (point[index] - centroid[index]);
            }

            return result;
        }

        /// <summary>
        /// OrderBy is stable, so equal values keep their earlier order. Both arrays are rewritten
        /// in place because the caller keeps references to them; vertex rows are moved, not copied.
        /// </summary>
        private static void Sort(double[][] simplex, double[] values)
        {
            var ordered = values
                .Select((value, index) => (value, index))
                .OrderBy(item => item.value)
                .ToArray();

            var orderedSimplex = ordered
                .Select(item => simplex[item.index])
                .ToArray();

            var orderedValues = ordered
                .Select(item => item.value)
                .ToArray();

            for (var index = 0; index < simplex.Length; index++)
            {
                simplex[index] = orderedSimplex[index];
                values[index] = orderedValues[index];
            }
        }
    }

}
