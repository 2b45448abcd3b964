/*
 * Joins feature rows to metadata rows by well position, optionally scoped by plate. Metadata rows
 * are first indexed by a "PLATE::well" key, and any key seen more than once is dropped and
 * remembered as ambiguous. Each feature row is then copied, looked up by the same kind of key, and
 * tagged with MetadataMatched and MetadataJoinIssue. On a match, the metadata columns and the
 * configured pseudo-columns derived from the metadata row are added. Pseudo-column values can pass
 * through a transform, such as stripping concentration tokens.
 */
using Talbevia.Core.Models;

using System.Text.RegularExpressions;

namespace Talbevia.Core.Services;

public sealed class MetadataJoiner
{
    /// <summary>
    /// Matches a number followed by a concentration or percent unit, optionally wrapped in
    /// parentheses or brackets. Case is ignored, and x-mode lets the pattern span lines. The (?!\w)
    /// lookahead stops "5 mMol" from matching. For example, in "DMSO (0.1%)" it matches "(0.1%)".
    /// </summary>
    private static readonly Regex DilutionTokenRegex = new(
        """
        (?ix)
        (?:\(|\[)?\s*
        \b\d+(?:\.\d+)?\s*
        (?:uM|nM|mM|pM|ug\/mL|mg\/mL|ng\/mL|percent|%)(?!\w)
        \s*(?:\)|\])?
        """,
        RegexOptions.Compiled);

    public IReadOnlyList<Dictionary<string, string>> JoinByMapping(
        IEnumerable<IReadOnlyDictionary<string, string>> featureRows,
        IEnumerable<IReadOnlyDictionary<string, string>> metadataRows,
        MetadataMapping mapping)
    {
        // The feature side is keyed only by a well column or by the fallback "Row"/"Column"
        // columns, so a feature well column name is mandatory.
        ArgumentException.ThrowIfNullOrWhiteSpace(mapping.FeatureWellColumn);

        // Metadata needs a well column, or both a row and a column column name.
        if (string.IsNullOrWhiteSpace(mapping.MetadataWellColumn) &&
            (string.IsNullOrWhiteSpace(mapping.MetadataRowColumn) || string.IsNullOrWhiteSpace(mapping.MetadataColumnColumn)))
        {
            throw new ArgumentException("Metadata mapping needs either a well column or row/column columns.", nameof(mapping));
        }

        // Plate scoping applies only when both sides name a plate column. Otherwise every key has
        // an empty prefix (for example "::" plus the well) and plates are ignored.
        var usePlateScopedJoin = !string.IsNullOrWhiteSpace(mapping.FeaturePlateColumn) &&
                                 !string.IsNullOrWhiteSpace(mapping.MetadataPlateColumn);
        var featurePlateColumn = usePlateScopedJoin ? mapping.FeaturePlateColumn : null;
        var metadataPlateColumn = usePlateScopedJoin ? mapping.MetadataPlateColumn : null;
        var metadataByKey = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var duplicateKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var metadataRow in metadataRows)
        {
            // Rows without a readable address are skipped. Keys already known to be duplicates are
            // skipped too, so a third copy cannot re-enter the lookup.
            if (!TryBuildKey(metadataRow, metadataPlateColumn, mapping.MetadataWellColumn, mapping.MetadataRowColumn, mapping.MetadataColumnColumn, out var key) ||
                duplicateKeys.Contains(key))
            {
                continue;
            }

            // On the second occurrence the first row is removed and the key is blacklisted, so
            // neither row can match.
            if (metadataByKey.ContainsKey(key))
            {
                metadataByKey.Remove(key);
                duplicateKeys.Add(key);
                continue;
            }

            metadataByKey[key] = metadataRow;
        }

