/*
 * Rescales the numeric feature columns of an AnalysisTable before prediction, in one of two ways.
 * For robust scaling, Fit reads only the training rows and computes a median, a spread and clip
 * bounds for each feature. It returns a copy of the options that carries these values, and Apply
 * later replays them over every row of any table. For the per-group kind, Apply groups rows by
 * their plate/well column values and rescales each feature within each group. Both paths build new
 * double columns plus a validity bitmap, one feature per Parallel.For iteration, and pass them to
 * WithColumns.
 */
using Talbevia.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Talbevia.Core.Services
{
    public sealed class PredictionFeatureNormalizationService
    {
        /// <summary>
        /// Returns the options unchanged, with no warnings, for any kind other than robust scaling.
        /// Otherwise it returns a copy holding one parameter set per resolved feature. For example,
        /// training values [1,2,3,4,100] give center 3, Q1 2, Q3 4 and scale 2, so with
        /// RobustClipIqr 3 the bounds are -3 and 9.
        /// </summary>
        public PredictionNormalizationOptions Fit(
            AnalysisTable table,
            IReadOnlyList<string> featureColumns,
            PredictionNormalizationOptions options,
            IReadOnlyList<int> trainingRowIndices,
            out IReadOnlyList<string> warnings,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(table);
            ArgumentNullException.ThrowIfNull(featureColumns);
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(trainingRowIndices);

            if (options.Kind != PredictionNormalizationKind.TrainingFittedRobustScaling)
            {
                warnings = Array.Empty<string>();
                return options;
            }

            ValidateRobustClipIqr(options.RobustClipIqr);
            // Duplicate indices are removed so no row is weighted twice, and the row count in the
            // message is this distinct count.
            int[] trainingRows = trainingRowIndices.Distinct().Order().ToArray();
            if (trainingRows.Length == 0)
            {
                throw new InvalidOperationException("Training-fitted robust scaling needs at least one training row.");
            }

            // Casting to uint turns a negative index into a huge value, so one comparison rejects
            // both negative and too-large indices.
            if (trainingRows.Any(rowIndex => (uint)rowIndex >= (uint)table.RowCount))
            {
                throw new ArgumentOutOfRangeException(nameof(trainingRowIndices), "Normalization training-row indices must exist in the source table.");
            }

            ResolvedFeature[] features = ResolveFeatures(table, featureColumns);
            if (features.Length == 0)
            {
                throw new InvalidOperationException("Training-fitted robust scaling needs at least one available numeric feature.");
            }

            var parameters = new PredictionNormalizationFeatureParameters[features.Length];
            int robustSpreadFallbackCount = 0;
            for (int featureIndex = 0; featureIndex < features.Length; featureIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The returned bool is ignored, because Actual was resolved from this same table's
                // column list.
                table.TryGetColumn(features[featureIndex].Actual, out TableColumn feature);
                // Unreadable and non-finite cells become NaN and are then filtered out. Sorting is
                // required because Quantile assumes ascending input.
                double[] values = trainingRows
                    .Select(rowIndex => feature.TryGetDouble(rowIndex, out double value) && double.IsFinite(value) ? value : double.NaN)
                    .Where(double.IsFinite)
                    .Order()
                    .ToArray();
                if (values.Length == 0)
                {
                    throw new InvalidOperationException($"Training feature '{features[featureIndex].Requested}' has no finite values for robust scaling.");
                }

                // Quantile interpolates linearly, so an even count gives the midpoint: [1,2,3,4]
                // has median 2.5.
                double center = Quantile(values, 0.5);
                double scale = Quantile(values, 0.75) - Quantile(values, 0.25);
                if (!double.IsFinite(scale) || Math.Abs(scale) <= 1e-20)
                {
                    // When the IQR is zero, the median absolute deviation is used instead. It is
                    // multiplied by 1.4826, the usual factor that matches the standard deviation
                    // for normal data.
                    scale = Quantile(values.Select(value => Math.Abs(value - center)).Order().ToArray(), 0.5) * 1.4826;
                }

                // If both spreads are zero, the feature is still kept with scale 1 and only
                // counted for the warning. Its values are then just shifted by the median.
                if (!double.IsFinite(scale) || Math.Abs(scale) <= 1e-20)
                {
                    scale = 1.0;
                    robustSpreadFallbackCount++;
                }

                // The bounds are in raw feature units and use the chosen scale, even when that
                // scale came from the MAD or the fallback rather than the IQR.
                double lowerClip = center - options.RobustClipIqr * scale;
                double upperClip = center + options.RobustClipIqr * scale;
                // Very large values can overflow here: a center and scale near 1e308 make a bound
                // infinite. Such a feature is rejected rather than stored.
                if (!double.IsFinite(lowerClip) || !double.IsFinite(upperClip) || lowerClip >= upperClip)
                {
                    throw new InvalidOperationException($"Training feature '{features[featureIndex].Requested}' produced invalid robust clipping bounds.");
                }

                parameters[featureIndex] = new PredictionNormalizationFeatureParameters
                {
                    FeatureColumn = features[featureIndex].Requested,
                    Center = center,
                    Scale = scale,
                    LowerClip = lowerClip,
                    UpperClip = upperClip,
                };
            }

            var messages = new List<string>
            {
                $"Fitted median/IQR robust scaling with clipping at ±{options.RobustClipIqr:0.###} IQR " +
                $"for {features.Length:N0} feature(s) using {trainingRows.Length:N0} training row(s); validation rows did not influence the fitted values.",
            };
            if (robustSpreadFallbackCount > 0)
            {
                messages.Add($"{robustSpreadFallbackCount:N0} feature(s) had no robust spread and use scale 1. Automatic pruning should normally remove these features.");
            }

            warnings = messages;
            // The with-expression copies the options. It clears GroupColumns, so the fitted result
            // carries no grouping, only the frozen per-feature parameters.
            return options with
            {
                GroupColumns = Array.Empty<string>(),
                FittedFeatureParameters = parameters,
            };
        }

        /// <summary>
        /// Null options fall back to a default instance. The None kind returns the very same table
        /// object with no warnings.
        /// </summary>
        public AnalysisTable Apply(
            AnalysisTable table,
            IReadOnlyList<string> featureColumns,
            PredictionNormalizationOptions options,
            out IReadOnlyList<string> warnings,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(table);
            ArgumentNullException.ThrowIfNull(featureColumns);

            PredictionNormalizationOptions effective = options ?? new PredictionNormalizationOptions();
            if (effective.Kind == PredictionNormalizationKind.None)
            {
                warnings = Array.Empty<string>();
                return table;
            }

            // Validate throws for any unsupported kind, so after the robust branch only the
            // per-group kind reaches the code below.
            Validate(effective);
            if (effective.Kind == PredictionNormalizationKind.TrainingFittedRobustScaling)
            {
                return ApplyTrainingFittedRobustScaling(table, featureColumns, effective, out warnings, cancellationToken);
            }

            // Group names are matched case-insensitively to the table's own spelling. Names that
            // are absent are dropped silently, and the call fails only if none remain.
            string[] groupColumns = effective.GroupColumns
                .Select(column => ResolveColumn(table, column))
                .Where(column => column is not null)
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (groupColumns.Length == 0)
            {
                throw new InvalidOperationException("Per-group prediction normalization needs at least one available plate/well grouping column.");
            }

            // Unlike the robust path, requested features that are absent are skipped rather than
            // rejected. If none exist, the table comes back unchanged with a warning.
            string[] features = ResolveFeatures(table, featureColumns).Select(feature => feature.Actual).ToArray();
            if (features.Length == 0)
            {
                warnings = ["Prediction normalization was enabled, but no requested numeric features were available."];
                return table;
            }

            TableColumn[] groups = groupColumns.Select(column =>
            {
                table.TryGetColumn(column, out TableColumn value);
                return value;
            }).ToArray();
            // Rows are appended in ascending order, so each group's list is sorted by row index.
            // The dictionary is only read inside the parallel loop below.
            var rowIndicesByGroup = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (int rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string key = BuildGroupKey(groups, rowIndex);
                if (!rowIndicesByGroup.TryGetValue(key, out List<int>? rows))
                {
                    rows = [];
                    rowIndicesByGroup.Add(key, rows);
                }

                rows.Add(rowIndex);
            }

            var normalizedColumns = new TableColumn[features.Length];
            // Uses one worker fewer than the processor count, with a minimum of one.
            var parallelOptions = new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
            };

            // Each iteration writes only its own slot of normalizedColumns, so the workers share
            // no writable state.
            Parallel.For(0, features.Length, parallelOptions, featureIndex =>
            {
                table.TryGetColumn(features[featureIndex], out TableColumn sourceColumn);
                var values = new double[table.RowCount];
                // One bit per row, rounded up to whole 64-bit words: 130 rows need (130+63)/64 = 3
                // words. Row 70 sets bit 6 of word 1.
                var validity = new ulong[(table.RowCount + 63) / 64];
                int validCount = 0;
                foreach (List<int> rows in rowIndicesByGroup.Values)
                {
                    var validRows = new List<(int Row, double Value)>(rows.Count);
                    foreach (int row in rows)
                    {
                        if (sourceColumn.TryGetDouble(row, out double value) && double.IsFinite(value))
                        {
                            validRows.Add((row, value));
                        }
                    }

                    if (validRows.Count == 0)
                    {
                        continue;
                    }

                    // Each value is divided by its group's mean. A zero or non-finite mean is
                    // replaced by 1, so those ratios are just the raw values.
                    double mean = validRows.Average(item => item.Value);
                    if (!double.IsFinite(mean) || Math.Abs(mean) <= 1e-20)
                    {
                        mean = 1.0;
                    }

                    double[] ratios = validRows.Select(item => item.Value / mean).ToArray();
                    double[] ordered = ratios.Order().ToArray();
                    // With LowerQuantile 0 and UpperQuantile 1, ratios [0.5,1,1.5] give lower 0.5
                    // and range 1, so they map to 0, 0.5 and 1.
                    double lower = Quantile(ordered, effective.LowerQuantile);
                    double upper = Quantile(ordered, effective.UpperQuantile);
                    double range = upper - lower;
                    // In a constant group, upper equals lower, so every clipped ratio equals lower
                    // and each row becomes 0, not NaN.
                    if (!double.IsFinite(range) || Math.Abs(range) <= 1e-20)
                    {
                        range = 1.0;
                    }

                    // ratios has the same order as validRows, so index i pairs each ratio with its
                    // source row.
                    for (int i = 0; i < validRows.Count; i++)
                    {
                        double clipped = Math.Clamp(ratios[i], lower, upper);
                        int row = validRows[i].Row;
                        values[row] = (clipped - lower) / range;
                        validity[row >> 6] |= 1UL << (row & 63);
                        validCount++;
                    }
                }

                // Rows that got no value keep 0 in values and a clear bit. The bitmap is passed
                // only if at least one row is missing.
                normalizedColumns[featureIndex] = TableColumn.FromDouble(
                    features[featureIndex],
                    values,
                    validCount == table.RowCount ? null : validity);
            });

            warnings =
            [
                $"Applied per-group mean-division, {effective.LowerQuantile:P0}/{effective.UpperQuantile:P0} clipping, " +
                $"and min-max scaling to {features.Length:N0} feature(s) across {rowIndicesByGroup.Count:N0} " +
                $"group(s) defined by {string.Join(" + ", groupColumns)}.",
            ];
            return table.WithColumns(normalizedColumns);
        }

        /// <summary>
        /// Matches features by trimmed name, ignoring case, against the FeatureColumn stored by
        /// Fit, which is the caller's requested name. Any requested feature without parameters
        /// stops the whole call.
        /// </summary>
        private static AnalysisTable ApplyTrainingFittedRobustScaling(
            AnalysisTable table,
            IReadOnlyList<string> featureColumns,
            PredictionNormalizationOptions options,
            out IReadOnlyList<string> warnings,
            CancellationToken cancellationToken)
        {
            // ToDictionary throws if two parameter sets share a column name that differs only by
            // case.
            Dictionary<string, PredictionNormalizationFeatureParameters> fitted = options.FittedFeatureParameters
                .Where(parameter => !string.IsNullOrWhiteSpace(parameter.FeatureColumn))
                .ToDictionary(parameter => parameter.FeatureColumn, parameter => parameter, StringComparer.OrdinalIgnoreCase);
            string[] requested = featureColumns
                .Where(column => !string.IsNullOrWhiteSpace(column))
                .Select(column => column.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            string[] missing = requested.Where(column => !fitted.ContainsKey(column)).ToArray();
            if (missing.Length > 0)
            {
                throw new InvalidOperationException(
                    $"Training-fitted robust scaling is missing {missing.Length:N0} feature parameter(s): {string.Join(", ", missing)}.");
            }

            // The loop pairs sourceColumns[i] with requested[i], so it relies on this result
            // keeping the order of requested.
            TableColumn[] sourceColumns = PredictionModelSchemaValidation.ResolveRequiredModelFeatures(table, requested);
            var normalizedColumns = new TableColumn[requested.Length];
            var parallelOptions = new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
            };
            Parallel.For(0, requested.Length, parallelOptions, featureIndex =>
            {
                TableColumn source = sourceColumns[featureIndex];
                PredictionNormalizationFeatureParameters parameters = fitted[requested[featureIndex]];

                var values = new double[table.RowCount];
                var validity = new ulong[(table.RowCount + 63) / 64];
                int validCount = 0;
                for (int rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
                {
                    if (!source.TryGetDouble(rowIndex, out double raw) || !double.IsFinite(raw))
                    {
                        continue;
                    }

                    // Clipping happens before centering. With center 3, scale 2 and bounds -3 to
                    // 9, raw 100 clips to 9 and becomes 3, while raw 1 becomes -1.
                    double clipped = Math.Clamp(raw, parameters.LowerClip, parameters.UpperClip);
                    values[rowIndex] = (clipped - parameters.Center) / parameters.Scale;
                    validity[rowIndex >> 6] |= 1UL << (rowIndex & 63);
                    validCount++;
                }

                // The output keeps the source column's own name, whereas the per-group path uses
                // the resolved name.
                normalizedColumns[featureIndex] = TableColumn.FromDouble(
                    source.Name,
                    values,
                    validCount == table.RowCount ? null : validity);
            });

            warnings = new[]
            {
                $"Applied frozen training-fitted median/IQR robust scaling with clipping at " +
                $"±{options.RobustClipIqr:0.###} IQR to {requested.Length:N0} feature(s).",
            };
            return table.WithColumns(normalizedColumns);
        }

        private static void Validate(PredictionNormalizationOptions options)
        {
            if (options.Kind is not PredictionNormalizationKind.PerGroupMeanDivideClipMinMax
                and not PredictionNormalizationKind.TrainingFittedRobustScaling)
            {
                throw new ArgumentOutOfRangeException(nameof(options), options.Kind, "Unsupported prediction normalization.");
            }

            if (options.Kind == PredictionNormalizationKind.TrainingFittedRobustScaling)
            {
                ValidateRobustClipIqr(options.RobustClipIqr);
                if (options.FittedFeatureParameters.Count == 0)
                {
                    throw new InvalidOperationException("Training-fitted robust scaling must be fitted before it can be applied.");
                }

                // Applies the same conditions Fit enforces. Parameters that would divide by almost
                // zero, or give Math.Clamp a minimum above its maximum (which throws), are
                // rejected up front.
                if (options.FittedFeatureParameters.Any(parameter =>
                    string.IsNullOrWhiteSpace(parameter.FeatureColumn) ||
                    !double.IsFinite(parameter.Center) ||
                    !double.IsFinite(parameter.Scale) ||
                    Math.Abs(parameter.Scale) <= 1e-20 ||
                    !double.IsFinite(parameter.LowerClip) ||
                    !double.IsFinite(parameter.UpperClip) ||
                    parameter.LowerClip >= parameter.UpperClip))
                {
                    throw new InvalidDataException("Training-fitted robust scaling contains an invalid feature center, scale, or clipping bound.");
                }

                return;
            }

            // Equal quantiles are refused, so a per-group range can collapse only when the data
            // itself is constant.
            if (options.LowerQuantile < 0.0 ||
                options.UpperQuantile > 1.0 ||
                options.LowerQuantile >= options.UpperQuantile)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(options),
                    "Prediction normalization quantiles must satisfy 0 <= lower < upper <= 1.");
            }
        }

        /// <summary>
        /// Returns the table's own spelling of the first column that matches ignoring case, or
        /// null.
        /// </summary>
        private static string? ResolveColumn(AnalysisTable table, string requested)
        {
            return table.Columns.FirstOrDefault(column => string.Equals(column, requested, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Requested names are trimmed and deduplicated ignoring case. Two different requests that
        /// resolve to the same column keep only the first. The requested spelling is kept so that
        /// fitted parameters are keyed by the caller's name.
        /// </summary>
        private static ResolvedFeature[] ResolveFeatures(AnalysisTable table, IEnumerable<string> requestedColumns)
        {
            IReadOnlyDictionary<string, string> available = PredictionColumnResolver.BuildAvailableIndex(table.Columns);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var resolved = new List<ResolvedFeature>();
            foreach (string requested in requestedColumns.Where(column => !string.IsNullOrWhiteSpace(column)).Select(column => column.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string? actual = PredictionColumnResolver.Resolve(requested, available);
                if (actual is null || !seen.Add(actual))
                {
                    continue;
                }

                resolved.Add(new ResolvedFeature(requested, actual));
            }

            return resolved.ToArray();
        }

        /// <summary>
        /// Allows only finite multipliers with 0 &lt; value &lt;= 100. Both Fit and Validate use
        /// this check.
        /// </summary>
        private static void ValidateRobustClipIqr(double robustClipIqr)
        {
            if (!double.IsFinite(robustClipIqr) || robustClipIqr <= 0.0 || robustClipIqr > 100.0)
            {
                throw new InvalidDataException(
                    "Training-fitted robust scaling clipping must be greater than 0 and at most 100 IQR.");
            }
        }

        private sealed record ResolvedFeature(string Requested, string Actual);

        private static string BuildGroupKey(IReadOnlyList<TableColumn> columns, int rowIndex)
        {
            return string.Join(
                "\u001f",
                columns.Select(column => column.GetString(rowIndex)?.Trim() ?? string.Empty));
        }

        /// <summary>
        /// Expects a non-empty, ascending list and interpolates linearly between neighbours. For
        /// [1,2,3,4] at 0.25, the position is 0.75, giving 1 + (2-1)*0.75 = 1.75.
        /// </summary>
        private static double Quantile(IReadOnlyList<double> ordered, double probability)
        {
            if (ordered.Count == 1)
            {
                return ordered[0];
            }

            double position = probability * (ordered.Count - 1);
            int lower = (int)Math.Floor(position);
            int upper = (int)Math.Ceiling(position);
            if (lower == upper)
            {
                return ordered[lower];
            }

            double weight = position - lower;
            return ordered[lower] + (ordered[upper] - ordered[lower]) * weight;
        }
    }
}
