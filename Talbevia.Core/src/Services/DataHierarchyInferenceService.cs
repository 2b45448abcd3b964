/*
 * Gives every column of a cell-level table a role (identity, metadata, measurement, binary,
 * population, technical or lower-level identifier) and the coarsest plate, well or FOV level at
 * which its values do not vary, then builds an aggregation plan from that. Both public methods go
 * through InferCore, which resolves identity columns, numbers the rows into groups for each level,
 * collects what the settings say about columns into KnownColumns, and classifies each column with
 * Describe. ProposeAggregation then groups rows by the target level and turns each role into
 * grouping keys, retained columns, means or fractions, plus debris filters. Group numbering and
 * constancy checks both compare trimmed values, ignore case and skip blank cells, so the two
 * agree. All helpers are static, and no state is kept between calls.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Reads the plate / well / FOV hierarchy of a cell table and the role of each column, and from
/// that proposes an aggregation to a chosen level.
/// </summary>
public sealed class DataHierarchyInferenceService
{
    /// <summary>
    /// A population column offers at most this many values as fraction measures.
    /// </summary>
    private const int MaximumCategoryValues = 32;

    /// <summary>
    /// Provenance columns the engines write beside an output column (threshold, gate, rule,
    /// density QC).
    /// </summary>
    private static readonly string[] ProvenanceSuffixes =
    [
        "_Threshold", "_ThresholdGroup", "_ThresholdVersion", "_Label", "_Color", "_Source",
        "_Version", "_Rule", "_RuleVersion", "_Pipeline", "_PipelineVersion"
    ];

    /// <summary>
    /// Names matched case-insensitively in Describe; they become Technical unless an earlier check
    /// has already made them identity, binary or population columns.
    /// </summary>
    private static readonly string[] TechnicalColumns = ["GateVersion", "MetadataMatched", "MetadataJoinIssue"];

    /// <summary>
    /// The numeric check in Describe runs before the text-boolean check, so a 0/1 column becomes a
    /// measurement and only word-valued columns reach this list.
    /// </summary>
    private static readonly string[] BooleanWords = ["true", "false", "yes", "no"];

    /// <summary>
    /// Levels are the plate, well and FOV identities found in the table; every column gets a role
    /// and the coarsest level at which it is known to be constant.
    /// </summary>
    public DataHierarchyDefinition Infer(
        AnalysisTable table,
        AnalysisSettings settings,
        IEnumerable<string>? metadataColumns = null)
    {
        // Infer demands settings while ProposeAggregation allows null; InferCore itself checks the
        // table for both paths.
        ArgumentNullException.ThrowIfNull(settings);
        return InferCore(table, settings, metadataColumns);
    }

    /// <summary>
    /// Groups by the identity columns of the target level (Custom: the summary grouping columns,
    /// then the metadata grouping columns, then the main metadata column), retains identity and
    /// metadata columns that are constant within those groups, averages measurements, and turns
    /// binary and population columns into fractions. Rows whose population label names debris are
    /// left out by default; fractions on that same column are kept and flagged.
    /// </summary>
    public AggregationPlan ProposeAggregation(
        AnalysisTable table,
        DatasetHierarchyLevel targetLevel,
        AnalysisSettings? settings = null,
        IEnumerable<string>? metadataColumns = null)
    {
        // The hierarchy is inferred again on each call, so the plan follows the table's current
        // contents.
        var hierarchy = InferCore(table, settings, metadataColumns);
        // A copy, so warnings added here leave the hierarchy's own list unchanged.
        var warnings = hierarchy.Warnings.ToList();
        var grouping = targetLevel == DatasetHierarchyLevel.Custom
            ? ResolveCustomGrouping(table, settings)
            : hierarchy.GetIdentityColumns(targetLevel);
        // The plan is still built with no keys: every row then gets the same group id, no identity
        // or metadata column is retained, and they are all demoted to lower-level identifiers.
        if (grouping.Count == 0)
        {
            warnings.Add($"No {targetLevel} grouping columns were found; choose grouping keys before aggregating.");
        }

        // Computed once and reused for every constancy check below.
        var groupIds = BuildGroupIds(table, grouping);
        // Seeded with the grouping keys and SourceRowCount so generated measure names cannot
        // collide with them; for example, a grouping key named X_Fraction would push the binary
        // measure for X to X_Fraction_2.
        var outputNames = new HashSet<string>(grouping, StringComparer.OrdinalIgnoreCase) { "SourceRowCount" };
        var sourceColumns = new List<DataColumnDescriptor>(hierarchy.Columns.Count);
        var retained = new List<string>();
        var measures = new List<AggregationMeasureDefinition>();
        var clauses = new List<AggregationFilterClause>();
        foreach (var descriptor in hierarchy.Columns)
        {
            // Each descriptor was built from table.TableColumns, so the lookup uses a name the
            // table itself reported; only the branches that read values use the column.
            table.TryGetColumn(descriptor.Name, out var column);
            switch (descriptor.Role)
            {
                // Identity and metadata columns are handled alike: grouping keys pass through,
                // columns constant in every group are carried over, and varying ones are demoted.
                case DataColumnRole.Identity or DataColumnRole.Metadata:
                    // Membership is case-insensitive, matching how the keys were resolved.
                    if (grouping.Contains(descriptor.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        sourceColumns.Add(descriptor);
                    }
                    else if (grouping.Count > 0 && IsConstantWithin(column!, groupIds))
                    {
                        // Retained columns also claim their names so that no measure can take
                        // them.
                        retained.Add(descriptor.Name);
                        outputNames.Add(descriptor.Name);
                        sourceColumns.Add(descriptor);
                    }
                    else
                    {
                        // Varies inside the target groups, so it lies below the target level.
                        sourceColumns.Add(descriptor with { Role = DataColumnRole.LowerLevelIdentifier });
                    }
                    break;
                // Measurements become per-group means and keep their own name unless it is already
                // taken.
                case DataColumnRole.Measurement:
                    sourceColumns.Add(descriptor);
                    measures.Add(new AggregationMeasureDefinition
                    {
                        SourceColumn = descriptor.Name,
                        OutputColumn = UniqueName(descriptor.Name, outputNames),
                        Operation = AggregationOperation.Mean,
                        DisplaySemantic = DataColumnDisplaySemantic.Number
                    });
                    break;
                // A binary column becomes the share of rows that are true, shown as a percentage
                // under a _Fraction name.
                case DataColumnRole.BinaryIndicator:
                    sourceColumns.Add(descriptor);
                    measures.Add(new AggregationMeasureDefinition
                    {
                        SourceColumn = descriptor.Name,
                        OutputColumn = UniqueName(descriptor.Name + "_Fraction", outputNames),
                        Operation = AggregationOperation.FractionTrue,
                        DisplaySemantic = DataColumnDisplaySemantic.Percentage
                    });
                    break;
                case DataColumnRole.PopulationCategory:
                    sourceColumns.Add(descriptor);
                    // Values are trimmed, distinct ignoring case, and sorted, so the measure order
                    // does not depend on row order.
                    var values = DistinctValues(column!);
                    // The match is a substring match that ignores case, so labels such as Debris
                    // or small_debris both count.
                    var debris = values.Where(value => value.Contains("debris", StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (debris.Length > 0)
                    {
                        // There is one NotIn clause per population column; because the clauses
                        // combine with All, a row must pass the clause of every such column.
                        clauses.Add(new AggregationFilterClause
                        {
                            Column = descriptor.Name,
                            Operator = AggregationFilterOperator.NotIn,
                            Values = debris
                        });
                    }

                    // Debris rows are filtered out by default, so their own fraction is left out.
                    foreach (var value in values.Except(debris, StringComparer.OrdinalIgnoreCase).Take(MaximumCategoryValues))
                    {
                        measures.Add(new AggregationMeasureDefinition
                        {
                            SourceColumn = descriptor.Name,
                            OutputColumn = UniqueName($"{descriptor.Name}_{AnalysisRunner.SanitizeColumnPart(value)}_Fraction", outputNames),
                            Operation = AggregationOperation.FractionMatchingValue,
                            MatchValue = value,
                            DisplaySemantic = DataColumnDisplaySemantic.Percentage
                        });
                    }
                    break;
                default:
                    sourceColumns.Add(descriptor);
                    break;
            }
        }

        // When no debris filter was added, filtered measures use Omit.
        return new AggregationPlan
        {
            Definition = new AggregationDefinition
            {
                TargetLevel = targetLevel,
                GroupingColumns = grouping,
                RetainedMetadataColumns = retained,
                Measures = measures,
                RowSelection = new AggregationRowSelection
                {
                    Combination = AggregationFilterCombination.All,
                    Clauses = clauses
                },
                FilteredMeasureBehavior = clauses.Count > 0
                    ? FilteredMeasureBehavior.IncludeAndFlag
                    : FilteredMeasureBehavior.Omit
            },
            SourceColumns = sourceColumns,
            Warnings = warnings
        };
    }

    private static DataHierarchyDefinition InferCore(
        AnalysisTable table,
        AnalysisSettings? settings,
        IEnumerable<string>? metadataColumns)
    {
        // This one check covers both public entry points.
        ArgumentNullException.ThrowIfNull(table);

        // Each identity prefers the normalised Talbevia_ column, then the configured mapping, then
        // the mapping inferred from the column names.
        var inferred = FeatureTableSchemaInferer.Infer(table.Columns);
        // With null settings, configured is null and only the normalised and inferred names remain
        // as candidates.
        var configured = settings?.FeatureColumns;
        // FirstExisting returns the table's own spelling of the first candidate that exists.
        var plate = FirstExisting(table, AnalysisRunner.PlateOutputColumn, configured?.PlateColumn, inferred.PlateColumn);
        var well = FirstExisting(table, AnalysisRunner.WellOutputColumn, configured?.WellColumn, inferred.WellColumn);
        var fov = FirstExisting(table, AnalysisRunner.FovOutputColumn, configured?.FieldColumn, inferred.FieldColumn);

        // Every candidate name is mapped to its level, not only the chosen one, so a configured
        // well column that sits beside the normalised one is still treated as identity.
        var identityLevels = new Dictionary<string, DatasetHierarchyLevel>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first level given to a name; because calls run Plate, Well, FOV, Cell,
        // a column configured as both plate and well stays at Plate.
        AddIdentity(identityLevels, DatasetHierarchyLevel.Plate, AnalysisRunner.PlateOutputColumn, configured?.PlateColumn, inferred.PlateColumn);
        // Row and column names count as well-level identities, although only the well column
        // enters the well level's key.
        AddIdentity(identityLevels, DatasetHierarchyLevel.Well, AnalysisRunner.WellOutputColumn, AnalysisRunner.RowOutputColumn, AnalysisRunner.ColumnOutputColumn,
            configured?.WellColumn, configured?.RowColumn, configured?.ColumnColumn,
            inferred.WellColumn, inferred.RowColumn, inferred.ColumnColumn);
        AddIdentity(identityLevels, DatasetHierarchyLevel.FieldOfView, AnalysisRunner.FovOutputColumn, configured?.FieldColumn, inferred.FieldColumn);
        // The image column is an identity at Cell level, but no hierarchy level is built for it.
        AddIdentity(identityLevels, DatasetHierarchyLevel.Cell, configured?.ImageColumn, inferred.ImageColumn);

        var levels = new List<DataHierarchyLevelDefinition>();
        var warnings = new List<string>();
        // An empty plate key lets the well key fall back to the well column alone.
        var plateIdentity = plate is null ? Array.Empty<string>() : [plate];
        if (plate is not null)
        {
            levels.Add(new DataHierarchyLevelDefinition { Level = DatasetHierarchyLevel.Plate, IdentityColumns = plateIdentity });
        }

        // The well key includes the plate, so the same well name on two plates, e.g. A01 on P1 and
        // on P2, forms two groups.
        string[] wellIdentity = well is null ? [] : [.. plateIdentity, well];
        if (well is not null)
        {
            levels.Add(new DataHierarchyLevelDefinition { Level = DatasetHierarchyLevel.Well, IdentityColumns = wellIdentity });
            // The FOV level exists only under a well; a FOV column without a well column builds no
            // level.
            if (fov is not null)
            {
                levels.Add(new DataHierarchyLevelDefinition { Level = DatasetHierarchyLevel.FieldOfView, IdentityColumns = [.. wellIdentity, fov] });
            }
        }
        else
        {
            warnings.Add("No well column was found, so well and FOV levels are unavailable.");
        }

        // Coarsest first, so a column is placed at the highest level where it does not vary.
        var levelGroups = levels
            .OrderByDescending(level => level.Level)
            .Select(level => (level.Level, Groups: BuildGroupIds(table, level.IdentityColumns)))
            .ToArray();

        // Settings and caller-named metadata are gathered once and shared across all columns.
        var known = KnownColumns.From(settings, metadataColumns);
        var columns = new List<DataColumnDescriptor>(table.ColumnCount);
        foreach (var column in table.TableColumns)
        {
            // Descriptors keep the table's column order, which ProposeAggregation preserves in its
            // source columns.
            columns.Add(Describe(column, identityLevels, known, levelGroups));
        }

        return new DataHierarchyDefinition { Levels = levels, Columns = columns, Warnings = warnings };
    }

    private static DataColumnDescriptor Describe(
        TableColumn column,
        IReadOnlyDictionary<string, DatasetHierarchyLevel> identityLevels,
        KnownColumns known,
        IReadOnlyList<(DatasetHierarchyLevel Level, int[] Groups)> levelGroups)
    {
        var name = column.Name;
        // Computed once; it sets the display semantic and decides the measurement branch.
        var numeric = IsNumeric(column);
        // Every column starts at Cell level; IsDerived is also true for Talbevia_ columns, and
        // SourceDefinition stays null when the settings name no step for the column.
        var descriptor = new DataColumnDescriptor
        {
            Name = name,
            Level = DatasetHierarchyLevel.Cell,
            DisplaySemantic = numeric ? DataColumnDisplaySemantic.Number : DataColumnDisplaySemantic.Text,
            IsDerived = known.Derived.TryGetValue(name, out var source) || name.StartsWith("Talbevia_", StringComparison.OrdinalIgnoreCase),
            SourceDefinition = source
        };

        // The order of checks sets priority: identity, pseudo identity, settings-named binary and
        // population, technical, numeric measurement, word boolean, the Population_ prefix, and
        // only then constancy.
        if (identityLevels.TryGetValue(name, out var identityLevel))
        {
            return descriptor with { Role = DataColumnRole.Identity, Level = identityLevel };
        }

        if (known.PseudoIdentityLevels.TryGetValue(name, out var pseudoLevel))
        {
            return descriptor with { Role = DataColumnRole.Identity, Level = pseudoLevel };
        }

        // A threshold output is binary even if it holds numbers, because this check runs before
        // the numeric one.
        if (known.Binary.Contains(name))
        {
            return descriptor with { Role = DataColumnRole.BinaryIndicator };
        }

        if (known.Population.Contains(name))
        {
            return descriptor with { Role = DataColumnRole.PopulationCategory };
        }

        // Provenance means a listed suffix on a column the settings know as an engine output.
        if (TechnicalColumns.Contains(name, StringComparer.OrdinalIgnoreCase) || known.IsProvenance(name))
        {
            return descriptor with { Role = DataColumnRole.Technical };
        }

        // Named metadata skips the numeric, boolean and Population_ branches and goes straight to
        // the constancy test.
        var isMetadata = known.IsMetadata(name);
        if (numeric && !isMetadata)
        {
            // Columns the loader skips by default (histogram, autocorrelation, minimum) are loaded
            // only on request and are not averaged unless chosen.
            return descriptor with
            {
                Role = FeatureColumnLoadPolicy.ShouldLoadByDefault(name) ? DataColumnRole.Measurement : DataColumnRole.Technical
            };
        }

        if (!isMetadata && IsTextBoolean(column))
        {
            return descriptor with { Role = DataColumnRole.BinaryIndicator };
        }

        if (!isMetadata && name.StartsWith("Population_", StringComparison.OrdinalIgnoreCase))
        {
            return descriptor with { Role = DataColumnRole.PopulationCategory };
        }

        // The first level in which the column is constant wins; a column whose cells are all blank
        // is constant everywhere, and with no levels this loop is skipped.
        foreach (var (level, groups) in levelGroups)
        {
            if (IsConstantWithin(column, groups))
            {
                return descriptor with { Role = DataColumnRole.Metadata, Level = level };
            }
        }

        // Named metadata that varies within every known level stays metadata at cell level; any
        // other varying text lies below every aggregation level.
        return descriptor with { Role = isMetadata ? DataColumnRole.Metadata : DataColumnRole.LowerLevelIdentifier };
    }

    /// <summary>
    /// Returns the first candidate list that has any columns in the table; the lists are never
    /// merged.
    /// </summary>
    private static IReadOnlyList<string> ResolveCustomGrouping(AnalysisTable table, AnalysisSettings? settings)
    {
        if (settings is null)
        {
            return [];
        }

        // For example, summary columns [Treatment, Missing] with only Treatment present give
        // [Treatment], and the metadata grouping columns are never consulted.
        foreach (var candidates in new IReadOnlyList<string>[]
        {
            settings.SummaryGroupingColumns,
            settings.Metadata.GroupingColumns,
            settings.Metadata.MainMetadataColumn is { } mainColumn ? [mainColumn] : []
        })
        {
            // Names are mapped to the table's spelling, and case-only duplicates are dropped.
            var existing = candidates
                .Select(column => FirstExisting(table, column))
                .OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (existing.Length > 0)
            {
                return existing;
            }
        }

        return [];
    }

    /// <summary>
    /// Candidates are in priority order; blank names are skipped, and null is returned when none
    /// exist.
    /// </summary>
    private static string? FirstExisting(AnalysisTable table, params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && table.TryGetColumnIndex(candidate, out var index))
            {
                return table.Columns[index];
            }
        }

        return null;
    }

    /// <summary>
    /// TryAdd keeps a level given by an earlier call or an earlier candidate.
    /// </summary>
    private static void AddIdentity(
        Dictionary<string, DatasetHierarchyLevel> identityLevels,
        DatasetHierarchyLevel level,
        params string?[] columns)
    {
        foreach (var column in columns)
        {
            if (!string.IsNullOrWhiteSpace(column))
            {
                identityLevels.TryAdd(column, level);
            }
        }
    }

    /// <summary>
    /// Numbers each row's group by its trimmed values in the given columns, ignoring case, the
    /// same way the aggregation keys compare.
    /// </summary>
    private static int[] BuildGroupIds(AnalysisTable table, IReadOnlyList<string> columns)
    {
        var keyColumns = columns
            .Select(name => table.TryGetColumn(name, out var column) ? column : null)
            .ToArray();
        // Ids are dense and given in first-seen order: rows with keys P1|A01, P1|A02, P1|A01 get
        // 0, 1, 0.
        var ids = new int[table.RowCount];
        var lookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            // Joining with a unit separator keeps (a, bc) and (ab, c) apart; a missing column or
            // null cell adds an empty part, the same as a blank cell.
            var key = string.Join('\u001f', keyColumns.Select(column => column?.GetString(rowIndex)?.Trim() ?? string.Empty));
            if (!lookup.TryGetValue(key, out var id))
            {
                id = lookup.Count;
                lookup.Add(key, id);
            }

            ids[rowIndex] = id;
        }

        return ids;
    }

    /// <summary>
    /// Blank cells are ignored and values compare trimmed and case-insensitively, as the
    /// aggregation's constant-value check does.
    /// </summary>
    private static bool IsConstantWithin(TableColumn column, int[] groupIds)
    {
        // Holds the first non-blank trimmed value seen in each group.
        var seen = new Dictionary<int, string>();
        for (var rowIndex = 0; rowIndex < groupIds.Length; rowIndex++)
        {
            var value = column.GetString(rowIndex);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            value = value.Trim();
            // For a group that opened with DMSO, the value " dmso " still counts as constant, but
            // Taxol makes the column vary.
            if (!seen.TryAdd(groupIds[rowIndex], value)
                && !string.Equals(seen[groupIds[rowIndex]], value, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // A column whose cells are all blank counts as constant.
        return true;
    }

    private static bool IsNumeric(TableColumn column)
    {
        // Typed numeric columns count as numeric without a scan, even when they are empty.
        if (column.Kind is TableColumnKind.Double or TableColumnKind.Int)
        {
            return true;
        }

        // A text column is numeric only if every non-blank cell parses and at least one does.
        var anyValue = false;
        for (var rowIndex = 0; rowIndex < column.Count; rowIndex++)
        {
            if (string.IsNullOrWhiteSpace(column.GetString(rowIndex)))
            {
                continue;
            }

            if (!column.TryGetDouble(rowIndex, out _))
            {
                return false;
            }

            anyValue = true;
        }

        // A text column whose cells are all blank is not numeric.
        return anyValue;
    }

    private static bool IsTextBoolean(TableColumn column)
    {
        // Every non-blank cell must be a boolean word, and at least one must be present.
        var anyValue = false;
        for (var rowIndex = 0; rowIndex < column.Count; rowIndex++)
        {
            var value = column.GetString(rowIndex);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (!BooleanWords.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            anyValue = true;
        }

        return anyValue;
    }

    private static IReadOnlyList<string> DistinctValues(TableColumn column)
    {
        // For case variants of one value, the set keeps the first spelling found in row order.
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var rowIndex = 0; rowIndex < column.Count; rowIndex++)
        {
            var value = column.GetString(rowIndex);
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value.Trim());
            }
        }

        // Sorting ignores case, so the order does not depend on which spelling was kept.
        return values.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// A name already taken gets _2, _3, ... so the plan never asks for a duplicate output column.
    /// </summary>
    private static string UniqueName(string name, HashSet<string> used)
    {
        var candidate = name;
        // Add both tests and claims the name: if Area and Area_2 are taken, Area_3 is returned and
        // marked used.
        for (var suffix = 2; !used.Add(candidate); suffix++)
        {
            candidate = $"{name}_{suffix}";
        }

        return candidate;
    }

    /// <summary>
    /// Column names the settings say something about: engine outputs and named metadata.
    /// </summary>
    private sealed class KnownColumns
    {
        /// <summary>
        /// The include column is always binary, and the default population column is always a
        /// population column, even without settings.
        /// </summary>
        public HashSet<string> Binary { get; } = new(StringComparer.OrdinalIgnoreCase) { AnalysisRunner.IncludeColumn };

        public HashSet<string> Population { get; } = new(StringComparer.OrdinalIgnoreCase) { AnalysisRunner.DefaultPopulationColumn };

        public HashSet<string> Metadata { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, DatasetHierarchyLevel> PseudoIdentityLevels { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Engine output column to the step that wrote it.</summary>
        public Dictionary<string, string> Derived { get; } = new(StringComparer.OrdinalIgnoreCase)
        {
            [AnalysisRunner.IncludeColumn] = "gate",
            [AnalysisRunner.DefaultPopulationColumn] = "gate"
        };

        /// <summary>
        /// Turns settings into role sets: engine outputs with the step that wrote them, named
        /// metadata, and pseudo identities.
        /// </summary>
        public static KnownColumns From(AnalysisSettings? settings, IEnumerable<string>? metadataColumns)
        {
            var known = new KnownColumns();
            // Caller-named metadata is added before the null-settings return, so it counts even
            // without settings.
            foreach (var column in metadataColumns ?? [])
            {
                known.AddMetadata(column);
            }

            if (settings is null)
            {
                return known;
            }

            foreach (var threshold in settings.Thresholds)
            {
                // A threshold writes a binary output column.
                known.AddOutput(known.Binary, threshold.GetOutputColumn(), "threshold:" + threshold.MarkerName);
            }

            foreach (var gate in settings.Gates)
            {
                // A gate writes a population label column.
                known.AddOutput(known.Population, gate.OutputColumn, "gate:" + gate.Name);
            }

            foreach (var gate in settings.PopulationGates)
            {
                // A population gate writes both a binary column and a population assignment
                // column.
                known.AddOutput(known.Binary, gate.GetOutputColumn(), "population-gate:" + gate.Name);
                // A blank assignment column falls back to the engine's default name.
                var assignment = string.IsNullOrWhiteSpace(gate.AssignmentColumn) ? "Population_Assignment" : gate.AssignmentColumn.Trim();
                known.AddOutput(known.Population, assignment, "population-gate:" + gate.Name);
            }

            foreach (var pipeline in settings.PopulationRulePipelines)
            {
                foreach (var category in pipeline.Categories)
                {
                    known.AddOutput(known.Population, category.GetOutputColumn(), "population-rule:" + pipeline.Name);
                }
            }

            foreach (var rule in settings.DensityQcRules)
            {
                // Only the _Label column gets a role; the cell-count column and the bare prefix
                // are only marked as derived, so they are classified by the later checks.
                var prefix = "Density_" + AnalysisRunner.SanitizeColumnPart(rule.Name);
                known.AddOutput(known.Population, prefix + "_Label", "density-qc:" + rule.Name);
                known.Derived.TryAdd(prefix + "_CellCount", "density-qc:" + rule.Name);
                // Recording the bare prefix lets columns such as the prefix plus _Version be seen
                // as provenance and marked Technical.
                known.Derived.TryAdd(prefix, "density-qc:" + rule.Name);
            }

            // Manually added metadata columns count as named metadata.
            foreach (var column in settings.ManualMetadataColumns)
            {
                known.AddMetadata(column.Name);
            }

            // The main metadata column and all grouping columns count as named metadata.
            known.AddMetadata(settings.Metadata.MainMetadataColumn);
            foreach (var column in settings.Metadata.GroupingColumns.Concat(settings.SummaryGroupingColumns))
            {
                known.AddMetadata(column);
            }

            foreach (var pseudo in settings.Metadata.PseudoColumns)
            {
                // Plate, well, row and column pseudo columns become identities at their level;
                // every other kind is plain metadata.
                var level = pseudo.Kind switch
                {
                    MetadataPseudoColumnKinds.NormalizedPlate => DatasetHierarchyLevel.Plate,
                    MetadataPseudoColumnKinds.NormalizedWell or MetadataPseudoColumnKinds.Row or MetadataPseudoColumnKinds.Column => DatasetHierarchyLevel.Well,
                    _ => (DatasetHierarchyLevel?)null
                };
                if (level is null)
                {
                    known.AddMetadata(pseudo.Name);
                }
                else if (!string.IsNullOrWhiteSpace(pseudo.Name))
                {
                    // TryAdd keeps the first level for a name that is listed twice.
                    known.PseudoIdentityLevels.TryAdd(pseudo.Name.Trim(), level.Value);
                }
            }

            return known;
        }

        /// <summary>
        /// The joiner prefixes a metadata column with Metadata_ when the feature table already
        /// has that name.
        /// </summary>
        public bool IsMetadata(string name) =>
            Metadata.Contains(name)
            || (name.StartsWith("Metadata_", StringComparison.OrdinalIgnoreCase) && Metadata.Contains(name["Metadata_".Length..]));

        /// <summary>
        /// For a known output X, names such as X_Threshold or X_Rule are provenance; the same
        /// suffix on a base the settings do not know is not.
        /// </summary>
        public bool IsProvenance(string name) =>
            ProvenanceSuffixes.Any(suffix =>
                name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                && Derived.ContainsKey(name[..^suffix.Length]));

        /// <summary>
        /// Blank names are ignored; the first step recorded for a column is kept.
        /// </summary>
        private void AddOutput(HashSet<string> roleSet, string? column, string source)
        {
            if (string.IsNullOrWhiteSpace(column))
            {
                return;
            }

            roleSet.Add(column);
            Derived.TryAdd(column, source);
        }

        /// <summary>
        /// Names are stored trimmed; lookups ignore case.
        /// </summary>
        private void AddMetadata(string? column)
        {
            if (!string.IsNullOrWhiteSpace(column))
            {
                Metadata.Add(column.Trim());
            }
        }
    }
}