        var joined = new List<Dictionary<string, string>>();
        foreach (var featureRow in featureRows)
        {
            var merged = RowValues.MutableCopy(featureRow);
            // No row/column names are passed here, so a feature row without a parseable well falls
            // back to columns literally named "Row" and "Column".
            if (!TryBuildKey(featureRow, featurePlateColumn, mapping.FeatureWellColumn, null, null, out var featureKey))
            {
                merged["MetadataMatched"] = "false";
                merged["MetadataJoinIssue"] = "MissingFeatureJoinKey";
                joined.Add(merged);
                continue;
            }

            if (duplicateKeys.Contains(featureKey))
            {
                merged["MetadataMatched"] = "false";
                merged["MetadataJoinIssue"] = "DuplicateMetadataKey";
                joined.Add(merged);
                continue;
            }

            if (!metadataByKey.TryGetValue(featureKey, out var metadataRow))
            {
                merged["MetadataMatched"] = "false";
                merged["MetadataJoinIssue"] = "MetadataNotFound";
                joined.Add(merged);
                continue;
            }

            // Metadata is added first, then pseudo-columns, which overwrite any same-named key.
            // The status columns are written last so they always win.
            AppendMetadata(merged, metadataRow, mapping);
            AppendPseudoColumns(merged, metadataRow, mapping);
            merged["MetadataMatched"] = "true";
            merged["MetadataJoinIssue"] = string.Empty;
            joined.Add(merged);
        }

