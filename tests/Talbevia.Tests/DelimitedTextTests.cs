/*
 * Checks the feature-table loader against small files written to fresh temporary folders: quoted
 * fields, blank and repeated headers, a tab-delimited file with a row limit, and a file with no
 * header line. Each test writes its text with WriteTemp, loads it through FeatureTableLoader, then
 * asserts on the resulting table and, in one case, on the load metrics.
 */
using Talbevia.Core.Services;
using Xunit;

namespace Talbevia.Tests;

public sealed class DelimitedTextTests
{
    private static string WriteTemp(string text)
    {
        // Each call gets its own new temporary folder, so no two tests share or overwrite a file.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cells.csv");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task FeatureTable_QuotedFields_BlankAndRepeatedHeaders()
    {
        // The text opens with a byte-order mark, leaves the second header blank, repeats Name in
        // another case, quotes a field holding a comma and doubled quotes, and ends with a
        // one-field line.
        var path = WriteTemp("\uFEFFWell,,Name,name\r\nA01,\"x, \"\"y\"\"\",1,2\r\n\r\nB02\r\n");

        var result = await new FeatureTableLoader().LoadWithMetricsAsync(path, maxRows: null, TestContext.Current.CancellationToken);

        var table = result.Table;
        // The blank header is named from its position, Column2, and name gets a _2 suffix because
        // it differs from Name only in case.
        Assert.Equal(["Well", "Column2", "Name", "name_2"], table.Columns);
        Assert.Equal(2, table.RowCount); // the empty line is not a row
        Assert.Equal("x, \"y\"", table.GetString(0, 1));
        Assert.Null(table.GetString(1, 2)); // short row padded with missing cells
        Assert.Equal(',', result.Metrics.Delimiter);
        Assert.True(result.Metrics.UsedTextFallback); // the quoted line went through the text parser
    }

    [Fact]
    public async Task FeatureTable_TabDelimited_RowLimitAndDefaultExclusions()
    {
        var path = WriteTemp("WELL LABEL\tHIST bin\tNUCLEI AREA WVH\nA01\t1\t10.5\nA02\t2\t11\nA03\t3\t12\n");

        var table = await new FeatureTableLoader().LoadAsync(path, maxRows: 2, TestContext.Current.CancellationToken);

        // HIST bin is absent from the loaded columns, and maxRows 2 stops before the A03 line.
        Assert.Equal(["WELL LABEL", "NUCLEI AREA WVH"], table.Columns);
        Assert.Equal(2, table.RowCount);
        Assert.True(table.TryGetDouble(1, "NUCLEI AREA WVH", out var area) && area == 11);
    }

    [Fact]
    public async Task FeatureTable_WithoutHeaderLine_IsRejected()
    {
        // An empty file has no header line, so the loader must throw InvalidDataException instead
        // of returning an empty table.
        var path = WriteTemp(string.Empty);

        await Assert.ThrowsAsync<InvalidDataException>(() => new FeatureTableLoader().LoadAsync(path, TestContext.Current.CancellationToken));
    }
}
