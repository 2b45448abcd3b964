/*
 * Loads prediction recipes from several kinds of input and maps them onto the columns of a chosen
 * dataset. Load dispatches on file extension and JSON shape. .onnx and .ubj files, and XGBoost
 * model JSON with both learner and version, are read through their adjacent .meta.json sidecar. A
 * sidecar carrying modelKind is converted directly, and anything else goes to Parse as a recipe.
 * Parsed recipes, metadata-derived recipes, Serialize and Resolve all pass through ValidateRecipe.
 * Resolve turns recipe names into dataset names through aliases and then punctuation-insensitive
 * matching; a missing outcome column is fatal, while missing features only add a warning.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Loads visible prediction pipeline recipes and resolves their requested columns
/// against whichever matrix a human or agent has selected.
///
/// The design deliberately follows standard MLOps vocabulary. A recipe is an
/// inventory (trained model + preprocessing + intended outcome and feature list).
/// A resolution maps that inventory onto a particular dataframe and makes every
/// defaulting decision explicit before an expensive backend command runs.
/// </summary>
public sealed class PredictionRecipeService
{
    /// <summary>
    /// Every deserialization here and Serialize share these options, so saved recipes are read back
    /// with the same casing, enum-as-string and named-float rules; NaN or Infinity can therefore
    /// reach numeric fields.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() }
    };

    public PredictionRecipe Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        var extension = Path.GetExtension(fullPath);

        // Binary and ONNX model files are never parsed themselves; only their sibling .meta.json
        // is read.
        if (extension.Equals(".onnx", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".ubj", StringComparison.OrdinalIgnoreCase))
        {
            return LoadFromAdjacentModelMetadata(fullPath);
        }

        var json = File.ReadAllText(fullPath);
        using var document = JsonDocument.Parse(json);

        // An XGBoost model saved as JSON is recognised by having both learner and version at its
        // root, and it is routed to its sidecar exactly like a binary model.
        if (document.RootElement.ValueKind == JsonValueKind.Object &&
            TryGetProperty(document.RootElement, "learner", out _) &&
            TryGetProperty(document.RootElement, "version", out _))
        {
            return LoadFromAdjacentModelMetadata(fullPath);
        }

        // Accept a model metadata sidecar directly as well. It is not a pipeline
        // recipe, but it still contains the new model's intended class/feature
        // inventory and is a convenient user-facing input.
        if (document.RootElement.ValueKind == JsonValueKind.Object &&
            TryGetProperty(document.RootElement, "modelKind", out _))
        {
            return ParseModelMetadataRecipe(json, GetModelStem(fullPath));
        }

        // Anything else is treated as a recipe; Parse parses the text again and repeats the shape
        // checks, so it rejects model and sidecar JSON even when it is called directly.
        return Parse(json);
    }

    public PredictionRecipe Parse(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Prediction recipe JSON must contain one object.");
        }

        // These guards stop model files and sidecars with a message telling the user which command
        // to use, instead of attempting recipe deserialization on them.
        if (TryGetProperty(root, "learner", out _) && TryGetProperty(root, "version", out _))
        {
            throw new InvalidDataException(
                "This JSON is an XGBoost model, not a prediction recipe. Use 'Load model'; Talbevia will look for the matching .meta.json beside it.");
        }
        // Only a string modelKind marks a sidecar here, whereas Load accepts any modelKind value
        // and lets ParseModelMetadataRecipe reject non-string kinds.
        if (TryGetProperty(root, "modelKind", out var modelKindElement) && modelKindElement.ValueKind == JsonValueKind.String)
        {
            throw new InvalidDataException(
                "This JSON is a model metadata sidecar, not a prediction recipe. Use 'Load metadata', or use 'Load model' on its adjacent model file for automatic discovery.");
        }

        PredictionRecipe? recipe;
        // Typed deserialization is tried first; because of the when filter, any other
        // JsonException propagates unchanged. The fallback reads features, trainingClasses and
        // controlClasses, defaults schemaVersion to 1 and holdoutFraction to 0.30, and leaves
        // Normalization to be filled in below.
        try
        {
            recipe = JsonSerializer.Deserialize<PredictionRecipe>(root.GetRawText(), JsonOptions);
        }
        catch (JsonException) when (
            TryGetProperty(root, "normalization", out var normalizationElement) &&
            normalizationElement.ValueKind == JsonValueKind.String)
        {
            // Older recipes hold the normalization as a bare method string:
            // {"normalization":"training_fitted_robust_scaling", ...}
            recipe = new PredictionRecipe
            {
                SchemaVersion = (int)ReadDouble(root, "schemaVersion", 1),
                Name = ReadString(root, "name", "Talbevia prediction recipe"),
                Backend = ReadString(root, "backend", "xgboost"),
                FeatureColumns = ReadStringArray(root, "features"),
                ClassColumn = ReadString(root, "classColumn", string.Empty),
                TrainingClassLabels = ReadStringArray(root, "trainingClasses"),
                ScoreOnlyClassLabels = ReadStringArray(root, "controlClasses"),
                HoldoutFraction = ReadDouble(root, "holdoutFraction", 0.30),
                GroupColumns = ReadStringArray(root, "groupColumns"),
                ColumnAliases = ReadAliases(root)
            };
        }
        if (recipe is null)
        {
            throw new InvalidDataException("Prediction recipe JSON was empty or invalid.");
        }

        // A raw featureColumns array is read only when the feature list came back empty, which
        // lets the legacy fallback (it reads features) still pick up featureColumns.
        var featureColumns = recipe.FeatureColumns.Count > 0 ? recipe.FeatureColumns : ReadStringArray(root, "featureColumns");
        // Normalization is always re-read from the raw JSON: a string becomes Method on the typed
        // value, an object is deserialized in full, and any other kind keeps the typed value.
        var normalization = ReadNormalization(root, recipe.Normalization);
        // Clean trims, drops blanks and removes exact duplicates; for example [" a", "a", "", "A"]
        // becomes ["a", "A"] because Distinct is ordinal. Validation runs afterwards, so a feature
        // list of only blanks fails the at-least-one-feature rule.
        var cleaned = recipe with
        {
            FeatureColumns = Clean(featureColumns),
            TrainingClassLabels = Clean(recipe.TrainingClassLabels),
            ScoreOnlyClassLabels = Clean(recipe.ScoreOnlyClassLabels),
            GroupColumns = Clean(recipe.GroupColumns)
        };
        cleaned = cleaned with { Normalization = normalization with { GroupColumns = Clean(normalization.GroupColumns) } };
        ValidateRecipe(cleaned);
        return cleaned;
    }

    public string Serialize(PredictionRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        // Serialize validates before writing JSON, so Save throws before the file is opened and an
        // existing file stays as it was.
        ValidateRecipe(recipe);
        return JsonSerializer.Serialize(recipe, JsonOptions);
    }

    public void Save(string path, PredictionRecipe recipe)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllText(fullPath, Serialize(recipe));
    }

    private PredictionRecipe LoadFromAdjacentModelMetadata(string modelPath)
    {
        // ChangeExtension replaces only the last extension, so model.onnx, model.ubj and
        // model.json all map to model.meta.json.
        var metadataPath = Path.ChangeExtension(modelPath, ".meta.json");
        if (!File.Exists(metadataPath))
        {
            throw new FileNotFoundException(
                "This is a prediction model rather than a recipe, and its adjacent .meta.json was not found. Keep the model pair together or use 'Load model' and then select metadata separately.",
                metadataPath);
        }

        return ParseModelMetadataRecipe(File.ReadAllText(metadataPath), GetModelStem(modelPath));
    }

    private static PredictionRecipe ParseModelMetadataRecipe(string json, string modelStem)
    {
        using var document = JsonDocument.Parse(json);
        var modelKind = ReadString(document.RootElement, "modelKind", string.Empty);

        // The document is parsed once just to read modelKind and then deserialized again into the
        // typed metadata. Logistic regression and generic ONNX sidecars share one metadata type,
        // and a missing or non-string kind reads as empty and falls into the throwing arm.
        return modelKind switch
        {
            "talbevia-tabular-xgboost" => FromXGBoostMetadata(
                JsonSerializer.Deserialize<XGBoostModelMetadata>(json, JsonOptions)
                    ?? throw new InvalidDataException("The XGBoost model metadata sidecar is empty or invalid."),
                modelStem),
            "talbevia-tabular-logistic-regression" or "talbevia-tabular-onnx" => FromOnnxMetadata(
                JsonSerializer.Deserialize<LogisticRegressionModelMetadata>(json, JsonOptions)
                    ?? throw new InvalidDataException("The ONNX model metadata sidecar is empty or invalid."),
                modelStem),
            _ => throw new InvalidDataException($"Model metadata kind '{modelKind}' cannot be converted into an Talbevia prediction recipe.")
        };
    }

    private static PredictionRecipe FromXGBoostMetadata(XGBoostModelMetadata metadata, string modelStem)
        => CreateRecipeFromModelMetadata(
            modelStem,
            "xgboost",
            metadata.ClassColumn,
            metadata.FeatureColumns,
            metadata.ClassLabels,
            metadata.ClassSelection,
            metadata.Normalization,
            metadata.GroupColumns,
            metadata.TestFraction,
            metadata.UseCellObjectHoldout,
            metadata.OutcomeScopeColumn,
            metadata.OutcomeScopeValue);

    private static PredictionRecipe FromOnnxMetadata(LogisticRegressionModelMetadata metadata, string modelStem)
    {
        // ModelFamily is reduced to upper-case letters and digits first. For example,
        // "neural-network" becomes "NEURALNETWORK", which contains NEURAL, and "ann" becomes
        // "ANN"; both give neural_network, and any other family gives logistic_regression.
        var normalizedFamily = NormalizeColumnName(metadata.ModelFamily);
        var backend = normalizedFamily.Contains("NEURAL", StringComparison.Ordinal) || normalizedFamily.Equals("ANN", StringComparison.Ordinal)
            ? "neural_network"
            : "logistic_regression";
        return CreateRecipeFromModelMetadata(
            modelStem,
            backend,
            metadata.ClassColumn,
            metadata.FeatureColumns,
            metadata.ClassLabels,
            metadata.ClassSelection,
            metadata.Normalization,
            metadata.GroupColumns,
            metadata.TestFraction,
            metadata.UseCellObjectHoldout,
            metadata.OutcomeScopeColumn,
            metadata.OutcomeScopeValue);
    }

    private static PredictionRecipe CreateRecipeFromModelMetadata(
        string modelStem,
        string backend,
        string classColumn,
        IReadOnlyList<string> featureColumns,
        IReadOnlyList<string> classLabels,
        PredictionClassSelection classSelection,
        PredictionNormalizationOptions normalization,
        IReadOnlyList<string> groupColumns,
        double testFraction,
        bool useCellObjectHoldout,
        string outcomeScopeColumn,
        string outcomeScopeValue)
    {
        // An explicit training-class selection wins; when it is empty, every class label the model
        // knows is used for training.
        var trainingClassLabels = classSelection.TrainingClassLabels.Count > 0
            ? classSelection.TrainingClassLabels
            : classLabels;
        // A testFraction outside the open interval (0, 1), such as 0 or 1.5, is replaced by 0.33
        // so the holdout range check in ValidateRecipe passes. The normalization kind is turned
        // back into its recipe method string.
        var recipe = new PredictionRecipe
        {
            Name = modelStem + " recipe derived from Talbevia model metadata",
            Backend = backend,
            FeatureColumns = featureColumns,
            ClassColumn = classColumn,
            TrainingClassLabels = trainingClassLabels,
            ScoreOnlyClassLabels = classSelection.ScoreOnlyClassLabels,
            Normalization = new PredictionRecipeNormalization
            {
                Method = GetRecipeNormalizationMethod(normalization.Kind),
                GroupColumns = normalization.GroupColumns,
                LowerQuantile = normalization.LowerQuantile,
                UpperQuantile = normalization.UpperQuantile,
                RobustClipIqr = normalization.RobustClipIqr
            },
            HoldoutFraction = testFraction > 0.0 && testFraction < 1.0 ? testFraction : 0.33,
            GroupColumns = groupColumns,
            UseCellObjectHoldout = useCellObjectHoldout,
            OutcomeScopeColumn = outcomeScopeColumn,
            OutcomeScopeValue = outcomeScopeValue,
            IsDerivedFromModelMetadata = true
        };
        // Validation can still throw here, for example on an empty class column, an empty feature
        // list, or a label that is in both the training and score-only lists.
        ValidateRecipe(recipe);
        return recipe;
    }

    /// <summary>
    /// For example, "run.meta.json" gives GetFileNameWithoutExtension "run.meta" and then "run",
    /// and "run.onnx" gives "run", so both entry paths name the recipe alike.
    /// </summary>
    private static string GetModelStem(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        return name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)
            ? name[..^".meta".Length]
            : name;
    }

    public PredictionRecipeResolution Resolve(
        PredictionRecipe recipe,
        IReadOnlyList<string> availableColumns)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        ArgumentNullException.ThrowIfNull(availableColumns);
        ValidateRecipe(recipe);

        // Blank names are dropped and case-insensitive duplicates keep their first spelling. Each
        // name maps to itself, so a lookup in any casing returns the dataset's own spelling.
        var available = availableColumns
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(column => column, column => column, StringComparer.OrdinalIgnoreCase);

        // The outcome is a hard data-selection fact: it determines X/y and therefore
        // must resolve before the backend is allowed to train on a single sample.
        var resolvedClass = ResolveColumn(recipe.ClassColumn, recipe, available);
        if (resolvedClass is null)
        {
            throw new InvalidOperationException($"Recipe outcome column '{recipe.ClassColumn}' was not found in the current dataset.");
        }

        var resolvedFeatures = new List<string>();
        var missingFeatures = new List<string>();
        // Unlike the outcome, a missing feature is only recorded; two requests that resolve to the
        // same column, such as a name and its alias, are kept once in first-seen order.
        foreach (var requested in recipe.FeatureColumns)
        {
            var resolved = ResolveColumn(requested, recipe, available);
            if (resolved is null)
            {
                missingFeatures.Add(requested);
                continue;
            }

            if (!resolvedFeatures.Contains(resolved, StringComparer.OrdinalIgnoreCase))
            {
                resolvedFeatures.Add(resolved);
            }
        }

        var warnings = new List<string>();
        if (missingFeatures.Count > 0)
        {
            warnings.Add($"{missingFeatures.Count:N0} recipe feature(s) were not found: {string.Join(", ", missingFeatures)}");
        }

        // Group columns that do not resolve are kept as written rather than dropped, and they also
        // serve as the fallback groups for normalization.
        var resolvedGroups = recipe.GroupColumns
            .Select(column => ResolveColumn(column, recipe, available) ?? column)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var normalization = ToOptions(recipe.Normalization, resolvedGroups, recipe, available);

        return new PredictionRecipeResolution
        {
            Recipe = recipe,
            ClassColumn = resolvedClass,
            FeatureColumns = resolvedFeatures,
            GroupColumns = resolvedGroups,
            UseCellObjectHoldout = recipe.UseCellObjectHoldout,
            ClassSelection = new PredictionClassSelection
            {
                TrainingClassLabels = recipe.TrainingClassLabels,
                ScoreOnlyClassLabels = recipe.ScoreOnlyClassLabels
            },
            Normalization = normalization,
            MissingFeatureColumns = missingFeatures,
            Warnings = warnings
        };
    }

    private static PredictionNormalizationOptions ToOptions(
        PredictionRecipeNormalization recipeNormalization,
        IReadOnlyList<string> fallbackGroups,
        PredictionRecipe recipe,
        IReadOnlyDictionary<string, string> available)
    {
        // Method names are trimmed and compared case-insensitively.
        // per_plate_meandivide_clip_minmax is a second spelling of the per-group kind. An unknown
        // method is rejected only here at resolve time, because ValidateRecipe does not check the
        // method name.
        var method = recipeNormalization.Method.Trim();
        var kind = method switch
        {
            _ when method.Equals("none", StringComparison.OrdinalIgnoreCase) => PredictionNormalizationKind.None,
            _ when method.Equals("training_fitted_robust_scaling", StringComparison.OrdinalIgnoreCase) => PredictionNormalizationKind.TrainingFittedRobustScaling,
            _ when method.Equals("per_group_mean_divide_clip_minmax", StringComparison.OrdinalIgnoreCase)
                || method.Equals("per_plate_meandivide_clip_minmax", StringComparison.OrdinalIgnoreCase) => PredictionNormalizationKind.PerGroupMeanDivideClipMinMax,
            _ => throw new InvalidDataException($"Unsupported prediction normalization method '{method}'.")
        };

        // Explicit normalization groups take precedence. Otherwise the per_plate spelling keeps
        // only the first fallback group whose name contains "plate": ["Plate_ID", "Well"] gives
        // ["Plate_ID"], and no group when none matches. Any other method uses all the resolved
        // recipe groups.
        var groups = recipeNormalization.GroupColumns.Count > 0
            ? recipeNormalization.GroupColumns
            : method.Equals("per_plate_meandivide_clip_minmax", StringComparison.OrdinalIgnoreCase)
                ? fallbackGroups.Where(column => column.Contains("plate", StringComparison.OrdinalIgnoreCase)).Take(1).ToArray()
                : fallbackGroups;

        return new PredictionNormalizationOptions
        {
            Kind = kind,
            GroupColumns = groups.Select(column => ResolveColumn(column, recipe, available) ?? column).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            LowerQuantile = recipeNormalization.LowerQuantile,
            UpperQuantile = recipeNormalization.UpperQuantile,
            RobustClipIqr = recipeNormalization.RobustClipIqr,
        };
    }

    /// <summary>
    /// This mapping always emits the per_group spelling, so a converted recipe never carries
    /// per_plate_meandivide_clip_minmax and never takes the plate-only group fallback.
    /// </summary>
    private static string GetRecipeNormalizationMethod(PredictionNormalizationKind kind)
        => kind switch
        {
            PredictionNormalizationKind.None => "none",
            PredictionNormalizationKind.TrainingFittedRobustScaling => "training_fitted_robust_scaling",
            PredictionNormalizationKind.PerGroupMeanDivideClipMinMax => "per_group_mean_divide_clip_minmax",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unsupported prediction normalization.")
        };

    private static string? ResolveColumn(
        string requested,
        PredictionRecipe recipe,
        IReadOnlyDictionary<string, string> available)
    {
        // The alias-aware resolver is tried first; only its failure leads to the normalized
        // comparison, where the first dataset column in input order wins. For example,
        // "Nuclei_Area" and "nuclei area" both become "NUCLEIAREA".
        var canonical = PredictionColumnResolver.Resolve(requested, available, recipe.ColumnAliases);
        if (canonical is not null)
        {
            return canonical;
        }

        // Compatibility with model metadata sidecars: punctuation-insensitive matching
        // means an agent can supply the domain name and Talbevia can find the CSV variant.
        var normalizedRequested = NormalizeColumnName(requested);
        return available.Values.FirstOrDefault(column =>
            string.Equals(NormalizeColumnName(column), normalizedRequested, StringComparison.Ordinal));
    }

    private static PredictionRecipeNormalization ReadNormalization(
        JsonElement root,
        PredictionRecipeNormalization typed)
    {
        if (!TryGetProperty(root, "normalization", out var element))
        {
            return typed;
        }

        if (element.ValueKind == JsonValueKind.String)
        {
            // A null string is mapped to "none" rather than left as a null Method.
            return typed with { Method = element.GetString() ?? "none" };
        }
        return element.ValueKind != JsonValueKind.Object
            ? typed
            : JsonSerializer.Deserialize<PredictionRecipeNormalization>(element.GetRawText(), JsonOptions) ?? typed;
    }

    private static IReadOnlyList<string> ReadStringArray(JsonElement root, string name)
    {
        // A missing or non-array property gives an empty list, and non-string items are skipped.
        if (!TryGetProperty(root, name, out var element) || element.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        return element.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString() ?? string.Empty)
            .ToArray();
    }

    private static string ReadString(JsonElement root, string name, string fallback)
        => TryGetProperty(root, name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// Only JSON numbers count; a quoted "0.3" falls back to the default. The caller's (int) cast
    /// truncates schemaVersion, so 1.9 reads as 1.
    /// </summary>
    private static double ReadDouble(JsonElement root, string name, double fallback)
        => TryGetProperty(root, name, out var element) &&
           element.ValueKind == JsonValueKind.Number &&
           element.TryGetDouble(out var value)
            ? value
            : fallback;

    private static IReadOnlyDictionary<string, IReadOnlyList<string>> ReadAliases(JsonElement root)
    {
        // The result is always a case-insensitive dictionary. Non-array values are ignored, blank
        // aliases are removed, and keys differing only in case overwrite one another, the later
        // one winning.
        if (!TryGetProperty(root, "columnAliases", out var element) ||
            element.ValueKind != JsonValueKind.Object)
        {
            return new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        }

        var aliases = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Array)
            {
                aliases[property.Name] = property.Value.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString() ?? string.Empty)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .ToArray();
            }
        }
        return aliases;
    }

    private static bool TryGetProperty(JsonElement root, string name, out JsonElement value)
    {
        // Lookup is a linear, case-insensitive scan of the object; if both "Name" and "name"
        // exist, the first in document order is used.
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    private static IReadOnlyList<string> Clean(IEnumerable<string> values)
        => values.Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Keeps only letters and digits, upper-cased invariantly, so spacing, underscores and
    /// punctuation never affect a match.
    /// </summary>
    private static string NormalizeColumnName(string value)
        => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static void ValidateRecipe(PredictionRecipe recipe)
    {
        // Only schema version 1 is accepted.
        if (recipe.SchemaVersion is < 1 or > 1)
        {
            throw new InvalidDataException($"Unsupported prediction recipe schema version {recipe.SchemaVersion}.");
        }
        if (string.IsNullOrWhiteSpace(recipe.ClassColumn))
        {
            throw new InvalidDataException("Prediction recipe is missing classColumn.");
        }
        if (recipe.FeatureColumns.Count == 0)
        {
            throw new InvalidDataException("Prediction recipe must contain at least one feature.");
        }
        // The holdout fraction must lie strictly between 0 and 1.
        if (recipe.HoldoutFraction is <= 0 or >= 1)
        {
            throw new InvalidDataException("Prediction recipe holdoutFraction must be between 0 and 1.");
        }
        // The clip bound is checked only for robust scaling; IsFinite rejects NaN and Infinity,
        // which the shared JSON options allow to be read.
        if (recipe.Normalization.Method.Equals(
                "training_fitted_robust_scaling",
                StringComparison.OrdinalIgnoreCase) &&
            (!double.IsFinite(recipe.Normalization.RobustClipIqr) ||
             recipe.Normalization.RobustClipIqr is <= 0 or > 100))
        {
            throw new InvalidDataException(
                "Prediction recipe normalization clipIqr must be greater than 0 and at most 100.");
        }
        // The overlap check is ordinal, so "Ctrl" as a training class and "ctrl" as a score-only
        // control do not conflict.
        var trained = new HashSet<string>(recipe.TrainingClassLabels, StringComparer.Ordinal);
        if (trained.Overlaps(recipe.ScoreOnlyClassLabels))
        {
            throw new InvalidDataException("A prediction recipe class cannot be both a training class and a score-only control.");
        }
    }
}
