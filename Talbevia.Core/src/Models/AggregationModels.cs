namespace Talbevia.Core.Models;

/// <summary>Defines a declarative aggregation over an already prepared analytical dataset.</summary>
/// <remarks>
/// Use this contract when an analysis needs hierarchy-level rows, for example one summarized row per
/// wellbore followed by training and prediction on wellbore-level results. Grouping columns, retained metadata
/// columns, and row filters are explicit by design.
/// </remarks>
/// <example>
/// The example derives one summarized well record from quality-selected logs:
/// <code language="csharp">
/// var definition = new AggregationDefinition
/// {
///     TargetLevel = DatasetHierarchyLevel.Well,
///     GroupingColumns = ["WellboreName"],
///     Measures =
///     [
///         new AggregationMeasureDefinition
///         {
///             OutputColumn = "LogCount",
///             Operation = AggregationOperation.Count
///         },
///         new AggregationMeasureDefinition
///         {
///             SourceColumn = "GammaRayAPIUnits",
///             OutputColumn = "MeanGammaRay",
///             Operation = AggregationOperation.Mean
///         }
///     ],
///     RowSelection = new AggregationRowSelection
///     {
///         Combination = AggregationFilterCombination.All,
///         Clauses =
///         [
///             new AggregationFilterClause
///             {
///                 Column = "TalbeviaQuality__GammaRayAccepted",
///                 Operator = AggregationFilterOperator.Equals,
///                 Values = ["true"]
///             }
///         ]
///     }
/// };
/// </code>
/// Row filters use exact text values selected by the caller.
/// </example>
public sealed record AggregationDefinition
{
    /// <summary>Gets or initializes the hierarchy level produced by the aggregation.</summary>
    /// <value>The required target level, usually <see cref="DatasetHierarchyLevel.Well" />.</value>
    public DatasetHierarchyLevel TargetLevel { get; init; } = DatasetHierarchyLevel.Well;

    /// <summary>Gets or initializes the columns whose combined values identify each output row.</summary>
    /// <value>A non-empty, normalized set of columns in stable output grouping order.</value>
    public IReadOnlyList<string> GroupingColumns { get; init; } = [];

    /// <summary>Gets or initializes the source columns carried into every output row.</summary>
    /// <value>Columns supplied by the caller; empty by default.</value>
    public IReadOnlyList<string> RetainedMetadataColumns { get; init; } = [];

    /// <summary>Gets or initializes the independent measures evaluated for each group.</summary>
    /// <value>A non-empty normalized set of measure specifications.</value>
    public IReadOnlyList<AggregationMeasureDefinition> Measures { get; init; } = [];

    /// <summary>Gets or initializes the optional row-selection rule.</summary>
    /// <value>The rule that controls which input rows contribute; empty by default.</value>
    public AggregationRowSelection RowSelection { get; init; } = new();

    /// <summary>Gets or initializes how filtered-out rows affect measure values.</summary>
    /// <value>The selected zero-or-missing contract for filtered-out rows.</value>
    public FilteredMeasureBehavior FilteredMeasureBehavior { get; init; } =
        FilteredMeasureBehavior.Omit;

    /// <summary>Gets or initializes how non-key metadata varying within a group is summarized.</summary>
    /// <value>The selected metadata conflict policy.</value>
    public MetadataConflictPolicy MetadataConflictPolicy { get; init; } =
        MetadataConflictPolicy.WarnAndUseFirst;
}

/// <summary>Specifies one measure to calculate during aggregation.</summary>
/// <remarks>
/// Count measures count eligible source rows. A count measure with a match value counts rows
/// whose source text exactly equals <see cref="MatchValue" />. Display semantics defaults to number.
/// </remarks>
/// <example>
/// The example counts wellbores with gamma-ray logs while still requesting the highest attempted gamma-ray depth:
/// <code language="csharp">
/// var count = new AggregationMeasureDefinition
/// {
///     SourceColumn = "WellboreName",
///     OutputColumn = "GammaRayLoggedWellbores",
///     Operation = AggregationOperation.CountDistinct,
///     DisplaySemantic = DataColumnDisplaySemantic.Number
/// };
/// var maximumDepth = new AggregationMeasureDefinition
/// {
///     SourceColumn = "StepValue",
///     OutputColumn = "MaximumAttemptedGammaRayDepthM",
///     Operation = AggregationOperation.Maximum,
///     DisplaySemantic = DataColumnDisplaySemantic.DepthMetres
/// };
/// </code>
/// <see cref="AggregationOperation.CountDistinct" /> counts non-missing unique source values only.
/// </example>
public sealed record AggregationMeasureDefinition
{
    /// <summary>Gets or initializes the source column read by the measure.</summary>
    /// <value>The required simple dataset column, or empty for <see cref="AggregationOperation.Count" />.</value>
    public string SourceColumn { get; init; } = string.Empty;

