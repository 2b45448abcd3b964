/*
 * Declares small immutable value types nested in the main window view model, used to carry chart
 * geometry, manual plate-map classifications and export data. They hold no shared state and call
 * no other code; each only stores values, with a few derived members computed from those values.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using OpenCvSharp;
using OpenCvColor = OpenCvSharp.Scalar;
using OpenCvPoint = OpenCvSharp.Point;
namespace Talbevia.Avalonia.ViewModels
{
    public sealed partial class MainWindowViewModel : ObservableObject
    {
        private sealed partial record PlateMapMemoryManualClass
        {
            private string _well, _class, _source;

            /// <summary>
            /// Well and Class start empty and Source starts as "manual", so an object initializer
            /// that leaves Source unset still records a manual origin.
            /// </summary>
            public PlateMapMemoryManualClass()
            {
                _well = string.Empty;
                _class = string.Empty;
                _source = "manual";
            }
            public string Well
            {
                get => _well;
                init => _well = value;
            }
            public string Class
            {
                get => _class;
                init => _class = value;
            }
            public string Source
            {
                get => _source;
                init => _source = value;
            }
        }
        /// <summary>
        /// Right and Bottom are derived on each read: Left 10 and Width 30 give Right 40.
        /// </summary>
        private readonly record struct SvgRect(double Left, double Top, double Width, double Height)
        {
            public double Right => Left + Width;
            public double Bottom => Top + Height;
        }
        private readonly record struct ChartPoint(double X, double Y);
        private readonly record struct ChartBounds(double XMinimum, double XMaximum, double YMinimum, double YMaximum);
        /// <summary>
        /// Keeps the transformed coordinates together with the scatter point they came from, so
        /// that point stays reachable after the transform.
        /// </summary>
        private readonly record struct TransformedChartPoint(ChartPoint Point, ScatterPlotPoint Source);
        private readonly record struct PixelPointExport(int X, int Y);
        private readonly record struct HistogramBinExport(double Left, double Right, int Count);
        private sealed partial record DoseResponsePlotExportData(
            IReadOnlyList<DoseResponseObservedPoint> Observed,
            IReadOnlyList<DoseResponseCurvePoint> Curve,
            double XMinimum,
            double XMaximum,
            double YMinimum,
            double YMaximum)
        {
            /// <summary>
            /// True when either list has at least one entry; the four axis limits play no part in
            /// it.
            /// </summary>
            public bool HasData => Observed.Count > 0 || Curve.Count > 0;
        }
    }
}
