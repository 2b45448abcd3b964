/*
 * Manages the settings for building an ML class table from metadata. It loads a saved definition
 * into editable text properties and parses those texts back into join-column records, derived
 * columns and a column order. It also converts gate values and points between linear and log10
 * axes, and lays out a plate's wells as a full row-by-column grid. Metadata rows are reached
 * through two lookup dictionaries, one keyed by well and one by plate plus well. These are cached
 * against the current table instance and the four plate, well, row and column settings. Cell
 * values are read through pseudo columns, concatenation and transforms.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using Avalonia.Platform.Storage;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// A null definition only resets the defaults, with onlyIfEmpty false. Otherwise the flag is
    /// true while the properties are assigned, and the finally block clears it even if an
    /// assignment throws. _lastMlClassCompleteDefinition is stored only after every assignment has
    /// finished.
    /// </summary>
    private void ApplyMlClassCompleteDefinition(MlClassCompleteDefinition? definition)
    {
        if(definition is null)
        {
            RefreshMlClassCompleteDefaults(onlyIfEmpty: false);
            return;
        }

        _isApplyingMlClassCompleteDefinition = true;
        try
        {
            // A saved path ending in .csv is not kept. For example, "out/meta.csv" is replaced by
            // the default path. The current property value is passed to FirstNonBlank as the
            // second choice, for when the default is empty too.
            var outputPath = !string.IsNullOrWhiteSpace(definition.OutputFilePath)
                && !definition.OutputFilePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                    ? definition.OutputFilePath
                    : ResolveDefaultMlClassCompleteOutputPath();
            MlClassCompleteOutputPath = FirstNonBlank(outputPath, MlClassCompleteOutputPath);
            // Only non-primary sources with a non-blank path are listed, one per line. The primary
            // source's path does not appear in this text.
            MlClassCompleteAdditionalFiles = string.Join(
                Environment.NewLine,
                definition.Sources.Where(source => !source.IsPrimary)
                    .Select(source => source.Path)
                    .Where(path => !string.IsNullOrWhiteSpace(path)));
            // Columns from every source are merged, and case-insensitive duplicates keep their
            // first spelling. The empty seed is replaced by the first name. For example, ["Dose",
            // "dose", "Cell"] gives "Dose, Cell".
            MlClassCompleteSelectedColumns = definition.Sources
                .SelectMany(source => source.ColumnsToInclude)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Aggregate(string.Empty, (left, right) => string.IsNullOrWhiteSpace(left) ? right : left + ", " + right);
            MlClassCompleteJoinKeys = BuildMlClassCompleteJoinKeyDisplayFromDefinition(definition);
            // DefaultIfEmpty keeps the current text when the definition has no named derived
            // columns. So an empty DerivedColumns list leaves the property as it was.
            MlClassCompleteDerivedColumns = string.Join(", ", definition.DerivedColumns
                .Select(column => column.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .DefaultIfEmpty(MlClassCompleteDerivedColumns));
            RefreshMlClassCompleteCurrentStatus();
        }
        finally
        {
            _isApplyingMlClassCompleteDefinition = false;
        }

        _lastMlClassCompleteDefinition = definition;
    }

    /// <summary>
    /// Returns an empty string when neither a plate root nor an output folder is set. Callers then
    /// fall back to whatever path they already hold.
    /// </summary>
    private string ResolveDefaultMlClassCompleteOutputPath()
    {
        var plateRoot = ResolvePlateRootPath();
        if(!string.IsNullOrWhiteSpace(plateRoot))
        {
            // Under the plate root the file goes into an "Talbevia" subfolder; under the output
            // folder it does not. Neither gives an empty path.
            return Path.Combine(plateRoot, "Talbevia", MetadataPseudoColumnsFileName);
        }

        if(!string.IsNullOrWhiteSpace(OutputFolderPath))
        {
            return Path.Combine(OutputFolderPath, MetadataPseudoColumnsFileName);
        }

        return string.Empty;
    }

    /// <summary>
    /// The mapping file sits beside the output path. A .csv path switches to .json, so
    /// "C:\data\map.csv" becomes "C:\data\map.json". Any other extension, or an empty path, is
    /// returned as it is.
    /// </summary>
    private string ResolveMetadataMappingOutputPath()
    {
        var outputPath = FirstNonBlank(MlClassCompleteOutputPath, ResolveDefaultMlClassCompleteOutputPath());
        if(outputPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            return Path.ChangeExtension(outputPath, ".json");
        }

        return outputPath;
    }

    /// <summary>
    /// For the primary source, plate, well, row and column come only from the Metadata*Column
    /// settings. The join-key text adds only tokens that none of the four matchers recognize. For
    /// example, "Plate, Well, Donor" gives OtherColumns ["Donor"].
    /// </summary>
    private MlClassCompleteJoinColumns BuildPrimaryMlClassCompleteJoinColumns()
    {
        var otherColumns = ParseDelimitedValues(MlClassCompleteJoinKeys)
            .Where(column => !IsKnownMlClassCompleteJoinColumn(column))
            .ToArray();

        return new MlClassCompleteJoinColumns
        {
            PlateColumn = BlankToNull(MetadataPlateColumn),
            WellColumn = BlankToNull(MetadataWellColumn),
            RowColumn = BlankToNull(MetadataRowColumn),
            ColumnColumn = BlankToNull(MetadataColumnColumn),
            OtherColumns = otherColumns
        };
    }

    /// <summary>
    /// For additional sources, a matching token in the join-key text wins over the metadata column
    /// setting. For example, "Barcode Plate, WellId, Donor" gives PlateColumn "Barcode Plate",
    /// WellColumn "WellId" and OtherColumns ["Donor"]. A token such as "PlateRow" matches two
    /// matchers, so it can fill both PlateColumn and RowColumn.
    /// </summary>
    private MlClassCompleteJoinColumns BuildAdditionalMlClassCompleteJoinColumns()
    {
        var tokens = ParseDelimitedValues(MlClassCompleteJoinKeys).ToArray();
        return new MlClassCompleteJoinColumns
        {
            PlateColumn = tokens.FirstOrDefault(IsPlateJoinToken) ?? BlankToNull(MetadataPlateColumn),
            WellColumn = tokens.FirstOrDefault(IsWellJoinToken) ?? BlankToNull(MetadataWellColumn),
            RowColumn = tokens.FirstOrDefault(IsRowJoinToken) ?? BlankToNull(MetadataRowColumn),
            ColumnColumn = tokens.FirstOrDefault(IsColumnJoinToken) ?? BlankToNull(MetadataColumnColumn),
            OtherColumns = tokens.Where(column => !IsKnownMlClassCompleteJoinColumn(column)).ToArray()
        };
    }

    /// <summary>
    /// Each requested name becomes the available column that FindColumn matches, falling back to
    /// the typed text. With no available columns, names are kept as typed. Distinct runs after this
    /// mapping, so two spellings that resolve to the same column collapse into one. The requested
    /// order is kept.
    /// </summary>
    private IReadOnlyList<string> ResolveMlClassCompleteSelectedColumns(IEnumerable<string> availableColumns)
    {
        var requestedOrder = ParseMlClassCompleteColumnOrder();
        var available = availableColumns.ToArray();
        return requestedOrder
            .Select(column => available.Length == 0
                ? column
                : FirstNonBlank(FindColumn(available, [column]), column))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The spelling stored in MetadataColumns is preferred over the typed text. The column is
    /// appended only if it is not already present, ignoring case. The item list is refreshed in
    /// both cases.
    /// </summary>
    private void AddMlClassCompleteColumn()
    {
        if(!CanAddMlClassCompleteColumn())
        {
            return;
        }

        var column = FindColumn(MetadataColumns.ToArray(), [MlClassCompleteColumnToAdd]);
        if(string.IsNullOrWhiteSpace(column))
        {
            column = MlClassCompleteColumnToAdd.Trim();
        }
        var parsed = ParseMlClassCompleteColumnOrder().ToList();
        if(!parsed.Contains(column, StringComparer.OrdinalIgnoreCase))
        {
            parsed.Add(column);
            MlClassCompleteSelectedColumns = string.Join(", ", parsed);
        }
        RefreshMlClassCompleteSelectedColumnItems();
    }

    /// <summary>
    /// The typed name must already be one of MetadataColumns, ignoring case. Free text cannot be
    /// added this way.
    /// </summary>
    private bool CanAddMlClassCompleteColumn()
    {
        return !IsBusy
            && !string.IsNullOrWhiteSpace(MlClassCompleteColumnToAdd)
            && MetadataColumns.Contains(MlClassCompleteColumnToAdd, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "All" tokens are dropped, so the order holds only concrete column names.
    /// </summary>
    private IReadOnlyList<string> ParseMlClassCompleteColumnOrder()
    {
        return ParseDelimitedValues(MlClassCompleteSelectedColumns)
            .Where(column => !IsAllMlClassCompleteColumnToken(column))
            .ToArray();
    }

    /// <summary>
    /// Positions are numbered from 1. The summary property's change is raised after the collection
    /// has been replaced.
    /// </summary>
    private void RefreshMlClassCompleteSelectedColumnItems()
    {
        var columns = ParseMlClassCompleteColumnOrder();
        var items = columns
            .Select((column, index) => new MlClassCompleteSelectedColumnViewModel(index + 1, column))
            .ToArray();
        ReplaceCollection(MlClassCompleteSelectedColumnItems, items);
        OnPropertyChanged(nameof(MlClassCompleteSelectedColumnsSummary));
    }

    /// <summary>
    /// Splits on newlines, commas and semicolons, drops "All" tokens and rejoins with ", ". For
    /// example, "All; Dose\nCell" gives "Dose, Cell".
    /// </summary>
    private static string NormalizeMlClassCompleteColumnText(string value)
    {
        var columns = ParseDelimitedValues(value)
            .Where(column => !IsAllMlClassCompleteColumnToken(column))
            .ToArray();
        return string.Join(", ", columns);
    }

    /// <summary>
    /// Accepts both the layout option constant and the literal "All", ignoring case.
    /// </summary>
    private static bool IsAllMlClassCompleteColumnToken(string value)
    {
        return string.Equals(value, AllMetadataClassLayoutOption, StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "All", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every name from the text becomes a derived column of Kind "empty". No other kind is produced
    /// here.
    /// </summary>
    private IReadOnlyList<MlClassCompleteDerivedColumn> BuildMlClassCompleteDerivedColumns()
    {
        return ParseDelimitedValues(MlClassCompleteDerivedColumns)
            .Select(column => new MlClassCompleteDerivedColumn { Name = column, Kind = "empty" })
            .ToArray();
    }

    /// <summary>
    /// Row and column settings are shown only when no well column is set. For example, plate
    /// "Plate", well "", row "R" and column "C" give "Plate, R, C". Blank entries are removed
    /// before joining.
    /// </summary>
    private string BuildMlClassCompleteJoinKeyDisplay()
    {
        return string.Join(", ", new[]
        {
            MetadataPlateColumn,
            MetadataWellColumn,
            string.IsNullOrWhiteSpace(MetadataWellColumn) ? MetadataRowColumn : "",
            string.IsNullOrWhiteSpace(MetadataWellColumn) ? MetadataColumnColumn : ""
        }.Where(column => !string.IsNullOrWhiteSpace(column)));
    }

    /// <summary>
    /// Uses the primary source, or else the first source, and returns empty when there are no
    /// sources. Names appear in the order plate, well, row, column, then the other columns.
    /// </summary>
    private static string BuildMlClassCompleteJoinKeyDisplayFromDefinition(MlClassCompleteDefinition definition)
    {
        var source = definition.Sources.FirstOrDefault(item => item.IsPrimary) ?? definition.Sources.FirstOrDefault();
        if(source is null)
        {
            return string.Empty;
        }

        return string.Join(", ", new[]
        {
                source.JoinColumns.PlateColumn,
                source.JoinColumns.WellColumn,
                source.JoinColumns.RowColumn,
                source.JoinColumns.ColumnColumn
            }
            .Concat(source.JoinColumns.OtherColumns)
            .Where(column => !string.IsNullOrWhiteSpace(column)));
    }

    private static bool IsKnownMlClassCompleteJoinColumn(string column)
    {
        return IsPlateJoinToken(column)
            || IsWellJoinToken(column)
            || IsRowJoinToken(column)
            || IsColumnJoinToken(column);
    }

    /// <summary>
    /// Matches any name containing "plate" in any case, so "PlateBarcode" counts as a plate token.
    /// </summary>
    private static bool IsPlateJoinToken(string column)
    {
        return column.Contains("plate", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWellJoinToken(string column)
    {
        return column.Contains("well", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches any name ending in "Row", so "WellRow" counts as both a well token and a row token.
    /// </summary>
    private static bool IsRowJoinToken(string column)
    {
        return string.Equals(column, "Row", StringComparison.OrdinalIgnoreCase)
            || column.EndsWith("Row", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "Col" is accepted only as the whole name, so "PlateCol" is not a column token, while
    /// "PlateColumn" is.
    /// </summary>
    private static bool IsColumnJoinToken(string column)
    {
        return string.Equals(column, "Column", StringComparison.OrdinalIgnoreCase)
            || string.Equals(column, "Col", StringComparison.OrdinalIgnoreCase)
            || column.EndsWith("Column", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The index-based id is used when the file name yields no identifier. The blank check also
    /// covers a blank result from NormalizeIdentifier.
    /// </summary>
    private static string BuildMlClassCompleteSourceId(string path, int index)
    {
        var id = NormalizeIdentifier(Path.GetFileNameWithoutExtension(path), $"metadata_{index}");
        return string.IsNullOrWhiteSpace(id) ? $"metadata_{index}" : id;
    }
    /// <summary>
    /// Splits on CR, LF, comma and semicolon, trims each entry and drops empty ones. For example,
    /// "A,, B;\r\nC" gives ["A", "B", "C"].
    /// </summary>
    private static IReadOnlyList<string> ParseDelimitedValues(string value)
    {
        return value
            .Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToArray();
    }

    /// <summary>
    /// In linear mode the value passes through unchanged. In log mode, zero and negative values
    /// fail, because log10 of those is negative infinity or NaN.
    /// </summary>
    private static bool TryTransformGateValue(double value, bool useLog10, out double transformed)
    {
        transformed = value;
        if(!useLog10)
        {
            return true;
        }

        if(value <= 0)
        {
            return false;
        }

        transformed = Math.Log10(value);
        return true;
    }

    /// <summary>
    /// Text that does not parse, or cannot be converted, is returned unchanged, so the bound the
    /// user typed is kept. Parsing uses the invariant culture. For example, "100" going from linear
    /// to log10 gives the formatted number 2.
    /// </summary>
    private string TransformGateBoundText(string value, bool fromLog10, bool toLog10)
    {
        if(fromLog10 == toLog10 || string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if(!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            || !TryConvertGateAxisValue(number, fromLog10, toLog10, out var converted))
        {
            return value;
        }

        return FormatUserNumber(converted);
    }

    /// <summary>
    /// NaN and infinity are rejected first. From log10, the result is 10 to the power of the value,
    /// so 3 gives 1000, but a value above about 308 overflows to infinity and fails. To log10,
    /// values of zero or below fail. After a failure, converted may still hold an infinite or the
    /// input value.
    /// </summary>
    private static bool TryConvertGateAxisValue(double value, bool fromLog10, bool toLog10, out double converted)
    {
        converted = value;
        if(!double.IsFinite(value))
        {
            return false;
        }

        if(fromLog10 == toLog10)
        {
            return true;
        }

        if(fromLog10)
        {
            converted = Math.Pow(10, value);
            return double.IsFinite(converted);
        }

        if(value <= 0)
        {
            return false;
        }

        converted = Math.Log10(value);
        return double.IsFinite(converted);
    }

    /// <summary>
    /// The point is converted only when both axes succeed. Otherwise the original point is
    /// returned, so a point is never left with one axis converted and the other not.
    /// </summary>
    private PopulationGatePoint TransformGatePoint(PopulationGatePoint point, bool fromLog10, bool toLog10)
    {
        return TryConvertGateAxisValue(point.X, fromLog10, toLog10, out var x)
            && TryConvertGateAxisValue(point.Y, fromLog10, toLog10, out var y)
            ? new PopulationGatePoint(x, y)
            : point;
    }

    /// <summary>
    /// Profile wells, when included, and observed wells are merged, blank ones dropped and
    /// duplicates removed ignoring case. With a profile, the column count is the larger of the
    /// profile's and the observed wells' counts. Labels use two-digit columns, so row "B" and
    /// column 3 give "B03". The grid is a full rectangle and includes wells never observed. No
    /// wells gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> BuildWellGrid(
        FeatureTableProfile? profile,
        IEnumerable<string> observedWells,
        bool includeProfileWells = true)
    {
        var wells = (includeProfileWells ? (profile?.NormalizedWells ?? Array.Empty<string>()) : Array.Empty<string>())
            .Concat(observedWells)
            .Where(well => !string.IsNullOrWhiteSpace(well))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if(wells.Length == 0)
        {
            return Array.Empty<string>();
        }

        var layoutProfile = includeProfileWells ? profile : null;
        var rows = InferPlateRows(layoutProfile, wells);
        var columnsPerRow = layoutProfile is null
            ? InferPlateColumnCount(wells)
            : Math.Max(InferPlateColumnCount(layoutProfile), InferPlateColumnCount(wells));
        var grid = new List<string>();
        foreach(var row in rows)
        {
            for(var column = 1; column <= columnsPerRow; column++)
            {
                grid.Add($"{row}{column:00}");
            }
        }

        return grid;
    }

    /// <summary>
    /// Returns empty when there is no table or no plate column setting. Plate values are compared
    /// ignoring case. The well is parsed twice: once to filter rows and once to read its value.
    /// </summary>
    private IReadOnlyList<string> GetMetadataWellsForPreviewPlate(string plate)
    {
        if(_metadataTable is null || string.IsNullOrWhiteSpace(MetadataPlateColumn))
        {
            return [];
        }

        return _metadataTable.Rows
            .Where(row => TryGetString(row, MetadataPlateColumn, out var rowPlate)
                && string.Equals(rowPlate, plate, StringComparison.OrdinalIgnoreCase))
            .Where(row => TryReadMetadataWell(row, out _))
            .Select(row =>
            {
                TryReadMetadataWell(row, out var well);
                return well;
            })
            .Where(well => !string.IsNullOrWhiteSpace(well))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns the shared cache instance itself, so any change a caller makes to it also changes
    /// the cache.
    /// </summary>
    private Dictionary<string, IReadOnlyDictionary<string, string>> BuildMetadataByWell()
    {
        EnsureMetadataLookupIndexes();
        return _metadataByWellCache!;
    }

    /// <summary>
    /// Like BuildMetadataByWell, this hands out the shared cached dictionary rather than a new one.
    /// </summary>
    private Dictionary<string, IReadOnlyDictionary<string, string>> BuildMetadataByPlateWell()
    {
        EnsureMetadataLookupIndexes();
        return _metadataByPlateWellCache!;
    }

    /// <summary>
    /// The rebuild is skipped when the table is the same instance and the four column settings
    /// match, ignoring case. Editing rows inside the same table object does not trigger a rebuild.
    /// Only a new table instance or a changed setting does.
    /// </summary>
    private void EnsureMetadataLookupIndexes()
    {
        if(ReferenceEquals(_metadataLookupIndexTable, _metadataTable)
            && string.Equals(_metadataLookupPlateColumn, MetadataPlateColumn, StringComparison.OrdinalIgnoreCase)
            && string.Equals(_metadataLookupWellColumn, MetadataWellColumn, StringComparison.OrdinalIgnoreCase)
            && string.Equals(_metadataLookupRowColumn, MetadataRowColumn, StringComparison.OrdinalIgnoreCase)
            && string.Equals(_metadataLookupColumnColumn, MetadataColumnColumn, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var byWell = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var byPlateWell = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        if(_metadataTable is not null)
        {
            foreach(var row in _metadataTable.Rows)
            {
                if(!TryReadMetadataWell(row, out var well))
                {
                    continue;
                }

                // TryAdd keeps the first row for each well, and later rows with the same well are
                // ignored. The plate-well index follows the same rule.
                byWell.TryAdd(well, row);

                if(!string.IsNullOrWhiteSpace(MetadataPlateColumn)
                    && TryGetString(row, MetadataPlateColumn, out var plate)
                    && !string.IsNullOrWhiteSpace(plate))
                {
                    byPlateWell.TryAdd(BuildPlateWellKey(plate, well), row);
                }
            }
        }

        // The cache key fields are recorded together with the dictionaries. A null table therefore
        // also gets cached, as two empty dictionaries.
        _metadataByWellCache = byWell;
        _metadataByPlateWellCache = byPlateWell;
        _metadataLookupPlateColumn = MetadataPlateColumn;
        _metadataLookupWellColumn = MetadataWellColumn;
        _metadataLookupRowColumn = MetadataRowColumn;
        _metadataLookupColumnColumn = MetadataColumnColumn;
        _metadataLookupIndexTable = _metadataTable;
    }

    /// <summary>
    /// Counts distinct normalized wells, not rows. Rows with duplicate or unreadable wells do not
    /// add to the count.
    /// </summary>
    private int CountMetadataWells()
    {
        return BuildMetadataByWell().Count;
    }

    private bool TryReadMetadataWell(IReadOnlyDictionary<string, string> row, out string well)
    {
        well = string.Empty;
        if(TryReadMetadataAddress(row, out var address))
        {
            well = address.NormalizedWell;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The well column is tried first. If it is unset, missing or does not parse, the row and
    /// column fields are used instead. These default to "Row" and "Column" when their settings are
    /// blank.
    /// </summary>
    private bool TryReadMetadataAddress(IReadOnlyDictionary<string, string> row, out WellAddress address)
    {
        if(!string.IsNullOrWhiteSpace(MetadataWellColumn)
            && TryGetString(row, MetadataWellColumn, out var wellText)
            && WellLabelNormalizer.TryParseWell(wellText, out address))
        {
            return true;
        }

        var rowColumn = FirstNonBlank(MetadataRowColumn, "Row");
        var columnColumn = FirstNonBlank(MetadataColumnColumn, "Column");
        if(TryGetString(row, rowColumn, out var rowText)
            && TryGetString(row, columnColumn, out var columnText)
            && WellLabelNormalizer.TryParseRowColumn(rowText, columnText, out address))
        {
            return true;
        }

        address = default;
        return false;
    }

    /// <summary>
    /// The plate-plus-well key is tried first, then the well alone. So when the plate has no entry,
    /// a row recorded for another plate with the same well can be returned. The result is null when
    /// the well is blank or not found.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? LookupMetadata(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> byPlateWell,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> byWell,
        string plate,
        string well)
    {
        if(!string.IsNullOrWhiteSpace(plate)
            && !string.IsNullOrWhiteSpace(well)
            && byPlateWell.TryGetValue(BuildPlateWellKey(plate, well), out var matchedByPlate))
        {
            return matchedByPlate;
        }

        return !string.IsNullOrWhiteSpace(well)
            && byWell.TryGetValue(well, out var matched)
            ? matched
            : null;
    }

    /// <summary>
    /// Lookup order is the "All" layout, then pseudo columns matched by name ignoring case, then
    /// the raw column, trimmed. A pseudo column with the same name as a real column takes its
    /// place. The pseudo column list is rebuilt on every call.
    /// </summary>
    private string TryReadMetadataValue(IReadOnlyDictionary<string, string> row, string column)
    {
        if(row is null || string.IsNullOrWhiteSpace(column))
        {
            return "";
        }

        if(IsAllMetadataClassLayout(column))
        {
            return BuildAllMetadataLayoutValue(row);
        }

        var pseudoColumn = BuildMetadataPseudoColumns()
            .FirstOrDefault(item => string.Equals(item.Name, column, StringComparison.OrdinalIgnoreCase));
        if(pseudoColumn is not null)
        {
            return ResolveMetadataPseudoColumnValue(row, pseudoColumn);
        }

        return TryGetString(row, column, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : "";
    }

    /// <summary>
    /// Kind is compared in lower case. Any unknown kind reads SourceColumn directly. The transform
    /// is applied after the kind has produced its value.
    /// </summary>
    private string ResolveMetadataPseudoColumnValue(
        IReadOnlyDictionary<string, string> row,
        MetadataPseudoColumnDefinition column)
    {
        var value = column.Kind.ToLowerInvariant() switch
        {
            "concatenate" => BuildConcatenatedMetadataValue(row, column),
            "normalized_plate" => TryGetString(row, MetadataPlateColumn, out var plate) ? plate?.Trim() ?? "" : "",
            "normalized_well" => TryReadMetadataWell(row, out var well) ? well : "",
            "row" => TryReadMetadataAddress(row, out var address) ? address.Row : "",
            "column" => TryReadMetadataAddress(row, out var wellAddress) ? wellAddress.Column.ToString(CultureInfo.InvariantCulture) : "",
            _ => TryGetString(row, column.SourceColumn ?? "", out var rawValue) ? rawValue?.Trim() ?? "" : ""
        };

        return ApplyMetadataPseudoColumnTransform(value, column.Transform);
    }

    /// <summary>
    /// SourceColumns takes priority over the single SourceColumn. Blank values are left out. For
    /// example, values "X" and "10 uM" with separator "_" give "X_10 uM". A blank or
    /// whitespace-only separator, such as a tab, becomes a single space.
    /// </summary>
    private string BuildConcatenatedMetadataValue(
        IReadOnlyDictionary<string, string> row,
        MetadataPseudoColumnDefinition column)
    {
        IReadOnlyList<string> sourceColumns = column.SourceColumns.Count > 0
            ? column.SourceColumns
            : string.IsNullOrWhiteSpace(column.SourceColumn) ? Array.Empty<string>() : [column.SourceColumn];
        var values = sourceColumns
            .Select(sourceColumn => TryGetString(row, sourceColumn, out var value) ? value?.Trim() : null)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();
        if(values.Length == 0)
        {
            return "";
        }

        var separator = string.IsNullOrWhiteSpace(column.Separator) ? " " : column.Separator;
        return string.Join(separator, values);
    }

    /// <summary>
    /// Only "remove_dilution" is recognized, matched after trimming and ignoring case. Any other
    /// transform, or a blank value or transform, returns the value unchanged.
    /// </summary>
    private static string ApplyMetadataPseudoColumnTransform(string value, string transform)
    {
        if(string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(transform))
        {
            return value;
        }

        return transform.Trim().ToLowerInvariant() switch
        {
            "remove_dilution" => RemoveDilution(value),
            _ => value
        };
    }

    /// <summary>
    /// Regex matches are replaced with spaces, runs of whitespace are collapsed, then leading and
    /// trailing separator characters are trimmed. For example, text that becomes "DrugA  - " after
    /// replacement collapses to "DrugA -" and ends as "DrugA".
    /// </summary>
    private static string RemoveDilution(string value)
    {
        var replaced = MetadataDilutionTokenRegex.Replace(value, " ");
        var collapsed = Regex.Replace(replaced, @"\s{2,}", " ").Trim();
        return collapsed.Trim('-', ',', ';', ':', '/', '\\').Trim();
    }

    /// <summary>
    /// Join columns are excluded. Up to the first 8 non-blank columns, in MetadataColumns order,
    /// are formatted as name=value and joined with "; ". For example, this gives "Drug=X; Dose=10".
    /// </summary>
    private string BuildAllMetadataLayoutValue(IReadOnlyDictionary<string, string> row)
    {
        var excluded = BuildMetadataJoinColumnSet();
        var values = MetadataColumns
            .Where(column => !excluded.Contains(column))
            .Select(column =>
            {
                var value = TryGetString(row, column, out var rawValue) ? rawValue?.Trim() : null;
                return string.IsNullOrWhiteSpace(value) ? null : column + "=" + value;
            })
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Take(8)
            .ToArray();

        return values.Length > 0 ? string.Join("; ", values) : "";
    }
}
