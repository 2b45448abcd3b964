/*
 * Pairs a column with its position for display, so position 3 and column "Area" show as "3. Area".
 */
namespace Talbevia.Avalonia.ViewModels;

public sealed class MlClassCompleteSelectedColumnViewModel
{
    public MlClassCompleteSelectedColumnViewModel(int position, string column)
    {
        Position = position;
        Column = column;
    }

    public int Position { get; }

    public string Column { get; }

    public string Display => $"{Position:N0}. {Column}";
}
