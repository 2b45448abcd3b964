/*
 * Private helper types for the main window view model: a small 24-bit BMP raster canvas,
 * accumulators that tally cells, and records that carry load results. BmpCanvas keeps pixels
 * top-down in blue-green-red byte order, draws rectangles, circles and lines into that buffer, and
 * flips the row order only when Save writes the file. Each accumulator is filled through repeated
 * Add calls and then read through its count properties, ToViewModel or BuildFieldStats. The
 * accumulators group cells per well, population class, density field or threshold group.
 */
using Avalonia.Media;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private sealed partial record DoseResponsePlotExportData
    {
        /// <summary>
        /// One shared instance with empty observed-point and curve-point arrays, returned on every
        /// access to Empty.
        /// </summary>
        public static DoseResponsePlotExportData Empty { get; } = new(
            Array.Empty<DoseResponseObservedPoint>(),
            Array.Empty<DoseResponseCurvePoint>(),
            0,
            1,
            0,
            1);
    }

    /// <summary>
    /// Right and Bottom are exclusive edges. For Left 10 and Width 5, Right is 15, and
    /// DrawRectangle fills x from 10 to 14.
    /// </summary>
    private readonly record struct PixelRect(int Left, int Top, int Width, int Height)
    {
        public int Left { get; init; } = Left;
        public int Top { get; init; } = Top;
        public int Width { get; init; } = Width;
        public int Height { get; init; } = Height;

        public int Right => Left + Width;
        public int Bottom => Top + Height;
    }

    private sealed class BmpCanvas
    {
        /// <summary>
        /// Three bytes per pixel in row-major order, top row first, with no row padding. Save adds
        /// the padding that BMP rows need.
        /// </summary>
        private readonly byte[] _pixels;

        public BmpCanvas(int width, int height, Color background)
        {
            Width = width;
            Height = height;
            // The buffer is sized exactly; the constructor fills it with the background colour, so
            // every pixel starts set.
            _pixels = new byte[width * height * 3];
            DrawRectangle(new PixelRect(0, 0, width, height), background);
        }

        public int Width { get; }

        public int Height { get; }

        public void DrawRectangle(PixelRect rect, Color color)
        {
            // Clamping keeps the loops on the canvas. With Left -5 and Width 20 on a 10-pixel-wide
            // canvas, left becomes 0 and right becomes 10 (15 clamped). A rectangle wholly off the
            // canvas draws nothing.
            int left = Math.Clamp(rect.Left, 0, Width);
            int right = Math.Clamp(rect.Right, 0, Width);
            int top = Math.Clamp(rect.Top, 0, Height);
            int bottom = Math.Clamp(rect.Bottom, 0, Height);
            for (int y = top; y < bottom; y++)
            {
                for (int x = left; x < right; x++)
                {
                    SetPixel(x, y, color);
                }
            }
        }

        /// <summary>
        /// The edges run through Right and Bottom themselves, so the outline sits one pixel past
        /// the area DrawRectangle fills. Any off-canvas points are dropped by SetPixel.
        /// </summary>
        public void DrawRectangleOutline(PixelRect rect, Color color)
        {
            DrawLine(rect.Left, rect.Top, rect.Right, rect.Top, color);
            DrawLine(rect.Right, rect.Top, rect.Right, rect.Bottom, color);
            DrawLine(rect.Right, rect.Bottom, rect.Left, rect.Bottom, color);
            DrawLine(rect.Left, rect.Bottom, rect.Left, rect.Top, color);
        }

        /// <summary>
        /// Scans the bounding square and sets each pixel whose squared distance from the centre is
        /// at most radius squared. A radius of 0 sets only the centre; a negative radius makes the
        /// loops empty.
        /// </summary>
        public void DrawCircle(int centerX, int centerY, int radius, Color color)
        {
            int radiusSquared = radius * radius;
            for (int y = centerY - radius; y <= centerY + radius; y++)
            {
                for (int x = centerX - radius; x <= centerX + radius; x++)
                {
                    int dx = x - centerX;
                    int dy = y - centerY;
                    if (dx * dx + dy * dy <= radiusSquared)
                    {
                        SetPixel(x, y, color);
                    }
                }
            }
        }

        /// <summary>
        /// Integer Bresenham line for all directions, drawing both endpoints. For (0,0) to (3,1):
        /// deltaX is 3, deltaY is -1 and error starts at 2. The plotted points are (0,0), (1,0),
        /// (2,1) and (3,1).
        /// </summary>
        public void DrawLine(int x0, int y0, int x1, int y1, Color color)
        {
            int deltaX = Math.Abs(x1 - x0);
            int stepX = x0 < x1 ? 1 : -1;
            int deltaY = -Math.Abs(y1 - y0);
            int stepY = y0 < y1 ? 1 : -1;
            int error = deltaX + deltaY;

            while (true)
            {
                SetPixel(x0, y0, color);
                if (x0 == x1 && y0 == y1)
                {
                    break;
                }

                // Both tests can pass in one pass of the loop, which gives a diagonal step. The
                // loop ends only when x0 and y0 both equal the endpoint.
                int doubledError = 2 * error;
                if (doubledError >= deltaY)
                {
                    error += deltaY;
                    x0 += stepX;
                }

                if (doubledError <= deltaX)
                {
                    error += deltaX;
                    y0 += stepY;
                }
            }
        }

        public void Save(string path)
        {
            // BMP rows must be a multiple of 4 bytes. A width of 5 gives 15 bytes, rounded up to
            // 16, so each row gets 1 padding byte.
            int rowStride = (Width * 3 + 3) / 4 * 4;
            int imageSize = rowStride * Height;
            using FileStream stream = File.Create(path);
            using BinaryWriter writer = new(stream);

            // The 14-byte file header starts with the BMP signature bytes. BinaryWriter writes
            // integers little-endian, as the format requires.
            writer.Write((byte)66);
            writer.Write((byte)77);
            // Total file size: the 54 header bytes plus the padded pixel data.
            writer.Write(54 + imageSize);
            writer.Write((short)0);
            writer.Write((short)0);
            // Pixel data begins at offset 54, right after the 14-byte file header and the 40-byte
            // info header written next.
            writer.Write(54);
            writer.Write(40);
            writer.Write(Width);
            // A positive height marks the rows as stored bottom-up, which is why the loop below
            // starts at the last row.
            writer.Write(Height);
            // One colour plane, 24 bits per pixel, 0 for no compression, then the padded image
            // size.
            writer.Write((short)1);
            writer.Write((short)24);
            writer.Write(0);
            writer.Write(imageSize);
            // Horizontal and vertical resolution in pixels per metre, followed by zero palette
            // counts.
            writer.Write(2835);
            writer.Write(2835);
            writer.Write(0);
            writer.Write(0);

            byte[] rowPadding = new byte[rowStride - Width * 3];
            // Writes rows from the bottom up to match the positive height, appending the padding
            // after each row.
            for (int y = Height - 1; y >= 0; y--)
            {
                int rowStart = y * Width * 3;
                writer.Write(_pixels, rowStart, Width * 3);
                writer.Write(rowPadding);
            }
        }

        /// <summary>
        /// Silently ignores coordinates off the canvas, so callers may pass points past the edges.
        /// </summary>
        private void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || x >= Width || y < 0 || y >= Height)
            {
                return;
            }

            int offset = (y * Width + x) * 3;
            _pixels[offset] = color.B;
            _pixels[offset + 1] = color.G;
            _pixels[offset + 2] = color.R;
        }
    }

    private sealed class ThresholdWellAccumulator(string well)
    {
        public string Well { get; } = well;
        public int TotalCells { get; private set; }
        public int PositiveCells { get; private set; }

        public void Add(bool isPositive)
        {
            TotalCells++;
            if (isPositive)
            {
                PositiveCells++;
            }
        }
    }

    private sealed class PopulationClassAccumulator(string className)
    {
        public string ClassName { get; } = className;

        /// <summary>
        /// Keys are case-insensitive, so "Live" and "live " land in the same entry. The spelling
        /// seen first is kept as the key.
        /// </summary>
        public Dictionary<string, int> Counts { get; } = new(StringComparer.OrdinalIgnoreCase);

        public int TotalCells { get; private set; }

        public void Add(string? label)
        {
            // Null or blank labels count as "Unknown", so they merge with any explicit "Unknown"
            // label.
            string normalized = string.IsNullOrWhiteSpace(label) ? "Unknown" : label.Trim();
            Counts[normalized] = Counts.TryGetValue(normalized, out int current)
                ? current + 1
                : 1;
            TotalCells++;
        }

        public PopulationClassBarViewModel ToViewModel(IReadOnlyDictionary<string, Color> colors)
        {
            // Segments sort by rank first: "Debris" (0), ordinary labels (10), "Healthy" (90),
            // then the catch-all labels (99). Labels of equal rank sort alphabetically. Each
            // segment receives TotalCells as its denominator.
            PopulationSegmentViewModel[] segments = Counts
                .OrderBy(item => SegmentOrder(item.Key))
                .ThenBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item =>
                {
                    // Labels with no entry in colors get a palette colour from the label's hash.
                    // .NET randomizes string hashes per process, so that colour holds within a run
                    // but can change between runs.
                    Color color = colors.TryGetValue(item.Key, out Color explicitColor)
                        ? explicitColor
                        : PopulationPalette(item.Key.GetHashCode());

                    return new PopulationSegmentViewModel(
                        item.Key,
                        item.Value,
                        TotalCells,
                        color);
                })
                .ToArray();

            return new PopulationClassBarViewModel(ClassName, TotalCells, segments);
        }

        private static int SegmentOrder(string label)
        {
            if (string.Equals(label, "Debris", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (string.Equals(label, "Healthy", StringComparison.OrdinalIgnoreCase))
            {
                return 90;
            }

            return string.Equals(label, "Other", StringComparison.OrdinalIgnoreCase)
                || string.Equals(label, "Unknown", StringComparison.OrdinalIgnoreCase)
                || string.Equals(label, "Ungated", StringComparison.OrdinalIgnoreCase)
                ? 99
                : 10;
        }
    }

    private sealed class DensityAccumulator
    {
        /// <summary>
        /// Cell count per field of view, matched case-insensitively, for one well.
        /// </summary>
        private readonly Dictionary<string, int> _fieldCellCounts = new(StringComparer.OrdinalIgnoreCase);

        public DensityAccumulator(string well)
        {
            Well = well;
        }

        public string Well { get; }

        public int TotalCells { get; private set; }

        public int FieldCount => _fieldCellCounts.Count;

        /// <summary>
        /// Each read copies the values into a new array, in dictionary enumeration order.
        /// </summary>
        public IReadOnlyList<int> FieldCellCounts => _fieldCellCounts.Values.ToArray();

        public void Add(string fieldOfView, int? reportedCellCount = null)
        {
            string normalizedField = NormalizeFieldKey(fieldOfView);
            if (reportedCellCount.HasValue)
            {
                // A reported count replaces one-per-call counting for that field. Negative reports
                // count as 0.
                int normalizedCellCount = Math.Max(0, reportedCellCount.Value);
                // Repeated reports for a field keep the largest one, and TotalCells moves by the
                // difference. Reports of 40, then 55, then 30 leave the field and total at 55.
                if (_fieldCellCounts.TryGetValue(normalizedField, out int current))
                {
                    if (normalizedCellCount > current)
                    {
                        TotalCells += normalizedCellCount - current;
                        _fieldCellCounts[normalizedField] = normalizedCellCount;
                    }

                    return;
                }

                _fieldCellCounts[normalizedField] = normalizedCellCount;
                TotalCells += normalizedCellCount;
                return;
            }

            // With no reported count, each call adds one cell to the field and one to the total.
            TotalCells++;
            _fieldCellCounts[normalizedField] = _fieldCellCounts.TryGetValue(normalizedField, out int existing)
                ? existing + 1
                : 1;
        }

        public string CategorizeField(string fieldOfView, int? minimum, int? maximum)
        {
            // A field that was never added reports "No cells" instead of a density category.
            if (!_fieldCellCounts.TryGetValue(NormalizeFieldKey(fieldOfView), out int cellCount))
            {
                return "No cells";
            }

            return CategorizeDensity(cellCount, minimum, maximum);
        }

        public DensityFieldStats BuildFieldStats(int? minimum, int? maximum)
        {
            int below = 0;
            int above = 0;
            int acceptable = 0;
            // A null bound is not checked. The minimum is tested first, so a count below the
            // minimum is never also counted above the maximum.
            foreach (int cellCount in _fieldCellCounts.Values)
            {
                if (minimum.HasValue && cellCount < minimum.Value)
                {
                    below++;
                    continue;
                }

                if (maximum.HasValue && cellCount > maximum.Value)
                {
                    above++;
                    continue;
                }

                acceptable++;
            }

            // With minimum 10 and maximum 100: counts [5, 8] give "Sparse" and [500] gives
            // "Dense". Counts [5, 50] and [5, 50, 500] both give "Mixed". "Sparse" and "Dense"
            // need every field outside the bounds on one side.
            string category = _fieldCellCounts.Count == 0
                ? "NoData"
                : below > 0 && above > 0
                    ? "Mixed"
                    : below > 0 && acceptable == 0
                        ? "Sparse"
                        : above > 0 && acceptable == 0
                            ? "Dense"
                            : below > 0 || above > 0
                                ? "Mixed"
                                : "Acceptable";

            return new DensityFieldStats(_fieldCellCounts.Count, acceptable, below, above, category);
        }

        private static string NormalizeFieldKey(string? fieldOfView)
        {
            // Rows with no field of view share the single bucket "All".
            return string.IsNullOrWhiteSpace(fieldOfView) ? "All" : fieldOfView!;
        }
    }

    private sealed class DensityGroupAccumulator
    {
        /// <summary>
        /// All three categories are preset, so ToViewModel always has a value for each.
        /// </summary>
        private readonly Dictionary<string, int> _counts = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Sparse"] = 0,
            ["Normal"] = 0,
            ["Dense"] = 0,
        };

        public DensityGroupAccumulator(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public int TotalCells { get; private set; }

        public void Add(string category, int cellCount = 1)
        {
            // The match is exact and case-sensitive. "sparse", "Mixed" or "No cells" all count as
            // "Normal".
            string normalized = category switch
            {
                "Sparse" => "Sparse",
                "Dense" => "Dense",
                _ => "Normal",
            };
            // Negative counts add nothing.
            int normalizedCellCount = Math.Max(0, cellCount);
            _counts[normalized] += normalizedCellCount;
            TotalCells += normalizedCellCount;
        }

        public DensityGroupBarViewModel ToViewModel()
        {
            // Segments always come in the fixed order Sparse, Normal, Dense, each measured against
            // the same TotalCells.
            DensityGroupSegmentViewModel[] segments = new[] { "Sparse", "Normal", "Dense" }
                .Select(category =>
                    new DensityGroupSegmentViewModel(
                        category,
                        _counts.TryGetValue(category, out int count) ? count : 0,
                        TotalCells,
                        DensityGroupSegmentViewModel.ColorFor(category)))
                .ToArray();
            return new DensityGroupBarViewModel(Name, TotalCells, segments);
        }
    }

    private sealed class ThresholdGroupAccumulator(string name)
    {
        private readonly List<double> _values = [];

        public string Name { get; } = name;

        /// <summary>
        /// Returns the internal list itself, so it reflects later Add calls.
        /// </summary>
        public IReadOnlyList<double> Values => _values;

        public int TotalCells { get; private set; }

        public int PositiveCells { get; private set; }

        public void Add(double value, bool isPositive)
        {
            // Every value is kept, along with running totals of all cells and positive cells.
            _values.Add(value);
            TotalCells++;
            if (isPositive)
            {
                PositiveCells++;
            }
        }
    }

    private sealed record PopulationGateSourceContract(
        string Key,
        string Label,
        string SourceColumn,
        string SourceValue,
        string OutsideLabel);

    /// <summary>
    /// Bundles a loaded profile and table with a cache-hit flag and the cache writes still to be
    /// done.
    /// </summary>
    private sealed record FeaturePreviewLoadResult(
        FeatureTableProfile Profile,
        AnalysisTable Table,
        bool CacheHit,
        IReadOnlyList<PendingPreviewCacheWrite> PendingCacheWrites);

    private sealed partial record PendingPreviewCacheWrite(string CacheKey, AnalysisTable Table);
}
