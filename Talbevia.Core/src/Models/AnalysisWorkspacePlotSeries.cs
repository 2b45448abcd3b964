/*
 * Immutable named series that groups plot points under one label; its point list defaults to
 * empty.
 */
using System.Collections.Generic;

namespace Talbevia.Core.Models;

public sealed record AnalysisWorkspacePlotSeries
{
    public string Label { get; init; } = string.Empty;
    public IReadOnlyList<AnalysisWorkspacePlotPoint> Points { get; init; } = [];
}
