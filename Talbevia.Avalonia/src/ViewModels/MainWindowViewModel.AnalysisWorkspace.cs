/*
 * Builds plot previews for the analysis workspace from the last sample table, widened with
 * metadata columns resolved for each row through plate and well lookups. The widened table is
 * cached in _analysisWorkspaceTable until it is invalidated.
 */
using System.Collections.Concurrent;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel
{
    private void RefreshAnalysisWorkspacePreviews()
    {
        // Without a sample table or a profile, every plot block's preview is cleared.
        if (_lastSampleTable is null || _lastProfile is null)
        {
            foreach (var block in AnalysisWorkspace.Blocks.Where(block => block.IsPlot))
                block.SetPreview(null);
            return;
        }

        // The widened table is built once and then reused until InvalidateAnalysisWorkspaceTable
        // clears it.
        _analysisWorkspaceTable ??= BuildAnalysisWorkspaceTable();
        foreach (var block in AnalysisWorkspace.Blocks
                     .Where(block => block.IsPlot && block.Plot is not null))
        {
            block.SetPreview(_analysisWorkspacePreviewService.Create(
                _analysisWorkspaceTable,
                block.Plot!.ToModel(),
                block.GetPageRequest()));
        }
    }

    private AnalysisTable BuildAnalysisWorkspaceTable()
    {
        var source = _lastSampleTable!;
        var metadataColumns = BuildMetadataValueColumnOptions()
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // When there are no metadata columns, the source table is returned as it is, without
        // copying.
        if (metadataColumns.Length == 0) return source;

        var metadataColumnSet = metadataColumns.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var metadataByWell = BuildMetadataByWell();
        var metadataByPlateWell = BuildMetadataByPlateWell();
        var mapping = _lastProfile!.InferredMapping;
        var resolvedFeatures = GetResolvedPreviewFeatureColumns(source, mapping);
        // The cells are stored row by row: row r and column c sit at index r * n + c, so with 3
        // metadata columns, row 2 column 1 is at index 7. checked throws an OverflowException
        // instead of wrapping on very large tables.
        var cells = new string[checked(source.RowCount * metadataColumns.Length)];
        for (var row = 0; row < source.RowCount; row++)
        {
            var wellKey = resolvedFeatures.ReadWell(row);
            var plateKey = resolvedFeatures.ReadPlate(row);
            var metadataRow = LookupMetadata(metadataByPlateWell, metadataByWell, plateKey, wellKey);

            for (var column = 0; column < metadataColumns.Length; column++)
            {
                cells[checked(row * metadataColumns.Length + column)] =
                    ResolveThresholdPlotCategoryValue(
                        source,
                        row,
                        metadataRow,
                        plateKey,
                        wellKey,
                        metadataColumns[column],
                        metadataColumnSet);
            }
        }

        var metadataTable = AnalysisTable.FromCells(metadataColumns, cells, source.RowCount);
        return source.WithColumns(metadataTable.TableColumns.ToArray());
    }

    /// <summary>
    /// The rebuild happens at once only while the analysis view is shown; otherwise it waits for
    /// the next preview refresh.
    /// </summary>
    private void InvalidateAnalysisWorkspaceTable()
    {
        _analysisWorkspaceTable = null;
        if (IsAnalysisView) RefreshAnalysisWorkspacePreviews();
    }
}
