/*
 * Row of an AnalysisTable, seen as a read-only string-to-string dictionary, with typed try-get
 * accessors by column and its row index.
 */
namespace Talbevia.Core.Models;

public interface IAnalysisTableRow : IReadOnlyDictionary<string, string>
{
    AnalysisTable Table { get; }
    int RowIndex { get; }

    bool TryGetString(string column, out string value);
    bool TryGetDouble(string column, out double value);
    bool TryGetInt32(string column, out int value);
}
