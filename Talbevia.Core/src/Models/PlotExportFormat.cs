/*
 * Plot export formats: CSV data, SVG vector or bitmap image.
 */
namespace Talbevia.Core.Models;

public enum PlotExportFormat
{
    Csv = 0,
    Svg = 1,
    Bitmap = 2
}
