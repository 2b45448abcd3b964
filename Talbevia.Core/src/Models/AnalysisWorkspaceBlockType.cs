/*
 * Distinguishes plot blocks from text blocks in an analysis workspace.
 */
using System.Collections.Immutable;

namespace Talbevia.Core.Models;

public enum AnalysisWorkspaceBlockType
{
    Plot = 0,
    Text = 1
}
