/*
 * Copies a diagnostic's code and message into read-only properties once, at construction, so the
 * view binds to fixed strings.
 */
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

/// <summary>Presentation wrapper for a structured aggregation-preview diagnostic.</summary>
public sealed class AggregationDiagnosticViewModel
{
    public AggregationDiagnosticViewModel(AggregationDiagnostic diagnostic)
    {
        Code = diagnostic.Code;
        Message = diagnostic.Message;
    }

    public string Code { get; }
    public string Message { get; }
}
