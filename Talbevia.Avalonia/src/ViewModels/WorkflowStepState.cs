/*
 * Five workflow step states, numbered 0 to 4 in declaration order.
 */
namespace Talbevia.Avalonia.ViewModels;

public enum WorkflowStepState
{
    Waiting,
    Active,
    Done,
    Warning,
    Error
}