        return joined;
    }

    private static void AppendMetadata(
        Dictionary<string, string> target,
        IReadOnlyDictionary<string, string> metadataRow,
        MetadataMapping mapping)
    {
        foreach (var pair in metadataRow)
        {
            // A metadata column whose name already exists in the row is renamed with a "Metadata_"
            // prefix. For example, a "Well" column present on both sides yields "Well" and
            // "Metadata_Well".
            var outputKey = target.ContainsKey(pair.Key) ? $"Metadata_{pair.Key}" : pair.Key;
            target[outputKey] = pair.Value;
        }
    }

    private static void AppendPseudoColumns(
        IDictionary<string, string> target,
        IReadOnlyDictionary<string, string> metadataRow,
        MetadataMapping mapping)
    {
        // Pseudo-columns without a name are skipped, and names are trimmed before use as keys.
        foreach (var column in mapping.PseudoColumns.Where(static column => !string.IsNullOrWhiteSpace(column.Name)))
        {
            target[column.Name.Trim()] = ResolvePseudoColumnValue(metadataRow, mapping, column);
        }
    }

    private static string? ResolvePseudoColumnValue(
        IReadOnlyDictionary<string, string> metadataRow,
        MetadataMapping mapping,
        MetadataPseudoColumnDefinition column)
    {
        // Kind is matched case-insensitively, and unknown kinds read SourceColumn directly.
        // "normalized_plate" reads the metadata plate column even when plate scoping is off.
        var raw = column.Kind.ToLowerInvariant() switch
        {
            "concatenate" => BuildConcatenatedValue(metadataRow, column),
            "normalized_plate" => TryReadTrimmed(metadataRow, mapping.MetadataPlateColumn),
            "normalized_well" => TryReadMetadataAddress(metadataRow, mapping, out var wellAddress) ? wellAddress.NormalizedWell : null,
            "row" => TryReadMetadataAddress(metadataRow, mapping, out var rowAddress) ? rowAddress.Row : null,
            "column" => TryReadMetadataAddress(metadataRow, mapping, out var columnAddress) ? columnAddress.Column.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
            _ => TryReadTrimmed(metadataRow, column.SourceColumn)
        };

        return ApplyTransform(raw, column.Transform);
    }

    private static string? BuildConcatenatedValue(
        IReadOnlyDictionary<string, string> metadataRow,
        MetadataPseudoColumnDefinition column)
    {
        // SourceColumns wins when non-empty; otherwise a single SourceColumn is used if set.
        var sourceColumns = column.SourceColumns.Count > 0
            ? column.SourceColumns
            : string.IsNullOrWhiteSpace(column.SourceColumn) ? Array.Empty<string>() : [column.SourceColumn];
        var values = sourceColumns
            .Select(sourceColumn => TryReadTrimmed(metadataRow, sourceColumn))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();

        // Blank values were filtered out above. For example, Compound "DMSO" and an empty Dose
        // join to just "DMSO", and all-blank sources give null.
        if (values.Length == 0)
        {
            return null;
        }

        // The separator defaults to a single space when none is set.
        return string.Join(string.IsNullOrWhiteSpace(column.Separator) ? " " : column.Separator, values);
    }

    private static string? ApplyTransform(string? value, string? transform)
    {
        // Blank values and missing transforms pass through unchanged, as do unrecognised transform
        // names below.
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(transform))
        {
            return value;
        }

        return transform.Trim().ToLowerInvariant() switch
        {
            "remove_dilution" => RemoveDilution(value),
            _ => value
        };
    }

    private static string RemoveDilution(string value)
    {
        // Each token becomes a space. For "Drug - 10 uM", the match " 10 uM" is replaced, leaving
        // "Drug - ".
        var cleaned = DilutionTokenRegex.Replace(value, " ");
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim();
        // Trims punctuation left dangling by the removal, then trims spaces again. The example
        // above ends as "Drug".
        return cleaned.Trim('-', ',', ';', ':', '/', '\\').Trim();
    }

    private static bool TryBuildKey(
        IReadOnlyDictionary<string, string> row,
        string? plateColumn,
        string? wellColumn,
        string? rowColumn,
        string? columnColumn,
        out string key)
    {
        key = string.Empty;
        if (!TryReadAddress(row, wellColumn, rowColumn, columnColumn, out var address))
        {
            return false;
        }

        // A missing or blank plate yields an empty prefix, so such rows only match other rows
        // without a plate.
        var prefix = string.Empty;
        if (!string.IsNullOrWhiteSpace(plateColumn) &&
            RowValues.TryGetString(row, plateColumn, out var plate) &&
            !string.IsNullOrWhiteSpace(plate))
        {
            // Plate names are trimmed and upper-cased so "plate1 " and "PLATE1" share a key.
            prefix = plate.Trim().ToUpperInvariant();
        }

        key = $"{prefix}::{address.NormalizedWell}";
        return true;
    }

    private static bool TryReadMetadataAddress(
        IReadOnlyDictionary<string, string> row,
        MetadataMapping mapping,
        out WellAddress address)
    {
        return TryReadAddress(row, mapping.MetadataWellColumn, mapping.MetadataRowColumn, mapping.MetadataColumnColumn, out address);
    }

    private static bool TryReadAddress(
        IReadOnlyDictionary<string, string> row,
        string? wellColumn,
        string? rowColumn,
        string? columnColumn,
        out WellAddress address)
    {
        // The well column is tried first. If it is absent, unset or unparseable, the row/column
        // pair is tried.
        if (!string.IsNullOrWhiteSpace(wellColumn) &&
            RowValues.TryGetString(row, wellColumn, out var rawWell) &&
            WellLabelNormalizer.TryParseWell(rawWell, out address))
        {
            return true;
        }

        // Unset row/column names default to columns literally named "Row" and "Column".
        var effectiveRowColumn = string.IsNullOrWhiteSpace(rowColumn) ? "Row" : rowColumn;
        var effectiveColumnColumn = string.IsNullOrWhiteSpace(columnColumn) ? "Column" : columnColumn;
        if (RowValues.TryGetString(row, effectiveRowColumn, out var rawRow) &&
            RowValues.TryGetString(row, effectiveColumnColumn, out var rawColumn) &&
            WellLabelNormalizer.TryParseRowColumn(rawRow, rawColumn, out address))
        {
            return true;
        }

        address = default;
        return false;
    }

    private static string? TryReadTrimmed(IReadOnlyDictionary<string, string> row, string? column)
    {
        // Returns null for an unset column name, a missing column, or a blank value; otherwise the
        // value is trimmed.
        if (string.IsNullOrWhiteSpace(column) || !RowValues.TryGetString(row, column, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return raw.Trim();
    }
}