    /// <summary>Gets or initializes the generated output column name.</summary>
    /// <value>The required normalized, case-insensitively unique output column name.</value>
    public string OutputColumn { get; init; } = string.Empty;

    /// <summary>Gets or initializes the calculation applied within each group.</summary>
    /// <value>The selected arithmetic operation.</value>
    public AggregationOperation Operation { get; init; } = AggregationOperation.Count;

    /// <summary>Gets or initializes the exact source text represented by the measure.</summary>
    /// <value>Optional text required exactly as supplied; when set, a count measure counts matching values. Missing
    /// values never match.</value>
    public string? MatchValue { get; init; }

    /// <summary>Gets or initializes the display semantics assigned to the generated column.</summary>
    /// <value>The planned display semantic; defaults to <see cref="DataColumnDisplaySemantic.Number" />.</value>
    public DataColumnDisplaySemantic DisplaySemantic { get; init; } =
        DataColumnDisplaySemantic.Number;
}

/// <summary>Defines conjunctive or disjunctive exact-text predicates over dataset columns.</summary>
public sealed record AggregationRowSelection
{
    /// <summary>Gets or initializes whether every clause or any clause must match.</summary>
    /// <value>The combination applied to the clauses;
    /// defaults to <see cref="AggregationFilterCombination.All" />.</value>
    public AggregationFilterCombination Combination { get; init; } = AggregationFilterCombination.All;

    /// <summary>Gets or initializes the exact filter clauses.</summary>
    /// <value>The clause collection; empty retains every input row.</value>
    public IReadOnlyList<AggregationFilterClause> Clauses { get; init; } = [];
}

/// <summary>Specifies an exact-text condition applied to one column.</summary>
public sealed record AggregationFilterClause
{
    /// <summary>Gets or initializes the dataset column tested by the clause.</summary>
    /// <value>The required dataset column name.</value>
    public string Column { get; init; } = string.Empty;

    /// <summary>Gets or initializes the comparison performed against exact source text.</summary>
    /// <value>The selected text operator.</value>
    public AggregationFilterOperator Operator { get; init; } =
        AggregationFilterOperator.Equals;

    /// <summary>Gets or initializes string operands used by the selected operator.</summary>
    /// <value>A collection containing one value for single-value operators and two or more values for
    /// <see cref="AggregationFilterOperator.In" />.</value>
    public IReadOnlyList<string> Values { get; init; } = [];
}

/// <summary>Captures the normalized request, source lineage, and non-fatal aggregation warnings.</summary>
public sealed record AggregationPlan
{
    /// <summary>Gets or initializes the normalized definition that will be executed.</summary>
    /// <value>The normalized aggregation definition captured by this plan.</value>
    public AggregationDefinition Definition { get; init; } = new();

    /// <summary>Gets or initializes source columns required by the aggregation.</summary>
    /// <value>Descriptors for required source columns; output measures are resolved during
    /// materialization.</value>
    public IReadOnlyList<DataColumnDescriptor> SourceColumns { get; init; } = [];

    /// <summary>Gets or initializes warnings that do not prevent execution.</summary>
    /// <value>The non-fatal warnings captured during planning.</value>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>Describes a non-fatal aggregation condition with enough context for assertion.</summary>
public sealed record AggregationDiagnostic
{
    /// <summary>Gets or initializes a stable diagnostic code.</summary>
    /// <value>The stable diagnostic code.</value>
    public string Code { get; init; } = string.Empty;

    /// <summary>Gets or initializes the diagnostic message.</summary>
    /// <value>The human-readable diagnostic message.</value>
    public string Message { get; init; } = string.Empty;

    /// <summary>Gets or initializes the affected column, when relevant.</summary>
    /// <value>The affected column, or <see langword="null" /> when not applicable.</value>
    public string? Column { get; init; }

    /// <summary>Gets or initializes the affected group key, when relevant.</summary>
    /// <value>The affected group key, or <see langword="null" /> when not applicable.</value>
    public string? Group { get; init; }
}
