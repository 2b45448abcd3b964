using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Keeps prepared analysis tables on local disk, under the user's local application data folder,
/// so an unchanged source is not parsed and annotated again. Each entry is one file holding the
/// typed columns exactly as they were (names, kinds, values and missing cells).
/// </summary>
public sealed class LocalAnalysisCache
{
    private const string FileMagic = "talbevia.local-table";
    private const int FileVersion = 1;

    private readonly string _rootFolder;

    public LocalAnalysisCache(string? rootFolder = null)
    {
        _rootFolder = string.IsNullOrWhiteSpace(rootFolder)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Talbevia",
                "analysis-cache")
            : Path.GetFullPath(rootFolder);
    }

    /// <summary>
    /// The key is a SHA-256 of the tag, the fingerprint and each source file's full path, size and
    /// last write time, so editing, replacing or moving a source gives a new key. A missing source
    /// contributes its path only.
    /// </summary>
    public string BuildCacheKey(IEnumerable<string> sourcePaths, string fingerprint, string schemaTag)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        var text = new StringBuilder()
            .Append(schemaTag).Append('\n')
            .Append(fingerprint).Append('\n');
        foreach (var sourcePath in sourcePaths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            var file = new FileInfo(Path.GetFullPath(sourcePath));
            text.Append(file.FullName).Append('|');
            if (file.Exists)
            {
                text.Append(file.Length).Append('|').Append(file.LastWriteTimeUtc.Ticks);
            }
            else
            {
                text.Append("missing");
            }
            text.Append('\n');
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>Returns the cached table, or null when no entry exists for the key.</summary>
    public Task<AnalysisTable?> TryReadAsync(string key)
    {
        var path = GetEntryPath(key);
        return Task.Run(() => File.Exists(path) ? Read(path) : null);
    }

    /// <summary>
    /// Writes to a temporary file first and then moves it into place, so a reader never sees a
    /// half-written entry.
    /// </summary>
    public Task WriteAsync(string key, AnalysisTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        var path = GetEntryPath(key);
        return Task.Run(() =>
        {
            Directory.CreateDirectory(_rootFolder);
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Write(temporaryPath, table);
                File.Move(temporaryPath, path, overwrite: true);
            }
            finally
            {
                File.Delete(temporaryPath);
            }
        });
    }

    private string GetEntryPath(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return Path.Combine(_rootFolder, key + ".table");
    }

    private static void Write(string path, AnalysisTable table)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        using var writer = new BinaryWriter(stream, Encoding.UTF8);
        writer.Write(FileMagic);
        writer.Write(FileVersion);
        writer.Write(table.ColumnCount);
        writer.Write(table.RowCount);
        foreach (var column in table.TableColumns)
        {
            writer.Write(column.Name);
            writer.Write((byte)column.Kind);
            if (column.Kind == TableColumnKind.String)
            {
                foreach (var value in column.StringData.Span)
                {
                    writer.Write(value is not null);
                    if (value is not null) writer.Write(value);
                }
                continue;
            }

            // A null bitmap means every row is valid.
            var validity = column.ValidityBits;
            writer.Write(validity is not null);
            if (validity is not null) writer.Write(MemoryMarshal.AsBytes(validity.AsSpan()));
            if (column.Kind == TableColumnKind.Int)
                writer.Write(MemoryMarshal.AsBytes(column.IntData.Span));
            else
                writer.Write(MemoryMarshal.AsBytes(column.DoubleData.Span));
        }
    }

    private static AnalysisTable Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        if (reader.ReadString() != FileMagic || reader.ReadInt32() != FileVersion)
        {
            throw new InvalidDataException($"'{path}' is not a Talbevia local table cache entry.");
        }

        var columnCount = reader.ReadInt32();
        var rowCount = reader.ReadInt32();
        var columns = new TableColumn[columnCount];
        for (var index = 0; index < columnCount; index++)
        {
            var name = reader.ReadString();
            var kind = (TableColumnKind)reader.ReadByte();
            if (kind == TableColumnKind.String)
            {
                var strings = new string?[rowCount];
                for (var row = 0; row < rowCount; row++)
                    strings[row] = reader.ReadBoolean() ? reader.ReadString() : null;
                columns[index] = TableColumn.FromString(name, strings);
                continue;
            }

            ulong[]? validity = null;
            if (reader.ReadBoolean())
            {
                validity = new ulong[(rowCount + 63) / 64];
                stream.ReadExactly(MemoryMarshal.AsBytes(validity.AsSpan()));
            }
            if (kind == TableColumnKind.Int)
            {
                var ints = new int[rowCount];
                stream.ReadExactly(MemoryMarshal.AsBytes(ints.AsSpan()));
                columns[index] = TableColumn.FromInt(name, ints, validity);
            }
            else
            {
                var doubles = new double[rowCount];
                stream.ReadExactly(MemoryMarshal.AsBytes(doubles.AsSpan()));
                columns[index] = TableColumn.FromDouble(name, doubles, validity);
            }
        }
        return AnalysisTable.FromTableColumns(columns, rowCount);
    }
}
