using Avalonia;
using Avalonia.Media;

namespace Talbevia.Avalonia.Controls;

/// <summary>
/// Text drawing shared by the stacked bar charts.
/// </summary>
internal static class ChartText
{
    public static void Draw(DrawingContext context, string text, Point origin, IBrush brush, Typeface typeface, double size, bool centered = false)
    {
        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            size,
            brush);

        var point = centered
            ? new Point(origin.X - formatted.Width / 2, origin.Y - formatted.Height / 2)
            : origin;

        context.DrawText(formatted, point);
    }

    /// <summary>
    /// Cuts a label to the given length with an ellipsis.
    /// </summary>
    public static string Trim(string text, int length) =>
        text.Length <= length ? text : text[..(length - 1)] + "…";
}
