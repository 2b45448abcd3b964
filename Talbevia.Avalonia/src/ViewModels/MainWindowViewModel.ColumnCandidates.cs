/*
 * Supports the main window view model with command enablement checks, collection-change handlers,
 * column lookup by candidate names, palette colors, text formatting and parsing helpers, and fixed
 * tables of candidate column names and defaults. Collection-change handlers raise notifications
 * for the paired Has/HasNo properties and call RefreshConfigurationStatuses, so bound views update
 * when backing collections change. Column lookups run through FindColumnCore, which tries exact,
 * then case-insensitive, then punctuation-insensitive matches while skipping one excluded column.
 * ResolveCachedPoint memoizes scatter points per projected row and applies row colors from a
 * PlotProjection that maps projected rows back to source rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core;
using Talbevia.Core.Models;
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private bool CanExecuteWhenIdle()
    {
        return !IsBusy;
    }

    /// <summary>
    /// A whitespace-only SettingsPath counts as missing, so the command stays disabled until a real
    /// path is entered and no work is running.
    /// </summary>
    private bool CanUseSettingsPath()
    {
        return !IsBusy && !string.IsNullOrWhiteSpace(SettingsPath);
    }

    /// <summary>
    /// Unlike the idle predicates above, this check ignores IsBusy and depends only on whether any
    /// cell is selected.
    /// </summary>
    private bool CanUseSelectedCells()
    {
        return SelectedCells.Count > 0;
    }

    private bool CanEditHealthGateStep()
    {
        return SelectedHealthGateStep is not null;
    }

    private bool CanRemoveHealthGateStep()
    {
        return SelectedHealthGateStep is not null;
    }

    private bool CanEditPopulationGate()
    {
        return SelectedPopulationGate is not null;
    }

    private bool CanRemovePopulationGate()
    {
        return SelectedPopulationGate is not null;
    }

    private bool CanEditThresholdScheme()
    {
        return SelectedThresholdScheme is not null;
    }

    private bool CanRemoveThresholdScheme()
    {
        // Requiring more than one scheme means the last remaining scheme can never be removed
        // through this predicate, even when it is selected.
        return ThresholdSchemes.Count > 1 && SelectedThresholdScheme is not null;
    }

    private void SelectDefaultDoseResponseFeatures()
    {
        SelectTopDoseResponseFeatures(DefaultDoseResponseSelectedFeatureCount);
    }

    private void ShowProbabilityDensity()
    {
        PredictionProbabilityDisplayMode = ClassificationProbabilityDisplayMode.Density;
    }

    private void ShowCumulativeProbabilities()
    {
        PredictionProbabilityDisplayMode = ClassificationProbabilityDisplayMode.Cumulative;
    }

    private void ShowConfusionCounts()
    {
        PredictionConfusionDisplayMode = ClassificationConfusionDisplayMode.Counts;
    }

    private void ShowConfusionPercent()
    {
        PredictionConfusionDisplayMode = ClassificationConfusionDisplayMode.RowPercent;
    }

    /// <summary>
    /// Both flags are raised because one collection change can flip the positive and the negated
    /// property together.
    /// </summary>
    private void OnDoseResponseFitsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged("HasDoseResponseFits");
        OnPropertyChanged("HasNoDoseResponseFits");
    }

    private void OnPredictionClassMetricsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged("HasPredictionClassMetrics");
        OnPropertyChanged("HasNoPredictionClassMetrics");
    }

    private void OnPredictionScoreOnlyClassSummariesChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged("HasPredictionScoreOnlyClassSummaries");
    }

    private void OnExportedFilesChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged("HasExportedFiles");
        OnPropertyChanged("HasNoExportedFiles");
        // Exported files also count toward configuration status, so the status refresh runs after
        // the two flag notifications.
        RefreshConfigurationStatuses();
    }

    private void OnHealthGateStepsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // While _isInferringHealthGates is set, step changes skip the status refresh, so inferred
        // steps do not trigger a refresh for each change.
        if (!_isInferringHealthGates)
        {
            RefreshConfigurationStatuses();
        }
    }

    private void OnPopulationGatesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshConfigurationStatuses();
    }

    private void OnThresholdSchemesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshConfigurationStatuses();
    }

    private void OnConfigurationSourcesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshConfigurationStatuses();
    }

    private void OnConfigurationItemChanged(object sender, EventArgs e)
    {
        RefreshConfigurationStatuses();
        // Workspace previews are rebuilt only while the analysis view is shown. Configuration
        // statuses are refreshed on every item change.
        if (IsAnalysisView)
        {
            RefreshAnalysisWorkspacePreviews();
        }
    }

    /// <summary>
    /// Three passes, each stricter than the next is loose: exact ordinal, then ordinal
    /// case-insensitive, then letters and digits only. A looser pass runs only if every candidate
    /// failed the stricter one. Example: columns ["crop_image", "Image Name"] with candidate
    /// "ImageName" fails passes one and two, then matches "Image Name" in pass three because both
    /// normalize to "ImageName". The excluded column is skipped case-insensitively in every pass.
    /// Blank candidates are ignored, and an empty string means no match.
    /// </summary>
    private static string FindColumnCore(
        IReadOnlyList<string> columns,
        string excludedColumn,
        IReadOnlyList<string> candidates)
    {
        // Candidates form the outer loop, so within a pass an earlier candidate wins over an
        // earlier column.
        foreach (string candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            foreach (string column in columns)
            {
                if (string.Equals(column, excludedColumn, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.Equals(column, candidate, StringComparison.Ordinal))
                {
                    return column;
                }
            }
        }

        foreach (string candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            foreach (string column in columns)
            {
                if (string.Equals(column, excludedColumn, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.Equals(column, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return column;
                }
            }
        }

        foreach (string candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            // The candidate key is computed once per candidate. Column keys are recomputed for
            // each candidate.
            string normalizedCandidate = NormalizeColumnKey(candidate);
            foreach (string column in columns)
            {
                if (string.Equals(column, excludedColumn, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Normalized keys are compared case-insensitively, so "IMAGE_NAME" also matches
                // "ImageName".
                if (string.Equals(NormalizeColumnKey(column), normalizedCandidate, StringComparison.OrdinalIgnoreCase))
                {
                    return column;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the first column, in column order, whose name contains every fragment
    /// case-insensitively. With no fragments, ContainsAllFragments is true for every column, so the
    /// first column is returned.
    /// </summary>
    private static string FindColumnContaining(IReadOnlyList<string> columns, params string[] fragments)
    {
        foreach (string column in columns)
        {
            if (ContainsAllFragments(column, fragments))
            {
                return column;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Exposes FindColumnCore with params syntax so callers can pass candidates inline.
    /// </summary>
    private static string FindColumnExcept(IReadOnlyList<string> columns, string excludedColumn, params string[] candidates)
    {
        return FindColumnCore(columns, excludedColumn, candidates);
    }

    /// <summary>
    /// Same scan as FindColumnContaining, except the excluded column is skipped by case-insensitive
    /// name.
    /// </summary>
    private static string FindColumnContainingExcept(
        IReadOnlyList<string> columns,
        string excludedColumn,
        params string[] fragments)
    {
        foreach (string column in columns)
        {
            if (string.Equals(column, excludedColumn, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (ContainsAllFragments(column, fragments))
            {
                return column;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// An empty fragment list returns true. Matching is substring-based, so "RATIO" is found inside
    /// "ASPECTRATIO".
    /// </summary>
    private static bool ContainsAllFragments(string column, IReadOnlyList<string> fragments)
    {
        foreach (string fragment in fragments)
        {
            if (!column.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Keeps only letters and digits and preserves their case, e.g. "Crop Image-Name" becomes
    /// "CropImageName". The buffer is sized to the input because the output can never be longer.
    /// </summary>
    private static string NormalizeColumnKey(string value)
    {
        char[] buffer = new char[value.Length];
        int length = 0;

        foreach (char character in value)
        {
            if (!char.IsLetterOrDigit(character))
            {
                continue;
            }

            buffer[length] = character;
            length++;
        }

        return new string(buffer, 0, length);
    }

    /// <summary>
    /// Groups are sorted case-insensitively before colors are assigned, so the same set of names
    /// gets the same colors whatever order it arrives in. Blank names are dropped. Indices wrap
    /// modulo the palette length, so with eight palette entries the ninth group reuses the first
    /// color. Lookups on the result ignore case.
    /// </summary>
    private static IReadOnlyDictionary<string, Color> BuildGroupColors(IEnumerable<string> groups)
    {
        Dictionary<string, Color> colors = new(StringComparer.OrdinalIgnoreCase);
        int colorIndex = 0;
        foreach (string group in groups
                     .Where(group => !string.IsNullOrWhiteSpace(group))
                     .OrderBy(group => group, StringComparer.OrdinalIgnoreCase))
        {
            colors[group] = GroupPalette[colorIndex % GroupPalette.Length];
            colorIndex++;
        }

        return colors;
    }

    private static Color PopulationPalette(int index)
    {
        // The absolute value lets negative indices map into the palette as well, e.g. -3 uses
        // entry 3.
        return GroupPalette[Math.Abs(index) % GroupPalette.Length];
    }

    /// <summary>
    /// A blank value returns the fallback without parsing. Only FormatException is caught and
    /// turned into the fallback.
    /// </summary>
    private static Color TryParseColor(string value, Color fallback)
    {
        try
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : Color.Parse(value);
        }
        catch (FormatException)
        {
            return fallback;
        }
    }

    private static readonly string[] FigureDeckChartKeys =
    [
        HealthScatterChartKey,
        HealthGateScatterChartKey,
        PopulationScatterChartKey,
        PopulationFractionsChartKey,
        DensityDistributionChartKey,
        DensityHeatmapChartKey,
        DensityBarsChartKey,
        ThresholdCphChartKey,
        ThresholdBarsChartKey,
        ThresholdPlateChartKey,
        DoseResponseCurveChartKey
    ];

    /// <summary>
    /// Matches '#' followed by six hex digits with no boundary after them, so a longer hex run
    /// yields only its first six digits.
    /// </summary>
    private static readonly Regex SvgHexColorPattern = new(
        "#[0-9A-Fa-f]{6}",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Maps one six-digit hex color to another. Keys use a case-insensitive comparer, so "#1f252b"
    /// finds the same entry as "#1F252B".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PresentationThemeColorOverrides =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["#1F252B"] = "#FFFFFF",
            ["#303942"] = "#F7F9FC",
            ["#303A45"] = "#F7F9FC",
            ["#F3F5F7"] = "#17202A",
            ["#AAB4BE"] = "#4E5965",
            ["#D6DCE3"] = "#3F4C58",
            ["#62707B"] = "#D8E0EA"
        };

    /// <summary>
    /// Eight entries. BuildGroupColors and PopulationPalette index this array modulo its length, so
    /// adding colors changes when reuse starts.
    /// </summary>
    private static readonly Color[] GroupPalette =
    [
        Color.Parse("#62C7B4"),
        Color.Parse("#64A7FF"),
        Color.Parse("#E3B84F"),
        Color.Parse("#D98C7A"),
        Color.Parse("#A7D36E"),
        Color.Parse("#B79CE8"),
        Color.Parse("#79B8D1"),
        Color.Parse("#E0A0C0")
    ];

    /// <summary>
    /// Each default holdout grouping starts with the plate column and adds the finer columns for
    /// its scope, e.g. FOV grouping uses plate, well and FOV together.
    /// </summary>
    private static readonly string[] DefaultPredictionFovHoldoutGroupColumns =
    [
        "Talbevia_Plate",
        "Talbevia_Well",
        "Talbevia_FOV"
    ];

    private static readonly string[] DefaultPredictionRaftHoldoutGroupColumns =
    [
        "Talbevia_Plate",
        "Talbevia_Well",
        "RaftID"
    ];

    private static readonly string[] DefaultPredictionWellHoldoutGroupColumns =
    [
        "Talbevia_Plate",
        "Talbevia_Well"
    ];

    private static readonly string[] DefaultPredictionPlateHoldoutGroupColumns =
    [
        "Talbevia_Plate"
    ];

    private static readonly string[] DefaultPredictionRowHoldoutGroupColumns =
    [
        "Talbevia_Plate",
        "Talbevia_Row"
    ];

    private static readonly string[] DefaultPredictionColumnHoldoutGroupColumns =
    [
        "Talbevia_Plate",
        "Talbevia_Column"
    ];

    /// <summary>
    /// Computed once when the type initializes, under the per-user local application data folder.
    /// </summary>
    private static readonly string DefaultLastSessionSettingsPath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Talbevia",
            "last-session.settings.json");

    /// <summary>
    /// Order is preference order: crop-image names come before general image, image-id and
    /// file-name spellings.
    /// </summary>
    private static readonly string[] ImageReferenceColumnCandidates =
    [
        "CROPIMAGENAME", "CropImageName", "Crop Image Name", "CROP IMAGE NAME",
        "CropImage", "Crop Image", "CROP IMAGE",
        "CROPPEDIMAGE", "CroppedImage", "Cropped Image", "CROPPED IMAGE",
        "ImagePath", "Image Path", "IMAGE PATH",
        "ImageFile", "Image File", "IMAGE FILE",
        "ImageName", "Image Name", "IMAGE NAME", "IMAGENAME",
        "Image", "IMAGE",
        "ImageId", "Image ID", "IMAGE ID",
        "Filename", "FileName", "File Name", "FILENAME", "FILE"
    ];

    /// <summary>
    /// Lower-case extensions including the leading dot.
    /// </summary>
    private static readonly string[] ImageFileExtensions =
    [
        ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff"
    ];

    /// <summary>
    /// Known delimiters get a word. Any other character is returned as a one-character string.
    /// </summary>
    private static string FormatDelimiter(char delimiter)
    {
        return delimiter switch
        {
            '\t' => "tab",
            ',' => "comma",
            ';' => "semicolon",
            '|' => "pipe",
            _ => delimiter.ToString()
        };
    }

    /// <summary>
    /// Collects at most max + 1 non-blank values, so a long sequence is not read to its end; the
    /// extra value only signals overflow. Example with max 2 and values a, b, c, d: the scan stops
    /// after c and returns "a, b, ...".
    /// </summary>
    private static string FormatList(IEnumerable<string> values, int max = 16)
    {
        List<string> nonBlank = new(Math.Max(0, max + 1));
        foreach (string value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            nonBlank.Add(value);
            if (nonBlank.Count > max)
            {
                break;
            }
        }

        // Returned when every value is blank or the sequence is empty.
        if (nonBlank.Count == 0)
        {
            return "-";
        }

        if (nonBlank.Count > max)
        {
            return string.Join(", ", nonBlank.GetRange(0, max)) + ", ...";
        }

        return string.Join(", ", nonBlank);
    }

    private static string FormatMarkerCounts(IReadOnlyDictionary<string, long> counts)
    {
        if (counts.Count == 0)
        {
            return "-";
        }

        // N0 adds group separators and no decimals using the current culture. Pairs appear in the
        // dictionary's enumeration order.
        return string.Join(", ", counts.Select(item => $"{item.Key} {item.Value:N0}"));
    }

    private static string FormatSlowestStage(IReadOnlyList<AnalysisStageTiming> timings)
    {
        // OrderByDescending is stable, so on a tie the earliest timing in the list is reported. An
        // empty list yields an empty string and no suffix.
        AnalysisStageTiming? slowest = timings.OrderByDescending(timing => timing.Elapsed).FirstOrDefault();
        return slowest is null
            ? string.Empty
            : "; slowest: " + slowest.Stage + " " + FormatDuration(slowest.Elapsed);
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // One second or more shows seconds with one decimal, e.g. "1.5 s". Anything shorter shows
        // whole milliseconds, e.g. "250 ms". Both use invariant formatting.
        return duration.TotalSeconds >= 1
            ? duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s"
            : duration.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms";
    }

    private static string DisplayValue(string value)
    {
        // Blank values show as "-". Other values are trimmed for display.
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    private static string? BlankToNull(string value)
    {
        // Blank strings become null and other strings are trimmed, so optional model fields never
        // hold whitespace.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Returns the first argument that has non-whitespace content, trimmed. If none does, returns
    /// an empty string.
    /// </summary>
    private static string FirstNonBlank(params string[] values)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static double ParseDouble(string value, double fallback)
    {
        // Invariant culture means "1,5" does not parse and yields the fallback. Float style
        // accepts a sign, a decimal point, an exponent and surrounding whitespace.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed
            : fallback;
    }

    private static double? ParseOptionalDouble(string value)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Any non-finite input returns false, including NaN compared with NaN and infinity compared
    /// with infinity.
    /// </summary>
    private static bool NearlyEqual(double left, double right)
    {
        if (!double.IsFinite(left) || !double.IsFinite(right))
        {
            return false;
        }

        // Relative tolerance of 1e-9 with a floor of 1, so values near zero use an absolute 1e-9.
        // Example: 1e6 and 1e6 + 0.0005 differ by less than 1e-3 and count as equal.
        return Math.Abs(left - right) <= Math.Max(1d, Math.Max(Math.Abs(left), Math.Abs(right))) * 1e-9;
    }

    private static int ParseBoundedInteger(string value, int fallback, int minimum, int maximum)
    {
        // Parsed values are clamped, e.g. "500" with bounds 1..100 gives 100. Text that fails int
        // parsing, including numbers beyond the int range, returns the fallback unclamped.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? Math.Clamp(parsed, minimum, maximum)
            : fallback;
    }

    private static int? ParseNullableInteger(string value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Verbose, case-insensitive pattern for a number followed by a concentration or percent unit,
    /// optionally in parentheses or brackets, such as "(10 uM)" or "0.5%". The lookahead stops a
    /// unit from matching the start of a longer word, so "10 uMol" does not match.
    /// </summary>
    private static readonly Regex MetadataDilutionTokenRegex = new(
        """
        (?ix)
        (?:\(|\[)?\s*
        \b\d+(?:\.\d+)?\s*
        (?:uM|nM|mM|pM|ug\/mL|mg\/mL|ng\/mL|percent|%)(?!\w)
        \s*(?:\)|\])?
        """,
        RegexOptions.Compiled);

    /// <summary>
    /// Preference order for the main metadata column: class-layout spellings first, then generic
    /// names such as Name and Condition, with compound and class-complete names last.
    /// </summary>
    private static readonly string[] MainMetadataColumnCandidates =
    [
        "ML class layout",
        "ML Class Layout",
        "mlClassLayout",
        "ml class layout",
        "ClassLayout",
        "Class Layout",
        "Name",
        "Condition",
        "Treatment",
        "Group",
        "Class",
        "Stage",
        "trCompoundName",
        "TR compound name",
        "mlClassComplete"
    ];

    /// <summary>
    /// Each template pairs a pseudo-column name with alias columns in preference order, and the
    /// first alias is the name itself. Dose aliases include bare unit names such as "uM".
    /// </summary>
    private static readonly MetadataPointerColumnTemplate[] SystemMetadataPseudoColumnTemplates =
    [
        new MetadataPointerColumnTemplate(
            "TR genotype",
            [
                "TR genotype",
                "Genotype",
                "GENOTYPE",
                "Cell Genotype",
                "CellGenotype"
            ]),
        new MetadataPointerColumnTemplate(
            "TR compound name",
            [
                "TR compound name",
                "trCompoundName",
                "Compound Name",
                "CompoundName",
                "Compound",
                "Drug",
                "Treatment"
            ]),
        new MetadataPointerColumnTemplate(
            "TR compound dose",
            [
                "TR compound dose",
                "trCompoundDose",
                "Compound Dose",
                "CompoundDose",
                "Treatment Dose",
                "Drug Dose",
                "Dose",
                "DOSE",
                "Concentration",
                "CONCENTRATION",
                "Conc",
                "uM",
                "nM"
            ]),
        new MetadataPointerColumnTemplate(
            "TR plating density",
            [
                "TR plating density",
                "trPlatingDensity",
                "Plating Density",
                "PlatingDensity",
                "Seeding Density",
                "SeedingDensity",
                "Cell Density",
                "Cells Per Well"
            ]),
        new MetadataPointerColumnTemplate(
            "TR cell type",
            [
                "TR cell type",
                "trCellType",
                "Cell Type",
                "CellType",
                "Cell Line",
                "CellLine"
            ])
    ];

    private static readonly string[] CompoundNameWithoutDilutionCandidates =
    [
        "TR compound name, no dilution",
        "trCompoundNameNoDilution",
        "Compound Name No Dilution",
        "CompoundNameNoDilution",
        "Compound Name Without Dilution"
    ];

    /// <summary>
    /// Entries are upper-case. Case-insensitive or normalized lookups, such as FindColumnCore's
    /// later passes, still match mixed-case headers.
    /// </summary>
    private static readonly string[] NuclearShapeXColumnCandidates =
    [
        "NUCLEI FORMFACTOR",
        "NUCLEI FORM FACTOR",
        "NUCLEI FORMF",
        "FORMFACTOR",
        "FORM FACTOR",
        "Nucleus FormFactor",
        "Nuclear FormFactor",
        "ROUNDNESS",
        "CIRCULARITY"
    ];

    private static readonly string[] NuclearShapeYColumnCandidates =
    [
        "NUCLEI ASPECT RATIO",
        "NUCLEI ASPECTRATIO",
        "NUCLEAR ASPECT RATIO",
        "NUCLEAR ASPECTRATIO",
        "ASPECT RATIO",
        "ASPECTRATIO",
        "ELONGATION"
    ];

    /// <summary>
    /// "ASPECT RATIO" is the last fallback here and is also a candidate in the Y shape list, so
    /// both lookups can settle on the same column.
    /// </summary>
    private static readonly string[] MajorMinorAxisRatioColumnCandidates =
    [
        "NUCLEI MAJOR MINOR RATIO",
        "NUCLEI MAJOR/MINOR RATIO",
        "NUCLEI MAJOR TO MINOR RATIO",
        "NUCLEI AXIS RATIO",
        "NUCLEAR MAJOR MINOR RATIO",
        "NUCLEAR MAJOR/MINOR RATIO",
        "NUCLEAR MAJOR TO MINOR RATIO",
        "NUCLEAR AXIS RATIO",
        "MAJOR MINOR RATIO",
        "MAJOR/MINOR RATIO",
        "MAJOR TO MINOR RATIO",
        "AXIS RATIO",
        "ASPECT RATIO"
    ];

    private static readonly string[] DurationColumnCandidates =
    [
        "NUCLEI DURATION",
        "NUCLEAR DURATION",
        "DURATION",
        "NUCLEI LIFETIME",
        "NUCLEAR LIFETIME",
        "LIFETIME"
    ];

    /// <summary>
    /// The gyration-radius entries are repeated here after the plain radius names, so a gyration
    /// column can satisfy this list when no plain radius column exists.
    /// </summary>
    private static readonly string[] RadiusColumnCandidates =
    [
        "NUCLEI RADIUS",
        "NUCLEAR RADIUS",
        "RADIUS",
        "NUCLEI GYRATION RADIUS",
        "NUCLEI RADIUS OF GYRATION",
        "NUCLEAR GYRATION RADIUS",
        "GYRATION RADIUS",
        "GYRATIONRADIUS",
        "RADIUS OF GYRATION"
    ];

    private static readonly string[] MajorAxisColumnCandidates =
    [
        "NUCLEI MAJOR AXIS",
        "NUCLEAR MAJOR AXIS",
        "MAJOR AXIS"
    ];

    private static readonly string[] MinorAxisColumnCandidates =
    [
        "NUCLEI MINOR AXIS",
        "NUCLEAR MINOR AXIS",
        "MINOR AXIS"
    ];

    private static readonly string[] GyrationRadiusColumnCandidates =
    [
        "NUCLEI GYRATION RADIUS",
        "NUCLEI RADIUS OF GYRATION",
        "NUCLEAR GYRATION RADIUS",
        "GYRATION RADIUS",
        "GYRATIONRADIUS",
        "RADIUS OF GYRATION"
    ];

    /// <summary>
    /// Names ending in "WVH" come first, so a suffixed total-intensity column wins over an
    /// unsuffixed one.
    /// </summary>
    private static readonly string[] NuclearTotalIntensityColumnCandidates =
    [
        "NUCLEI TOTAL INTENSITY WVH",
        "NUCLEI INTENSITY TOTAL WVH",
        "NUCLEAR TOTAL INTENSITY WVH",
        "TOTAL INTENSITY WVH",
        "NUCLEI TOTAL INTENSITY",
        "NUCLEAR TOTAL INTENSITY",
        "TOTAL INTENSITY"
    ];

    /// <summary>
    /// Plate map JSON uses snake_case property names, indented output and enums written as their
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions PlateMapMemoryJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Annotation scopes listed from Cell through Plate.
    /// </summary>
    private static readonly string[] PredictionAnnotationScopes =
    [
        "Cell",
        "Raft",
        "FOV",
        "Well",
        "Row",
        "Column",
        "Plate"
    ];

    private Talbevia.Core.Models.MlClassCompleteSource CreateAdditionalMlClassCompleteSource(string path, int index)
    {
        // index + 1 makes the source id number one-based. The label is the file name without
        // extension, and an empty array is passed as the requested column selection.
        return new MlClassCompleteSource
        {
            SourceId = BuildMlClassCompleteSourceId(path, index + 1),
            Label = Path.GetFileNameWithoutExtension(path),
            Path = path,
            IsPrimary = false,
            ColumnsToInclude = ResolveMlClassCompleteSelectedColumns([]),
            JoinColumns = BuildAdditionalMlClassCompleteJoinColumns()
        };
    }

    /// <summary>
    /// Restarts only the stage clock after logging, so each stage is timed from the previous log
    /// call while the total keeps running.
    /// </summary>
    private static void LogInspectStage(string stage, Stopwatch inspectStageClock, Stopwatch inspectClock)
    {
        Trace.WriteLine($"[Talbevia Inspect] {stage} in {inspectStageClock.Elapsed.TotalMilliseconds:0.0} ms; total {inspectClock.Elapsed.TotalMilliseconds:0.0} ms.");
        inspectStageClock.Restart();
    }

    private sealed partial record ThresholdColumnCandidate(
        string Wavelength,
        string SourceColumn,
        double Score,
        int ValueCount);

    /// <summary>
    /// Projected table plus an optional map from projected row to source row. A null map means the
    /// two indices are the same.
    /// </summary>
    private sealed record PlotProjection(
        AnalysisTable Table,
        IReadOnlyList<int> SourceRowIndices)
    {
        public int GetSourceRowIndex(int projectionRowIndex)
        {
            // With a null map the projected index is returned unchanged. Otherwise the map is
            // indexed directly, so the projected index must be in range.
            return SourceRowIndices?[projectionRowIndex] ?? projectionRowIndex;
        }
    }

    /// <summary>
    /// The HashSet's comparer decides duplicates. Blank names are skipped, and the list keeps
    /// first-seen order.
    /// </summary>
    private static void AddKnownColumn(string column, HashSet<string> knownColumns, List<string> columns)
    {
        if (!string.IsNullOrWhiteSpace(column) && knownColumns.Add(column))
        {
            columns.Add(column);
        }
    }

    /// <summary>
    /// Memoizes points by projected row index. A separate initialized array lets null results be
    /// cached too, so a factory miss is not retried. The factory receives the source row index,
    /// while the cache and rowColors are keyed by the projected index.
    /// </summary>
    private static ScatterPlotPoint ResolveCachedPoint(
        int rowIndex,
        bool[] pointCacheInitialized,
        ScatterPlotPoint?[] pointCache,
        PlotProjection projection,
        Func<int, ScatterPlotPoint?> pointFactory,
        bool preservePointColors,
        IReadOnlyDictionary<int, Color> rowColors)
    {
        if (pointCacheInitialized[rowIndex])
        {
            return pointCache[rowIndex];
        }

        int sourceRowIndex = projection.GetSourceRowIndex(rowIndex);
        ScatterPlotPoint? point = pointFactory(sourceRowIndex);
        if (point is null)
        {
            // Records a null result as resolved so later calls return null without calling the
            // factory again.
            pointCacheInitialized[rowIndex] = true;
            return null;
        }

        // A point keeps its own color only when preservePointColors is set and the color is
        // non-blank. Otherwise its color becomes the row's color, or null when the row has none.
        ScatterPlotPoint updatedPoint = preservePointColors && !string.IsNullOrWhiteSpace(point.ColorHex)
            ? point
            : point with
            {
                ColorHex = rowColors.TryGetValue(rowIndex, out Color color) ? ToHex(color) : null
            };
        pointCache[rowIndex] = updatedPoint;
        pointCacheInitialized[rowIndex] = true;
        return updatedPoint;
    }
}
