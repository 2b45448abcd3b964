/*
 * Draws a scatter plot of `Points` and lets the user zoom with the wheel and draw, reshape or move
 * a rectangle or polygon gate. Each point goes through `BuildTransformedPoints`, which applies an
 * optional log10 transform and flags whether it lies in the rectangle gate. `GetViewBounds` then
 * fits or recalls the visible range, and `ToScreen` maps the point into the plot rectangle.
 * Pointer input travels back the other way through `TryFromScreen`, using the plot rectangle and
 * view bounds saved by the last `Render`, so hit-testing and gestures depend on a prior render.
 * Pointer press picks one gesture mode, moves update a preview and release clears the mode and
 * raises events. The control never writes the gate properties itself; it only reports a new
 * rectangle or polygon through `GateBoundsChanged` or `PolygonGateChanged`.
 */
using Talbevia.Avalonia.ViewModels;
using Talbevia.Core.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System.Collections.Specialized;
using System.Globalization;

namespace Talbevia.Avalonia.Controls;

public sealed class ScatterPlotControl : Control
{
    /// <summary>
    /// Margins between the control's bounds and the plotting rectangle. The left and bottom insets
    /// are larger because `Render` draws tick labels and axis titles in that space.
    /// </summary>
    private const double PlotLeftInset = 64.0;
    private const double PlotTopInset = 12.0;
    private const double PlotRightInset = 12.0;
    private const double PlotBottomInset = 42.0;
    /// <summary>
    /// Fraction of each data span added on both sides when auto-fitting. For example, an X range of
    /// 0..4 gets 0.1 of padding and is shown as -0.1..4.1.
    /// </summary>
    private const double AutoFitDataPaddingFraction = 0.025;

    /// <summary>
    /// Screen-space trail of a freehand polygon drag. `AddPolygonDragPoint` thins it while the
    /// pointer moves, and it is simplified and converted to data coordinates on release.
    /// </summary>
    private readonly List<Point> _polygonDragPoints = new();
    /// <summary>
    /// Screen-space vertices of a polygon being built one click at a time. While this list is
    /// non-empty, gate moves are refused, the pointer shows a rubber-band preview, and a press
    /// outside the plot finishes the polygon.
    /// </summary>
    private readonly List<Point> _clickPolygonPoints = new();

    /// <summary>
    /// Source data for the plot. If the collection raises change notifications, each change
    /// discards the current view bounds so the plot re-fits.
    /// </summary>
    public static readonly StyledProperty<IEnumerable<ScatterPlotPoint>?> PointsProperty =
        AvaloniaProperty.Register<ScatterPlotControl, IEnumerable<ScatterPlotPoint>?>(nameof(Points));

    /// <summary>
    /// Points drawn again as rings on top of the plot. They pass through the same log10 filter as
    /// the main points.
    /// </summary>
    public static readonly StyledProperty<IEnumerable<ScatterPlotPoint>?> HighlightedPointsProperty =
        AvaloniaProperty.Register<ScatterPlotControl, IEnumerable<ScatterPlotPoint>?>(nameof(HighlightedPoints));

    /// <summary>
    /// Vertices of the polygon gate, in plotted coordinates (log10 values when `UseLog10` is set),
    /// which is the same space that `PolygonGateChanged` reports.
    /// </summary>
    public static readonly StyledProperty<IEnumerable<PopulationGatePoint>?> PolygonPointsProperty =
        AvaloniaProperty.Register<ScatterPlotControl, IEnumerable<PopulationGatePoint>?>(nameof(PolygonPoints));

    /// <summary>
    /// Extra gates drawn under the editable one. Each carries its own log10 flag and is converted
    /// into this control's scale before drawing.
    /// </summary>
    public static readonly StyledProperty<IEnumerable<ScatterGateOverlayViewModel>?> OverlayGatesProperty =
        AvaloniaProperty.Register<ScatterPlotControl, IEnumerable<ScatterGateOverlayViewModel>?>(nameof(OverlayGates));

    /// <summary>
    /// Chooses which gate kind is drawn and edited: the rectangle from the four bound properties,
    /// or the polygon from `PolygonPoints`.
    /// </summary>
    public static readonly StyledProperty<PopulationGateShape> GateShapeProperty =
        AvaloniaProperty.Register<ScatterPlotControl, PopulationGateShape>(nameof(GateShape), PopulationGateShape.Rectangle);

    /// <summary>
    /// The four bound properties are the rectangle gate in plotted coordinates.
    /// `BuildTransformedPoints` compares transformed values against them inclusively to decide each
    /// point's included colour.
    /// </summary>
    public static readonly StyledProperty<double> XMinimumProperty =
        AvaloniaProperty.Register<ScatterPlotControl, double>(nameof(XMinimum), 0);

    public static readonly StyledProperty<double> XMaximumProperty =
        AvaloniaProperty.Register<ScatterPlotControl, double>(nameof(XMaximum), 1);

    public static readonly StyledProperty<double> YMinimumProperty =
        AvaloniaProperty.Register<ScatterPlotControl, double>(nameof(YMinimum), 0);

    public static readonly StyledProperty<double> YMaximumProperty =
        AvaloniaProperty.Register<ScatterPlotControl, double>(nameof(YMaximum), 1);

    /// <summary>
    /// When set, points with a non-positive X or Y are dropped and axis labels show 10 raised to
    /// the plotted value. Changing it discards the view bounds because the coordinate space
    /// changes.
    /// </summary>
    public static readonly StyledProperty<bool> UseLog10Property =
        AvaloniaProperty.Register<ScatterPlotControl, bool>(nameof(UseLog10), true);

    public static readonly StyledProperty<double> PointOpacityProperty =
        AvaloniaProperty.Register<ScatterPlotControl, double>(nameof(PointOpacity), 0.55);

    /// <summary>
    /// `Render` clamps the drawn radius to 1..6, but hit-testing uses the raw value to size the
    /// pick radius.
    /// </summary>
    public static readonly StyledProperty<double> PointRadiusProperty =
        AvaloniaProperty.Register<ScatterPlotControl, double>(nameof(PointRadius), 2.2);

    /// <summary>
    /// While true, `GetViewBounds` refits to the data on every call. Wheel zoom turns it off so the
    /// zoomed range sticks.
    /// </summary>
    public static readonly StyledProperty<bool> AutoFitProperty =
        AvaloniaProperty.Register<ScatterPlotControl, bool>(nameof(AutoFit), true);

    public static readonly StyledProperty<string?> XAxisTitleProperty =
        AvaloniaProperty.Register<ScatterPlotControl, string?>(nameof(XAxisTitle), "X axis");

    public static readonly StyledProperty<string?> YAxisTitleProperty =
        AvaloniaProperty.Register<ScatterPlotControl, string?>(nameof(YAxisTitle), "Y axis");

    /// <summary>
    /// These four fields hold the collection currently subscribed for each list property, so the
    /// old handler can be detached when the property is replaced.
    /// </summary>
    private INotifyCollectionChanged? _collectionChanged;
    private INotifyCollectionChanged? _highlightCollectionChanged;
    private INotifyCollectionChanged? _polygonCollectionChanged;
    private INotifyCollectionChanged? _overlayCollectionChanged;
    /// <summary>
    /// Plot rectangle from the most recent `Render`. Pointer handlers use it for hit tests,
    /// clamping and coordinate conversion. Until the first render it is an empty default rectangle,
    /// so presses are ignored.
    /// </summary>
    private Rect _lastPlotRect;
    /// <summary>
    /// View bounds actually used by the last render. It is null when nothing was plottable or after
    /// data or scale changes, and `TryGetCurrentViewBounds` prefers it so gestures map through the
    /// view the user sees.
    /// </summary>
    private DataBounds? _lastRenderedViewBounds;
    /// <summary>
    /// Zoomed bounds, or the last auto-fit result that `GetViewBounds` stores. It is only returned
    /// while `AutoFit` is false.
    /// </summary>
    private DataBounds? _viewBounds;
    /// <summary>
    /// Start and current screen positions of a freehand or rectangle drag. Both are non-null only
    /// between press and release of that gesture.
    /// </summary>
    private Point? _dragStart;
    private Point? _dragCurrent;
    /// <summary>
    /// Pointer position shown as the trailing rubber-band end of an unfinished click polygon. It is
    /// null when the pointer leaves the plot.
    /// </summary>
    private Point? _clickPolygonPreviewPoint;
    /// <summary>
    /// Index of the polygon vertex being dragged, with a working copy of the vertices.
    /// `PolygonPoints` stays untouched until release reports the copy.
    /// </summary>
    private int? _draggedPolygonHandleIndex;
    private PopulationGatePoint[]? _handleDragPreviewPoints;
    /// <summary>
    /// State of a whole-gate move: the drag start and the preview result, which is a rectangle or a
    /// moved vertex array depending on the gate shape.
    /// </summary>
    private GateMoveDrag? _gateMoveDrag;
    private DataRectangle? _gateMovePreviewRectangle;
    private PopulationGatePoint[]? _gateMovePreviewPoints;
    /// <summary>
    /// Last point reported through `PointHovered`, kept so the event fires only when the hovered
    /// point changes.
    /// </summary>
    private ScatterPlotPoint? _hoveredPoint;

    static ScatterPlotControl()
    {
        // Any change to these properties schedules a redraw, so only the subscription and bounds
        // bookkeeping is needed in `OnPropertyChanged`.
        AffectsRender<ScatterPlotControl>(
            PointsProperty,
            HighlightedPointsProperty,
            PolygonPointsProperty,
            OverlayGatesProperty,
            GateShapeProperty,
            XMinimumProperty,
            XMaximumProperty,
            YMinimumProperty,
            YMaximumProperty,
            UseLog10Property,
            PointOpacityProperty,
            PointRadiusProperty,
            AutoFitProperty,
            XAxisTitleProperty,
            YAxisTitleProperty);
    }

    /// <summary>
    /// Gate events carry plotted-space coordinates. The point events carry the original source
    /// point, not the transformed one.
    /// </summary>
    public event EventHandler<GateBoundsChangedEventArgs>? GateBoundsChanged;
    public event EventHandler<PolygonGateChangedEventArgs>? PolygonGateChanged;
    public event EventHandler<ScatterPlotPointHoveredEventArgs>? PointHovered;
    public event EventHandler<ScatterPlotPointClickedEventArgs>? PointClicked;

    public IEnumerable<ScatterPlotPoint>? Points
    {
        get => GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public IEnumerable<ScatterPlotPoint>? HighlightedPoints
    {
        get => GetValue(HighlightedPointsProperty);
        set => SetValue(HighlightedPointsProperty, value);
    }

    public IEnumerable<PopulationGatePoint>? PolygonPoints
    {
        get => GetValue(PolygonPointsProperty);
        set => SetValue(PolygonPointsProperty, value);
    }

    public IEnumerable<ScatterGateOverlayViewModel>? OverlayGates
    {
        get => GetValue(OverlayGatesProperty);
        set => SetValue(OverlayGatesProperty, value);
    }

    public PopulationGateShape GateShape
    {
        get => GetValue(GateShapeProperty);
        set => SetValue(GateShapeProperty, value);
    }

    public double XMinimum
    {
        get => GetValue(XMinimumProperty);
        set => SetValue(XMinimumProperty, value);
    }

    public double XMaximum
    {
        get => GetValue(XMaximumProperty);
        set => SetValue(XMaximumProperty, value);
    }

    public double YMinimum
    {
        get => GetValue(YMinimumProperty);
        set => SetValue(YMinimumProperty, value);
    }

    public double YMaximum
    {
        get => GetValue(YMaximumProperty);
        set => SetValue(YMaximumProperty, value);
    }

    public bool UseLog10
    {
        get => GetValue(UseLog10Property);
        set => SetValue(UseLog10Property, value);
    }

    public double PointOpacity
    {
        get => GetValue(PointOpacityProperty);
        set => SetValue(PointOpacityProperty, value);
    }

    public double PointRadius
    {
        get => GetValue(PointRadiusProperty);
        set => SetValue(PointRadiusProperty, value);
    }

    public bool AutoFit
    {
        get => GetValue(AutoFitProperty);
        set => SetValue(AutoFitProperty, value);
    }

    public string? XAxisTitle
    {
        get => GetValue(XAxisTitleProperty);
        set => SetValue(XAxisTitleProperty, value);
    }

    public string? YAxisTitle
    {
        get => GetValue(YAxisTitleProperty);
        set => SetValue(YAxisTitleProperty, value);
    }

    /// <summary>
    /// Drops any zoom and re-enables auto-fit. `SetCurrentValue` changes the value without
    /// replacing a binding on the property.
    /// </summary>
    public void ResetView()
    {
        _viewBounds = null;
        SetCurrentValue(AutoFitProperty, true);
        InvalidateVisual();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // The same swap pattern repeats for each list property: detach from the old collection,
        // attach to the new one if it supports notifications. Only a new `Points` source also
        // clears the bounds, so the view refits to the new data.
        if (change.Property == PointsProperty)
        {
            if (_collectionChanged is not null)
            {
                _collectionChanged.CollectionChanged -= OnPointsCollectionChanged;
            }

            _collectionChanged = change.NewValue as INotifyCollectionChanged;
            if (_collectionChanged is not null)
            {
                _collectionChanged.CollectionChanged += OnPointsCollectionChanged;
            }

            _viewBounds = null;
            _lastRenderedViewBounds = null;
        }
        else if (change.Property == HighlightedPointsProperty)
        {
            if (_highlightCollectionChanged is not null)
            {
                _highlightCollectionChanged.CollectionChanged -= OnHighlightedPointsCollectionChanged;
            }

            _highlightCollectionChanged = change.NewValue as INotifyCollectionChanged;
            if (_highlightCollectionChanged is not null)
            {
                _highlightCollectionChanged.CollectionChanged += OnHighlightedPointsCollectionChanged;
            }
        }
        else if (change.Property == PolygonPointsProperty)
        {
            if (_polygonCollectionChanged is not null)
            {
                _polygonCollectionChanged.CollectionChanged -= OnPolygonPointsCollectionChanged;
            }

            _polygonCollectionChanged = change.NewValue as INotifyCollectionChanged;
            if (_polygonCollectionChanged is not null)
            {
                _polygonCollectionChanged.CollectionChanged += OnPolygonPointsCollectionChanged;
            }
        }
        else if (change.Property == OverlayGatesProperty)
        {
            if (_overlayCollectionChanged is not null)
            {
                _overlayCollectionChanged.CollectionChanged -= OnOverlayGatesCollectionChanged;
            }

            _overlayCollectionChanged = change.NewValue as INotifyCollectionChanged;
            if (_overlayCollectionChanged is not null)
            {
                _overlayCollectionChanged.CollectionChanged += OnOverlayGatesCollectionChanged;
            }
        }
        else if (change.Property == UseLog10Property)
        {
            _viewBounds = null;
            _lastRenderedViewBounds = null;
        }
    }

    /// <summary>
    /// Zooms about the data point under the pointer. For example, with view 0..10 and the pointer
    /// at 5, zooming in by 0.82 gives 0.9..9.1, and zooming out by 1.22 gives -1.1..11.1. Each axis
    /// scales by the same factor.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);

        var pointer = e.GetPosition(this);
        if (!_lastPlotRect.Contains(pointer))
        {
            return;
        }

        // With `AutoFit` on, `GetViewBounds` refits here, so the first zoom starts from the fitted
        // view. Later zooms start from the stored `_viewBounds`.
        var transformedForZoom = BuildTransformedPoints().ToArray();
        if (transformedForZoom.Length == 0)
        {
            return;
        }

        var current = GetViewBounds(transformedForZoom);
        if (!TryFromScreen(pointer, current, _lastPlotRect, out var centerX, out var centerY))
        {
            return;
        }

        var zoomFactor = e.Delta.Y > 0
            ? 0.82
            : 1.22;

        _viewBounds = new DataBounds(
            centerX - (centerX - current.XMinimum) * zoomFactor,
            centerX + (current.XMaximum - centerX) * zoomFactor,
            centerY - (centerY - current.YMinimum) * zoomFactor,
            centerY + (current.YMaximum - centerY) * zoomFactor);
        // Turning auto-fit off makes `GetViewBounds` return the new zoomed bounds instead of
        // refitting.
        SetCurrentValue(AutoFitProperty, false);
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Press handling tries modes in priority order: finishing a click polygon from outside the
    /// plot, grabbing a polygon vertex, grabbing a gate edge to move it, and finally starting a new
    /// freehand or rectangle drag. Only the left button is handled.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        var properties = e.GetCurrentPoint(this).Properties;
        if (!properties.IsLeftButtonPressed)
        {
            return;
        }

        var point = e.GetPosition(this);
        // A click outside the plot while a click polygon has vertices commits that polygon, which
        // is the only press outside the plot that is acted on.
        if (GateShape == PopulationGateShape.Polygon &&
            !_lastPlotRect.Contains(point) &&
            _clickPolygonPoints.Count > 0)
        {
            FinishClickPolygon();
            e.Handled = true;
            return;
        }

        if (!_lastPlotRect.Contains(point))
        {
            return;
        }

        if (GateShape == PopulationGateShape.Polygon &&
            TryFindPolygonHandle(point, out var handleIndex))
        {
            _draggedPolygonHandleIndex = handleIndex;
            // Copies the displayed vertices so the drag edits the copy. Clearing the freehand
            // fields keeps release from also treating this as a new drag.
            _handleDragPreviewPoints = GetDisplayedPolygonPoints().ToArray();
            _dragStart = null;
            _dragCurrent = null;
            _polygonDragPoints.Clear();
            // Capturing the pointer keeps move and release events coming even if the pointer
            // leaves the control mid-gesture.
            e.Pointer.Capture(this);
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (TryCreateGateMoveDrag(point, out var gateMoveDrag))
        {
            _gateMoveDrag = gateMoveDrag;
            _dragStart = null;
            _dragCurrent = null;
            _polygonDragPoints.Clear();
            e.Pointer.Capture(this);
            // Calling with the start point yields a zero offset, which fills the preview right
            // away so `Render` draws the preview rather than the bound gate.
            MoveGatePreview(point);
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // A new drag starts with its first trail point. Whether it becomes a click, a rectangle or
        // a freehand polygon is decided on release from distance and `GateShape`.
        _dragStart = point;
        _dragCurrent = point;
        _polygonDragPoints.Clear();
        _polygonDragPoints.Add(point);
        e.Pointer.Capture(this);
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Move events are dispatched by the active mode: vertex drag, gate move, plain hover, or an
    /// ongoing freehand or rectangle drag.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (_draggedPolygonHandleIndex is not null)
        {
            // Clamping keeps a dragged vertex inside the visible plot area.
            MovePolygonHandlePreview(ClampToRect(e.GetPosition(this), _lastPlotRect));
            e.Handled = true;
            return;
        }

        if (_gateMoveDrag is not null)
        {
            MoveGatePreview(ClampToRect(e.GetPosition(this), _lastPlotRect));
            e.Handled = true;
            return;
        }

        // With no drag active, the pointer only updates the click-polygon rubber band, the move
        // cursor and the hovered point.
        if (_dragStart is null)
        {
            var pointer = e.GetPosition(this);
            if (GateShape == PopulationGateShape.Polygon && _clickPolygonPoints.Count > 0)
            {
                _clickPolygonPreviewPoint = _lastPlotRect.Contains(pointer)
                    ? ClampToRect(pointer, _lastPlotRect)
                    : null;
                InvalidateVisual();
            }

            UpdateGateMoveCursor(pointer);
            UpdateHoveredPoint(pointer);
            return;
        }

        var current = e.GetPosition(this);
        // Clamped so the drag rectangle or trail never extends outside the plot.
        _dragCurrent = ClampToRect(current, _lastPlotRect);
        if (GateShape == PopulationGateShape.Polygon)
        {
            // A freehand drag records a trail point only after the pointer has moved at least 4
            // pixels from the last one kept.
            AddPolygonDragPoint(_dragCurrent.Value);
        }
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Leaving the control clears the move cursor and reports that no point is hovered any more.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        Cursor = null;
        SetHoveredPoint(null);
    }

    /// <summary>
    /// Release commits whichever mode is active, then clears its state and the pointer capture.
    /// Gate results go out only through events; the control's own gate properties are left as they
    /// are.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_draggedPolygonHandleIndex is not null)
        {
            var draggedPolygon = _handleDragPreviewPoints;
            // A polygon is reported only with at least three vertices.
            if (draggedPolygon is not null && draggedPolygon.Length >= 3)
            {
                PolygonGateChanged?.Invoke(
                    this,
                    new PolygonGateChangedEventArgs(draggedPolygon));
            }

            _draggedPolygonHandleIndex = null;
            _handleDragPreviewPoints = null;
            e.Pointer.Capture(null);
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (_gateMoveDrag is not null)
        {
            // The moved polygon wins if present; otherwise the moved rectangle is reported as its
            // four bounds.
            var movedPolygon = _gateMovePreviewPoints;
            if (movedPolygon is not null && movedPolygon.Length >= 3)
            {
                PolygonGateChanged?.Invoke(
                    this,
                    new PolygonGateChangedEventArgs(movedPolygon));
            }
            else if (_gateMovePreviewRectangle is { } previewRectangle)
            {
                GateBoundsChanged?.Invoke(
                    this,
                    new GateBoundsChangedEventArgs(
                        previewRectangle.XMinimum,
                        previewRectangle.XMaximum,
                        previewRectangle.YMinimum,
                        previewRectangle.YMaximum));
            }

            _gateMoveDrag = null;
            _gateMovePreviewRectangle = null;
            _gateMovePreviewPoints = null;
            e.Pointer.Capture(null);
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (_dragStart is null || _dragCurrent is null)
        {
            return;
        }

        var start = _dragStart.Value;
        var end = _dragCurrent.Value;
        _dragStart = null;
        _dragCurrent = null;
        e.Pointer.Capture(null);

        var transformed = BuildTransformedPoints().ToArray();
        // A gesture moving less than 4 pixels on both axes counts as a click. For example, a press
        // at (100,100) and release at (103,98) is a click.
        if (Math.Abs(end.X - start.X) < 4 && Math.Abs(end.Y - start.Y) < 4)
        {
            // In polygon mode a click adds or closes a click-polygon vertex; otherwise it reports
            // the nearest source point within the hit radius, if there is one.
            if (GateShape == PopulationGateShape.Polygon)
            {
                AddClickPolygonPoint(end);
            }
            else
            {
                var nearest = FindNearestSourcePoint(end, transformed);
                if (nearest is not null)
                {
                    PointClicked?.Invoke(this, new ScatterPlotPointClickedEventArgs(nearest));
                }
            }
        }
        else if (transformed.Length == 0)
        {
            // With nothing plotted there is no data mapping, so a drag reports no gate.
        }
        else if (GateShape == PopulationGateShape.Polygon)
        {
            // A freehand polygon replaces any half-built click polygon. The final release point is
            // appended so the trail ends where the pointer stopped.
            _clickPolygonPoints.Clear();
            _clickPolygonPreviewPoint = null;
            AddPolygonDragPoint(ClampToRect(end, _lastPlotRect));

            var viewBoundsForPolygon = GetViewBounds(transformed);
            // The trail is reduced to a few vertices in screen space and then mapped to data
            // coordinates. `TryFromScreen` fails only for a plot rectangle without area, and
            // `Distinct` drops repeated vertices before the three-vertex check.
            var polygonPoints = SimplifyPolygonDragPoints(_polygonDragPoints)
                .Where(point => TryFromScreen(point, viewBoundsForPolygon, _lastPlotRect, out _, out _))
                .Select(point =>
                {
                    TryFromScreen(point, viewBoundsForPolygon, _lastPlotRect, out var x, out var y);
                    return new PopulationGatePoint(x, y);
                })
                .Distinct()
                .ToArray();

            if (polygonPoints.Length >= 3)
            {
                PolygonGateChanged?.Invoke(this, new PolygonGateChangedEventArgs(polygonPoints));
            }
        }
        else
        {
            // A rectangle needs at least 4 pixels of extent on both axes. A wide but flat drag
            // such as 50 by 2 pixels reports nothing. The corners are ordered so the event always
            // gets minimum before maximum.
            var viewBounds = GetViewBounds(transformed);
            if (Math.Abs(end.X - start.X) >= 4 &&
                Math.Abs(end.Y - start.Y) >= 4 &&
                TryFromScreen(start, viewBounds, _lastPlotRect, out var x1, out var y1) &&
                TryFromScreen(end, viewBounds, _lastPlotRect, out var x2, out var y2))
            {
                GateBoundsChanged?.Invoke(
                    this,
                    new GateBoundsChangedEventArgs(
                        Math.Min(x1, x2),
                        Math.Max(x1, x2),
                        Math.Min(y1, y2),
                        Math.Max(y1, y2)));
            }
        }

        // The trail is cleared on every path through this block so the next drag starts empty.
        _polygonDragPoints.Clear();
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Draws in layers: background, grid, points, highlight rings, overlays, the editable gate and
    /// the drag preview, all clipped to the plot. Axes and labels are drawn after the clip so they
    /// can sit in the margins.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var bounds = Bounds;
        // The plot rectangle never drops below 20 by 20 pixels, even in a very small control.
        var plotRect = new Rect(
            PlotLeftInset,
            PlotTopInset,
            Math.Max(20, bounds.Width - PlotLeftInset - PlotRightInset),
            Math.Max(20, bounds.Height - PlotTopInset - PlotBottomInset));
        // Saved for the pointer handlers, which run between renders.
        _lastPlotRect = plotRect;

        var panelBrush = new SolidColorBrush(Color.Parse("#303942"));
        var gridPen = new Pen(new SolidColorBrush(Color.Parse("#62707B")), 1);
        var axisPen = new Pen(new SolidColorBrush(Color.Parse("#D6DCE3")), 1);
        var gatePen = new Pen(new SolidColorBrush(Color.Parse("#62C7B4")), 2);
        var highlightPen = new Pen(new SolidColorBrush(Color.Parse("#F3F5F7")), 2.5);
        var shadowPen = new Pen(new SolidColorBrush(Color.Parse("#F3F5F7")), 1);
        var gateFill = new SolidColorBrush(Color.FromArgb(36, 243, 245, 247));
        var includedBrush = BrushWithOpacity("#64A7FF", PointOpacity);
        var excludedBrush = BrushWithOpacity("#E3B84F", PointOpacity);
        var textBrush = new SolidColorBrush(Color.Parse("#F3F5F7"));
        var axisTextBrush = new SolidColorBrush(Color.Parse("#AAB4BE"));
        var typeface = new Typeface("Inter");

        context.DrawRectangle(panelBrush, null, plotRect);

        // Four equal divisions give five grid lines on each axis, matching the five tick labels
        // drawn later.
        for (var tick = 0; tick <= 4; tick++)
        {
            var x = plotRect.Left + plotRect.Width * tick / 4.0;
            var y = plotRect.Top + plotRect.Height * tick / 4.0;
            context.DrawLine(gridPen, new Point(x, plotRect.Top), new Point(x, plotRect.Bottom));
            context.DrawLine(gridPen, new Point(plotRect.Left, y), new Point(plotRect.Right, y));
        }

        var transformed = BuildTransformedPoints().ToArray();
        // With no plottable points, the rendered bounds are cleared so later gestures find no
        // mapping, and the method returns before drawing axes or labels.
        if (transformed.Length == 0)
        {
            _lastRenderedViewBounds = null;
            DrawText(context, "No plottable values for the selected X/Y columns.", plotRect.Center, textBrush, typeface, 12, centered: true);
            return;
        }

        var viewBounds = GetViewBounds(transformed);
        _lastRenderedViewBounds = viewBounds;
        var radius = Math.Clamp(PointRadius, 1, 6);
        // Per-render cache of parsed per-point colours. It is keyed without regard to case, so the
        // same hex string in either case shares one brush.
        var pointBrushes = new Dictionary<string, SolidColorBrush>(StringComparer.OrdinalIgnoreCase);

        using (context.PushClip(plotRect))
        {
            foreach (var point in transformed)
            {
                var screen = ToScreen(point.X, point.Y, viewBounds, plotRect);
                var brush = ResolvePointBrush(point.Source, point.Included, includedBrush, excludedBrush, pointBrushes, PointOpacity);
                context.DrawEllipse(brush, null, screen, radius, radius);
            }

            // Rings are 5 pixels wider than the point radius. Highlighted points failing the log10
            // filter are not drawn.
            foreach (var point in HighlightedPoints is null ? Array.Empty<TransformedScatterPoint>() : BuildTransformedPoints(HighlightedPoints).ToArray())
            {
                var screen = ToScreen(point.X, point.Y, viewBounds, plotRect);
                context.DrawEllipse(null, highlightPen, screen, radius + 5, radius + 5);
            }

            DrawGateOverlays(context, viewBounds, plotRect, typeface);

            if (GateShape == PopulationGateShape.Polygon)
            {
                DrawPolygonGate(context, viewBounds, plotRect, gatePen, gateFill);
                DrawClickPolygon(context, shadowPen, gateFill);
            }
            else
            {
                // The top-left screen corner comes from the minimum X and maximum Y because screen
                // Y grows downward. An active move preview replaces the bound rectangle.
                var previewRectangle = _gateMovePreviewRectangle ??
                    new DataRectangle(XMinimum, XMaximum, YMinimum, YMaximum);
                var gateTopLeft = ToScreen(previewRectangle.XMinimum, previewRectangle.YMaximum, viewBounds, plotRect);
                var gateBottomRight = ToScreen(previewRectangle.XMaximum, previewRectangle.YMinimum, viewBounds, plotRect);
                var gateRect = new Rect(gateTopLeft, gateBottomRight).Normalize();
                context.DrawRectangle(null, gatePen, gateRect);
            }

            // During a freehand polygon drag with more than one trail point the trail is drawn as
            // a line; otherwise the drag shows as a filled rectangle.
            if (_dragStart is not null && _dragCurrent is not null)
            {
                if (GateShape == PopulationGateShape.Polygon && _polygonDragPoints.Count > 1)
                {
                    DrawScreenPolyline(context, _polygonDragPoints, shadowPen);
                }
                else
                {
                    var dragRect = new Rect(_dragStart.Value, _dragCurrent.Value).Normalize();
                    context.DrawRectangle(gateFill, shadowPen, dragRect);
                }
            }
        }

        context.DrawLine(axisPen, new Point(plotRect.Left, plotRect.Bottom), new Point(plotRect.Right, plotRect.Bottom));
        context.DrawLine(axisPen, new Point(plotRect.Left, plotRect.Top), new Point(plotRect.Left, plotRect.Bottom));

        // X labels run left to right from the minimum; Y labels run top to bottom from the
        // maximum. For example, with log10 Y bounds 0..2, the middle tick's value is 1 and its
        // label reads 10.
        for (var tick = 0; tick <= 4; tick++)
        {
            var ratio = tick / 4.0;
            var xValue = viewBounds.XMinimum + (viewBounds.XMaximum - viewBounds.XMinimum) * ratio;
            var yValue = viewBounds.YMaximum - (viewBounds.YMaximum - viewBounds.YMinimum) * ratio;
            var x = plotRect.Left + plotRect.Width * ratio;
            var y = plotRect.Top + plotRect.Height * ratio;
            DrawText(context, FormatAxis(xValue), new Point(x - 16, plotRect.Bottom + 15), axisTextBrush, typeface, 10);
            DrawRightAlignedText(context, FormatAxis(yValue), new Point(plotRect.Left - 7, y - 7), axisTextBrush, typeface, 10);
        }

        DrawText(context, XAxisTitle!, new Point(plotRect.Left, plotRect.Bottom + 34), textBrush, typeface, 11);
        DrawVerticalText(context, YAxisTitle!, new Point(10, plotRect.Top + plotRect.Height / 2), textBrush, typeface, 11);
    }

    /// <summary>
    /// New or removed data may change the fitted range, so both stored bounds are discarded before
    /// the redraw.
    /// </summary>
    private void OnPointsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _viewBounds = null;
        _lastRenderedViewBounds = null;
        InvalidateVisual();
    }

    private void OnHighlightedPointsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        InvalidateVisual();
    }

    private void OnPolygonPointsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        InvalidateVisual();
    }

    private void OnOverlayGatesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        InvalidateVisual();
    }

    /// <summary>
    /// Thins the freehand trail: a point is kept only if it is at least 4 pixels from the last kept
    /// point. For example, after (10,10), a point at (12,12) is 2.83 pixels away and is skipped.
    /// </summary>
    private void AddPolygonDragPoint(Point point)
    {
        if (_polygonDragPoints.Count == 0)
        {
            _polygonDragPoints.Add(point);
            return;
        }

        var last = _polygonDragPoints[^1];
        var distance = Math.Sqrt(Math.Pow(last.X - point.X, 2) + Math.Pow(last.Y - point.Y, 2));
        if (distance >= 4)
        {
            _polygonDragPoints.Add(point);
        }
    }

    /// <summary>
    /// Once three vertices exist, a click within 14 pixels of the first vertex closes and commits
    /// the polygon instead of adding another vertex.
    /// </summary>
    private void AddClickPolygonPoint(Point point)
    {
        var clamped = ClampToRect(point, _lastPlotRect);
        if (_clickPolygonPoints.Count >= 3 &&
            DistanceSquared(clamped, _clickPolygonPoints[0]) <= Math.Pow(14, 2))
        {
            FinishClickPolygon();
            return;
        }

        _clickPolygonPoints.Add(clamped);
        _clickPolygonPreviewPoint = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Converts the clicked vertices through the current view and reports them if at least three
    /// remain. The in-progress polygon is cleared even when nothing is reported, so fewer than
    /// three clicks are discarded.
    /// </summary>
    private void FinishClickPolygon()
    {
        if (_clickPolygonPoints.Count >= 3 &&
            TryGetCurrentViewBounds(out var viewBounds))
        {
            var polygonPoints = _clickPolygonPoints
                .Where(point => TryFromScreen(point, viewBounds, _lastPlotRect, out _, out _))
                .Select(point =>
                {
                    TryFromScreen(point, viewBounds, _lastPlotRect, out var x, out var y);
                    return new PopulationGatePoint(x, y);
                })
                .ToArray();

            if (polygonPoints.Length >= 3)
            {
                PolygonGateChanged?.Invoke(this, new PolygonGateChangedEventArgs(polygonPoints));
            }
        }

        _clickPolygonPoints.Clear();
        _clickPolygonPreviewPoint = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Returns the first displayed vertex whose screen position is within 10 pixels of the pointer.
    /// Vertices are checked in list order, so overlapping handles resolve to the earliest, not the
    /// nearest.
    /// </summary>
    private bool TryFindPolygonHandle(Point point, out int index)
    {
        index = -1;
        if (!TryGetCurrentViewBounds(out var viewBounds))
        {
            return false;
        }

        var handles = GetDisplayedPolygonPoints()
            .Select(polygonPoint => ToScreen(polygonPoint.X, polygonPoint.Y, viewBounds, _lastPlotRect))
            .ToArray();

        for (var i = 0; i < handles.Length; i++)
        {
            if (DistanceSquared(point, handles[i]) <= Math.Pow(10, 2))
            {
                index = i;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces only the dragged vertex in the working copy. It does nothing if the drag state is
    /// missing, the index is out of range or no view mapping exists.
    /// </summary>
    private void MovePolygonHandlePreview(Point point)
    {
        if (_draggedPolygonHandleIndex is not int index ||
            _handleDragPreviewPoints is null ||
            index < 0 ||
            index >= _handleDragPreviewPoints.Length ||
            !TryGetCurrentViewBounds(out var viewBounds) ||
            !TryFromScreen(point, viewBounds, _lastPlotRect, out var x, out var y))
        {
            return;
        }

        _handleDragPreviewPoints[index] = new PopulationGatePoint(x, y);
        InvalidateVisual();
    }

    /// <summary>
    /// Decides whether a press would grab the current gate's outline within 10 pixels. It serves
    /// both to start a move and to choose the hover cursor. It refuses while a click polygon is in
    /// progress or when there is nothing plotted to map against.
    /// </summary>
    private bool TryCreateGateMoveDrag(Point point, out GateMoveDrag drag)
    {
        drag = default;
        if (_clickPolygonPoints.Count > 0 || !TryGetCurrentViewBounds(out var viewBounds))
        {
            return false;
        }

        if (GateShape == PopulationGateShape.Polygon)
        {
            var polygon = GetDisplayedPolygonPoints().ToArray();
            if (polygon.Length < 3)
            {
                return false;
            }

            var polygonScreen = polygon
                .Select(polygonPoint => ToScreen(polygonPoint.X, polygonPoint.Y, viewBounds, _lastPlotRect))
                .ToArray();

            // The polygon counts as hit near any edge, including the closing edge from the last
            // vertex back to the first.
            if (!IsNearClosedPolyline(point, polygonScreen, 10))
            {
                return false;
            }

            // The view bounds are captured with the drag so every offset during the move is
            // computed through the same mapping.
            drag = new GateMoveDrag(point, viewBounds, null, polygon);
            return true;
        }

        // The bound properties are reordered into proper minima and maxima before building the
        // screen rectangle.
        var rectangle = new DataRectangle(
            Math.Min(XMinimum, XMaximum),
            Math.Max(XMinimum, XMaximum),
            Math.Min(YMinimum, YMaximum),
            Math.Max(YMinimum, YMaximum));

        var gateTopLeft = ToScreen(rectangle.XMinimum, rectangle.YMaximum, viewBounds, _lastPlotRect);
        var gateBottomRight = ToScreen(rectangle.XMaximum, rectangle.YMinimum, viewBounds, _lastPlotRect);
        var gateRect = new Rect(gateTopLeft, gateBottomRight).Normalize();
        if (!IsNearRectangleEdge(point, gateRect, 10))
        {
            return false;
        }

        drag = new GateMoveDrag(point, viewBounds, rectangle, Array.Empty<PopulationGatePoint>());
        return true;
    }

    /// <summary>
    /// Computes the offset in data units from the drag start to the pointer and applies it to the
    /// gate as it was at press time, so offsets never accumulate. For example, a start at x=1.0 and
    /// current x=1.3 give an offset of 0.3, so a rectangle 2..4 previews as 2.3..4.3.
    /// </summary>
    private void MoveGatePreview(Point point)
    {
        if (_gateMoveDrag is not { } drag ||
            !TryFromScreen(drag.StartScreen, drag.ViewBounds, _lastPlotRect, out var startX, out var startY) ||
            !TryFromScreen(point, drag.ViewBounds, _lastPlotRect, out var currentX, out var currentY))
        {
            return;
        }

        var deltaX = currentX - startX;
        var deltaY = currentY - startY;
        if (drag.Rectangle is { } rectangle)
        {
            _gateMovePreviewRectangle = new DataRectangle(
                rectangle.XMinimum + deltaX,
                rectangle.XMaximum + deltaX,
                rectangle.YMinimum + deltaY,
                rectangle.YMaximum + deltaY);
        }
        else
        {
            _gateMovePreviewPoints = drag.PolygonPoints
                .Select(polygonPoint => new PopulationGatePoint(
                    polygonPoint.X + deltaX,
                    polygonPoint.Y + deltaY))
                .ToArray();
        }

        InvalidateVisual();
    }

    /// <summary>
    /// Shows the move cursor exactly when a press at this position would start a gate move.
    /// </summary>
    private void UpdateGateMoveCursor(Point point)
    {
        Cursor = TryCreateGateMoveDrag(point, out _)
            ? new Cursor(StandardCursorType.SizeAll)
            : null;
    }

    /// <summary>
    /// The point must lie inside the rectangle grown by the tolerance and within that tolerance of
    /// one of its four edge lines. For a 0..100 square, (50,50) is 50 pixels from every edge and
    /// does not count, so the interior never grabs the gate.
    /// </summary>
    private static bool IsNearRectangleEdge(Point point, Rect rect, double tolerance)
    {
        if (!rect.Inflate(tolerance).Contains(point))
        {
            return false;
        }

        var left = Math.Abs(point.X - rect.Left);
        var right = Math.Abs(point.X - rect.Right);
        var top = Math.Abs(point.Y - rect.Top);
        var bottom = Math.Abs(point.Y - rect.Bottom);
        return Math.Min(Math.Min(left, right), Math.Min(top, bottom)) <= tolerance;
    }

    /// <summary>
    /// The modulo index pairs the last point with the first, so the closing edge is tested as well.
    /// </summary>
    private static bool IsNearClosedPolyline(Point point, IReadOnlyList<Point> points, double tolerance)
    {
        if (points.Count < 2)
        {
            return false;
        }

        for (var i = 0; i < points.Count; i++)
        {
            var start = points[i];
            var end = points[(i + 1) % points.Count];
            if (DistanceToSegment(point, start, end) <= tolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Draws the displayed polygon, which is a move or vertex-drag preview if one is active, with a
    /// handle on each vertex. Handles are filled with the plot background colour so they look
    /// hollow over the fill. Fewer than three vertices draws nothing.
    /// </summary>
    private void DrawPolygonGate(
        DrawingContext context,
        DataBounds viewBounds,
        Rect plotRect,
        Pen gatePen,
        IBrush fill)
    {
        var polygon = GetDisplayedPolygonPoints()
            .Select(point => ToScreen(point.X, point.Y, viewBounds, plotRect))
            .ToArray();

        if (polygon.Length < 3)
        {
            return;
        }

        var geometry = BuildPolygonGeometry(polygon);
        context.DrawGeometry(fill, gatePen, geometry);

        foreach (var point in polygon)
        {
            context.DrawEllipse(
                new SolidColorBrush(Color.Parse("#303942")),
                gatePen,
                point,
                5.5,
                5.5);
        }
    }

    /// <summary>
    /// Draws at most the first 12 visible overlays, each with a name label stacked 14 pixels apart
    /// near the top right of the plot. Overlays are drawn before the editable gate, so that gate
    /// stays on top.
    /// </summary>
    private void DrawGateOverlays(
        DrawingContext context,
        DataBounds viewBounds,
        Rect plotRect,
        Typeface typeface)
    {
        var visibleOverlays = (OverlayGates ?? Array.Empty<ScatterGateOverlayViewModel>())
            .Where(overlay => overlay.IsVisible)
            .Take(12)
            .ToArray();

        if (visibleOverlays.Length == 0)
        {
            return;
        }

        var labelY = plotRect.Top + 10;
        foreach (var overlay in visibleOverlays)
        {
            // A missing or unparseable overlay colour falls back to a fixed default. The outline
            // uses alpha 230 and the fill alpha 24, so overlapping overlays stay readable.
            var baseColor = TryParseColor(overlay.ColorHex, Color.Parse("#E3B84F"));
            var outlineBrush = new SolidColorBrush(Color.FromArgb(230, baseColor.R, baseColor.G, baseColor.B));
            var fillBrush = new SolidColorBrush(Color.FromArgb(24, baseColor.R, baseColor.G, baseColor.B));
            // The primary overlay gets a thicker outline.
            var pen = new Pen(outlineBrush, overlay.IsPrimary ? 2.2 : 1.5);

            if (overlay.Shape == PopulationGateShape.Polygon)
            {
                DrawOverlayPolygon(context, overlay, viewBounds, plotRect, pen, fillBrush);
            }
            else
            {
                DrawOverlayRectangle(context, overlay, viewBounds, plotRect, pen, fillBrush);
            }

            DrawText(
                context,
                overlay.Name,
                new Point(plotRect.Right - 170, labelY),
                outlineBrush,
                typeface,
                10);
            labelY += 14;
        }
    }

    /// <summary>
    /// Converts each bound from the overlay's scale into this control's scale. An infinite bound is
    /// replaced by the matching view edge, so open-ended gates reach the edge of the view. If any
    /// bound cannot be converted, the overlay is skipped.
    /// </summary>
    private void DrawOverlayRectangle(
        DrawingContext context,
        ScatterGateOverlayViewModel overlay,
        DataBounds viewBounds,
        Rect plotRect,
        Pen pen,
        IBrush fill)
    {
        if (!TryConvertGateBound(overlay.XMinimum, overlay.UseLog10, UseLog10, viewBounds.XMinimum, out var convertedXMinimum) ||
            !TryConvertGateBound(overlay.XMaximum, overlay.UseLog10, UseLog10, viewBounds.XMaximum, out var convertedXMaximum) ||
            !TryConvertGateBound(overlay.YMinimum, overlay.UseLog10, UseLog10, viewBounds.YMinimum, out var convertedYMinimum) ||
            !TryConvertGateBound(overlay.YMaximum, overlay.UseLog10, UseLog10, viewBounds.YMaximum, out var convertedYMaximum))
        {
            return;
        }

        var topLeft = ToScreen(
            Math.Min(convertedXMinimum, convertedXMaximum),
            Math.Max(convertedYMinimum, convertedYMaximum),
            viewBounds,
            plotRect);
        var bottomRight = ToScreen(
            Math.Max(convertedXMinimum, convertedXMaximum),
            Math.Min(convertedYMinimum, convertedYMaximum),
            viewBounds,
            plotRect);
        context.DrawRectangle(fill, pen, new Rect(topLeft, bottomRight).Normalize());
    }

    /// <summary>
    /// Vertices that cannot be converted into this control's scale are dropped. The overlay is
    /// skipped if fewer than three remain.
    /// </summary>
    private void DrawOverlayPolygon(
        DrawingContext context,
        ScatterGateOverlayViewModel overlay,
        DataBounds viewBounds,
        Rect plotRect,
        Pen pen,
        IBrush fill)
    {
        var points = overlay.PolygonPoints
            .Select(point => TryConvertGatePoint(point, overlay.UseLog10, UseLog10, out var converted)
                ? ToScreen(converted.X, converted.Y, viewBounds, plotRect)
                : (Point?)null)
            .Where(point => point is not null)
            .Select(point => point!.Value)
            .ToArray();

        if (points.Length < 3)
        {
            return;
        }

        context.DrawGeometry(fill, pen, BuildPolygonGeometry(points));
    }

    /// <summary>
    /// Converts both coordinates, or fails as a whole if either fails. On failure, `converted`
    /// keeps the input point.
    /// </summary>
    private static bool TryConvertGatePoint(
        PopulationGatePoint point,
        bool fromLog10,
        bool toLog10,
        out PopulationGatePoint converted)
    {
        converted = point;
        if (!TryConvertGateValue(point.X, fromLog10, toLog10, out var convertedX) ||
            !TryConvertGateValue(point.Y, fromLog10, toLog10, out var convertedY))
        {
            return false;
        }

        converted = new PopulationGatePoint(convertedX, convertedY);
        return true;
    }

    /// <summary>
    /// Converts one value between linear and log10 scales. With the same scale on both sides the
    /// value passes through unchanged. From log to linear, 2 becomes 100. From linear to log, 1000
    /// becomes 3, while zero or a negative value is rejected. Non-finite inputs and results that
    /// overflow are rejected.
    /// </summary>
    private static bool TryConvertGateValue(
        double value,
        bool fromLog10,
        bool toLog10,
        out double converted)
    {
        converted = value;
        if (!double.IsFinite(value))
        {
            return false;
        }

        if (fromLog10 == toLog10)
        {
            return true;
        }

        if (fromLog10)
        {
            converted = Math.Pow(10, value);
            return double.IsFinite(converted);
        }

        if (value <= 0)
        {
            return false;
        }

        converted = Math.Log10(value);
        return double.IsFinite(converted);
    }

    /// <summary>
    /// An infinite bound becomes the fallback view edge, which is already in this control's scale
    /// and is not converted again. NaN is not infinite, so it falls through and is rejected by
    /// `TryConvertGateValue`.
    /// </summary>
    private static bool TryConvertGateBound(
        double value,
        bool fromLog10,
        bool toLog10,
        double fallback,
        out double converted)
    {
        if (double.IsNegativeInfinity(value) || double.IsPositiveInfinity(value))
        {
            converted = fallback;
            return double.IsFinite(converted);
        }

        return TryConvertGateValue(value, fromLog10, toLog10, out converted);
    }

    /// <summary>
    /// Draws the unfinished polygon as an open line through its vertices plus the rubber-band end.
    /// Once three vertices exist, a ring around the first vertex marks where to click to close it.
    /// </summary>
    private void DrawClickPolygon(DrawingContext context, Pen pen, IBrush fill)
    {
        if (_clickPolygonPoints.Count == 0)
        {
            return;
        }

        var displayPoints = _clickPolygonPreviewPoint is not null
            ? _clickPolygonPoints.Append(_clickPolygonPreviewPoint.Value).ToArray()
            : _clickPolygonPoints.ToArray();

        DrawScreenPolyline(context, displayPoints, pen);

        foreach (var point in _clickPolygonPoints)
        {
            context.DrawEllipse(fill, pen, point, 5, 5);
        }

        if (_clickPolygonPoints.Count >= 3)
        {
            context.DrawEllipse(null, pen, _clickPolygonPoints[0], 10, 10);
        }
    }

    /// <summary>
    /// Draws consecutive segments only, without closing the shape. Fewer than two points draws
    /// nothing.
    /// </summary>
    private static void DrawScreenPolyline(
        DrawingContext context,
        IReadOnlyList<Point> points,
        Pen pen)
    {
        for (var i = 1; i < points.Count; i++)
        {
            context.DrawLine(pen, points[i - 1], points[i]);
        }
    }

    /// <summary>
    /// Builds a filled, closed figure starting at the first point. Callers only pass three or more
    /// points.
    /// </summary>
    private static StreamGeometry BuildPolygonGeometry(IReadOnlyList<Point> points)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        ctx.BeginFigure(points[0], isFilled: true);
        for (var i = 1; i < points.Count; i++)
        {
            ctx.LineTo(points[i], isStroked: true);
        }

        ctx.EndFigure(isClosed: true);
        return geometry;
    }

    /// <summary>
    /// Precedence is the move preview, then the vertex-drag copy, then the bound property, so every
    /// reader sees an in-progress edit.
    /// </summary>
    private IEnumerable<PopulationGatePoint> GetDisplayedPolygonPoints()
    {
        return _gateMovePreviewPoints ??
            _handleDragPreviewPoints ??
            PolygonPoints ?? Array.Empty<PopulationGatePoint>();
    }

    /// <summary>
    /// Prefers the bounds of the last render. Otherwise it computes bounds from the data, which can
    /// also refresh `_viewBounds` under auto-fit. It returns false only when no point is plottable.
    /// </summary>
    private bool TryGetCurrentViewBounds(out DataBounds bounds)
    {
        if (_lastRenderedViewBounds is { } rendered)
        {
            bounds = rendered;
            return true;
        }

        var transformed = BuildTransformedPoints().ToArray();
        if (transformed.Length == 0)
        {
            bounds = default;
            return false;
        }

        bounds = GetViewBounds(transformed);
        return true;
    }

    /// <summary>
    /// Reduces a freehand trail to at most 8 vertices. Points closer than 4 pixels are removed
    /// first. If more than 8 remain, Ramer–Douglas–Peucker runs with a tolerance that starts at 2
    /// and grows by 1.45 each round until 8 or fewer points remain or the tolerance passes 80. Even
    /// sampling then enforces at least 4 vertices when available and at most 8.
    /// </summary>
    private static IReadOnlyList<Point> SimplifyPolygonDragPoints(IReadOnlyList<Point> points)
    {
        var compacted = RemoveClosePoints(points, 4).ToArray();
        if (compacted.Length <= 8)
        {
            return compacted;
        }

        var tolerance = 2.0;
        var simplified = RamerDouglasPeucker(compacted, tolerance);
        while (simplified.Count > 8 && tolerance < 80)
        {
            tolerance *= 1.45;
            simplified = RamerDouglasPeucker(compacted, tolerance);
        }

        if (simplified.Count < 4 && compacted.Length >= 4)
        {
            simplified = EvenlySample(compacted, 4);
        }

        if (simplified.Count > 8)
        {
            simplified = EvenlySample(compacted, 8);
        }

        return simplified;
    }

    /// <summary>
    /// Lazily skips any point closer than the minimum to the last kept point, not the last seen
    /// point, so a slow drift is still kept once it adds up.
    /// </summary>
    private static IEnumerable<Point> RemoveClosePoints(
        IEnumerable<Point> points,
        double minimumDistance)
    {
        var minimumDistanceSquared = minimumDistance * minimumDistance;
        Point? previous = null;

        foreach (var point in points)
        {
            if (previous is { } value &&
                DistanceSquared(value, point) < minimumDistanceSquared)
            {
                continue;
            }

            previous = point;
            yield return point;
        }
    }

    /// <summary>
    /// Keeps the interior point farthest from the chord joining the ends. If that distance is
    /// within tolerance, only the two ends remain. Otherwise the list is split at that point, both
    /// halves are simplified, and they are joined with the shared split point kept once. A closed
    /// trail whose ends coincide measures plain distance to that point.
    /// </summary>
    private static List<Point> RamerDouglasPeucker(
        IReadOnlyList<Point> points,
        double tolerance)
    {
        if (points.Count <= 2)
        {
            return points.ToList();
        }

        var maxDistance = 0.0;
        var index = 0;
        for (var i = 1; i < points.Count - 1; i++)
        {
            var distance = DistanceToSegment(points[i], points[0], points[^1]);
            if (distance > maxDistance)
            {
                maxDistance = distance;
                index = i;
            }
        }

        if (maxDistance <= tolerance)
        {
            return new List<Point> { points[0], points[^1] };
        }

        var firstHalf = RamerDouglasPeucker(points.Take(index + 1).ToArray(), tolerance);
        var secondHalf = RamerDouglasPeucker(points.Skip(index).ToArray(), tolerance);
        firstHalf.RemoveAt(firstHalf.Count - 1);
        firstHalf.AddRange(secondHalf);
        return firstHalf;
    }

    /// <summary>
    /// Picks evenly spaced indices that always include the first and last points. Callers pass 4 or
    /// 8. For example, 20 points with target 8 use indices 0, 3, 5, 8, 11, 14, 16 and 19.
    /// </summary>
    private static List<Point> EvenlySample(IReadOnlyList<Point> points, int targetCount)
    {
        if (points.Count <= targetCount)
        {
            return points.ToList();
        }

        var sampled = new List<Point>(targetCount);
        for (var i = 0; i < targetCount; i++)
        {
            var index = (int)Math.Round(i * (points.Count - 1.0) / (targetCount - 1));
            sampled.Add(points[index]);
        }

        return sampled;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the projection parameter to 0..1, so points
    /// past either end measure to that endpoint. For example, with the segment (0,0)–(10,0), the
    /// point (15,3) gives t=1.5, clamped to 1, and a distance of about 5.83. A zero-length segment
    /// falls back to point distance.
    /// </summary>
    private static double DistanceToSegment(Point point, Point start, Point end)
    {
        var deltaX = end.X - start.X;
        var deltaY = end.Y - start.Y;
        if (Math.Abs(deltaX) < double.Epsilon && Math.Abs(deltaY) < double.Epsilon)
        {
            return Math.Sqrt(DistanceSquared(point, start));
        }

        var t = ((point.X - start.X) * deltaX + (point.Y - start.Y) * deltaY) /
            (deltaX * deltaX + deltaY * deltaY);
        t = Math.Clamp(t, 0, 1);
        var projection = new Point(start.X + t * deltaX, start.Y + t * deltaY);
        return Math.Sqrt(DistanceSquared(point, projection));
    }

    /// <summary>
    /// Squared distance lets callers compare against squared radii without a square root.
    /// </summary>
    private static double DistanceSquared(Point first, Point second)
    {
        return Math.Pow(first.X - second.X, 2) + Math.Pow(first.Y - second.Y, 2);
    }

    /// <summary>
    /// Returns the stored bounds only when auto-fit is off and bounds exist. Otherwise it fits to
    /// the data extremes, widens a zero span to 1, pads both sides and stores the result, so
    /// switching auto-fit off freezes the last fitted view. For example, every X equal to 3 gives
    /// 3..4, padded to 2.975..4.025. Callers must pass at least one point.
    /// </summary>
    private DataBounds GetViewBounds(IReadOnlyList<TransformedScatterPoint> transformed)
    {
        if (!AutoFit && _viewBounds is not null)
        {
            return _viewBounds.Value;
        }

        var minX = transformed.Min(point => point.X);
        var maxX = transformed.Max(point => point.X);
        var minY = transformed.Min(point => point.Y);
        var maxY = transformed.Max(point => point.Y);

        if (Math.Abs(maxX - minX) < double.Epsilon)
        {
            maxX = minX + 1;
        }

        if (Math.Abs(maxY - minY) < double.Epsilon)
        {
            maxY = minY + 1;
        }

        var xPadding = (maxX - minX) * AutoFitDataPaddingFraction;
        var yPadding = (maxY - minY) * AutoFitDataPaddingFraction;
        var bounds = new DataBounds(
            minX - xPadding,
            maxX + xPadding,
            minY - yPadding,
            maxY + yPadding);
        _viewBounds = bounds;
        return bounds;
    }

    /// <summary>
    /// Lazily yields plotted coordinates for the given points, or for `Points` when none are
    /// passed. In log mode, points with a non-positive X or Y are skipped. The inclusion flag is
    /// tested in plotted space against the gate bounds, inclusive at both ends.
    /// </summary>
    private IEnumerable<TransformedScatterPoint> BuildTransformedPoints(
        IEnumerable<ScatterPlotPoint>? points = null)
    {
        foreach (var point in points ?? Points ?? Array.Empty<ScatterPlotPoint>())
        {
            if (UseLog10)
            {
                if (point.X <= 0 || point.Y <= 0)
                {
                    continue;
                }

                var x = Math.Log10(point.X);
                var y = Math.Log10(point.Y);
                yield return new TransformedScatterPoint(
                    x,
                    y,
                    x >= XMinimum && x <= XMaximum && y >= YMinimum && y <= YMaximum,
                    point);
            }
            else
            {
                yield return new TransformedScatterPoint(
                    point.X,
                    point.Y,
                    point.X >= XMinimum && point.X <= XMaximum && point.Y >= YMinimum && point.Y <= YMaximum,
                    point);
            }
        }
    }

    /// <summary>
    /// Hover is cleared outside the plot or when nothing is plottable. Otherwise it reports the
    /// nearest point within the hit radius, which may be none.
    /// </summary>
    private void UpdateHoveredPoint(Point pointer)
    {
        if (!_lastPlotRect.Contains(pointer))
        {
            SetHoveredPoint(null);
            return;
        }

        var transformed = BuildTransformedPoints().ToArray();
        if (transformed.Length == 0)
        {
            SetHoveredPoint(null);
            return;
        }

        var nearest = FindNearestSourcePoint(pointer, transformed);
        SetHoveredPoint(nearest);
    }

    /// <summary>
    /// Searches in screen space with a hit radius of at least 12 pixels. For example, `PointRadius`
    /// 2.2 gives max(12, 10.2) = 12. Only a strictly closer point replaces the current best, so
    /// ties keep the earlier point.
    /// </summary>
    private ScatterPlotPoint? FindNearestSourcePoint(
        Point pointer,
        IReadOnlyList<TransformedScatterPoint> transformed)
    {
        if (transformed.Count == 0)
        {
            return null;
        }

        var viewBounds = GetViewBounds(transformed);
        var hitRadius = Math.Max(12, PointRadius + 8);
        var hitRadiusSquared = hitRadius * hitRadius;
        var nearestDistance = double.MaxValue;
        ScatterPlotPoint? nearest = null;

        foreach (var point in transformed)
        {
            var screen = ToScreen(point.X, point.Y, viewBounds, _lastPlotRect);
            var deltaX = screen.X - pointer.X;
            var deltaY = screen.Y - pointer.Y;
            var distanceSquared = deltaX * deltaX + deltaY * deltaY;
            if (distanceSquared <= hitRadiusSquared && distanceSquared < nearestDistance)
            {
                nearestDistance = distanceSquared;
                nearest = point.Source;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Raises `PointHovered` only when the hovered point changes, including a change to null.
    /// Equality follows the point type's own `Equals`.
    /// </summary>
    private void SetHoveredPoint(ScatterPlotPoint? point)
    {
        if (Equals(_hoveredPoint, point))
        {
            return;
        }

        _hoveredPoint = point;
        PointHovered?.Invoke(this, new ScatterPlotPointHoveredEventArgs(point));
    }

    /// <summary>
    /// Linear mapping from data to screen, with Y flipped so larger values sit higher. For example,
    /// bounds 0..10 on a plot whose left edge is 64 and width is 200 put x=5 at screen X 164.
    /// </summary>
    private static Point ToScreen(double x, double y, DataBounds bounds, Rect plotRect)
    {
        var screenX = plotRect.Left + ((x - bounds.XMinimum) / (bounds.XMaximum - bounds.XMinimum)) * plotRect.Width;
        var screenY = plotRect.Bottom - ((y - bounds.YMinimum) / (bounds.YMaximum - bounds.YMinimum)) * plotRect.Height;
        return new Point(screenX, screenY);
    }

    /// <summary>
    /// Inverse of `ToScreen`. Positions outside the plot rectangle map beyond the view bounds
    /// rather than being clamped. It fails only when the rectangle has no area.
    /// </summary>
    private static bool TryFromScreen(Point point, DataBounds bounds, Rect plotRect, out double x, out double y)
    {
        x = 0;
        y = 0;
        if (plotRect.Width <= 0 || plotRect.Height <= 0)
        {
            return false;
        }

        x = bounds.XMinimum + ((point.X - plotRect.Left) / plotRect.Width) * (bounds.XMaximum - bounds.XMinimum);
        y = bounds.YMinimum + ((plotRect.Bottom - point.Y) / plotRect.Height) * (bounds.YMaximum - bounds.YMinimum);
        return true;
    }

    /// <summary>
    /// In log mode the axis labels show the linear value, so a tick at plotted value 3 reads 1000.
    /// </summary>
    private string FormatAxis(double value)
    {
        return UseLog10 ? FormatRawAxis(Math.Pow(10, value)) : FormatRawAxis(value);
    }

    /// <summary>
    /// Formats by magnitude: 250000 becomes "2.5e5", 1234.4 becomes "1234", 12.34 becomes "12.3"
    /// and 0.5 stays "0.5". Non-finite values show as a dash. The invariant culture keeps the
    /// decimal point the same in every locale.
    /// </summary>
    private static string FormatRawAxis(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return "-";
        }

        var abs = Math.Abs(value);
        if (abs >= 100000)
        {
            return value.ToString("0.#e0", CultureInfo.InvariantCulture);
        }

        if (abs >= 1000)
        {
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        if (abs >= 10)
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Clamps each coordinate independently into the rectangle, including its right and bottom
    /// edges.
    /// </summary>
    private static Point ClampToRect(Point point, Rect rect)
    {
        return new Point(
            Math.Clamp(point.X, rect.Left, rect.Right),
            Math.Clamp(point.Y, rect.Top, rect.Bottom));
    }

    private static SolidColorBrush BrushWithOpacity(string color, double opacity)
    {
        return BrushWithOpacity(Color.Parse(color), opacity);
    }

    /// <summary>
    /// Opacity is clamped to 0.05..1 before scaling to a byte, so points never become fully
    /// invisible. For example, 0.55 gives alpha 140 and the 0.05 floor gives 13.
    /// </summary>
    private static SolidColorBrush BrushWithOpacity(Color parsed, double opacity)
    {
        var alpha = (byte)Math.Round(Math.Clamp(opacity, 0.05, 1) * 255);
        return new SolidColorBrush(Color.FromArgb(alpha, parsed.R, parsed.G, parsed.B));
    }

    /// <summary>
    /// Blank values, and values that raise `FormatException` when parsed, both give the fallback
    /// colour.
    /// </summary>
    private static Color TryParseColor(string? value, Color fallback)
    {
        try
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : Color.Parse(value);
        }
        catch (FormatException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// A point's own colour overrides the included and excluded brushes and is drawn at the shared
    /// opacity. Parsed brushes are cached per render. A colour that fails to parse falls back to
    /// the inclusion brush and is not cached, so it is parsed again for each point that uses it.
    /// </summary>
    private static IBrush ResolvePointBrush(
        ScatterPlotPoint point,
        bool included,
        IBrush includedBrush,
        IBrush excludedBrush,
        IDictionary<string, SolidColorBrush> pointBrushes,
        double opacity)
    {
        if (string.IsNullOrWhiteSpace(point.ColorHex))
        {
            return included
                ? includedBrush
                : excludedBrush;
        }

        if (pointBrushes.TryGetValue(point.ColorHex, out var cached))
        {
            return cached;
        }

        try
        {
            var brush = BrushWithOpacity(Color.Parse(point.ColorHex), opacity);
            pointBrushes[point.ColorHex] = brush;
            return brush;
        }
        catch (FormatException)
        {
            return included ? includedBrush : excludedBrush;
        }
    }

    /// <summary>
    /// When `centered` is set, the text's measured box is centred on the origin; otherwise the
    /// origin is its top-left corner.
    /// </summary>
    private static void DrawText(
        DrawingContext context,
        string text,
        Point origin,
        IBrush brush,
        Typeface typeface,
        double size,
        bool centered = false)
    {
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            size,
            brush);
        var drawOrigin = centered
            ? new Point(origin.X - formatted.Width / 2, origin.Y - formatted.Height / 2)
            : origin;
        context.DrawText(formatted, drawOrigin);
    }

    /// <summary>
    /// The text is centred on `center` and then rotated a quarter turn counter-clockwise about that
    /// point, so it reads bottom to top along the Y axis.
    /// </summary>
    private static void DrawVerticalText(
        DrawingContext context,
        string text,
        Point center,
        IBrush brush,
        Typeface typeface,
        double size)
    {
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            size,
            brush);
        var origin = new Point(center.X - formatted.Width / 2, center.Y - formatted.Height / 2);
        using var state = context.PushTransform(Matrix.CreateRotation(-Math.PI / 2, center));
        context.DrawText(formatted, origin);
    }

    /// <summary>
    /// The measured width is subtracted so the text ends at the given X, which keeps Y tick labels
    /// flush against the axis.
    /// </summary>
    private static void DrawRightAlignedText(
        DrawingContext context,
        string text,
        Point rightOrigin,
        IBrush brush,
        Typeface typeface,
        double size)
    {
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            size,
            brush);
        context.DrawText(formatted, new Point(rightOrigin.X - formatted.Width, rightOrigin.Y));
    }

    /// <summary>
    /// Visible data range in plotted coordinates, mapping to the edges of the plot rectangle.
    /// </summary>
    private readonly record struct DataBounds(
        double XMinimum,
        double XMaximum,
        double YMinimum,
        double YMaximum);

    /// <summary>
    /// A rectangle gate in plotted coordinates, used for the move preview and the move start.
    /// </summary>
    private readonly record struct DataRectangle(
        double XMinimum,
        double XMaximum,
        double YMinimum,
        double YMaximum);

    /// <summary>
    /// `Rectangle` is set for rectangle moves. `PolygonPoints` holds the start vertices for polygon
    /// moves and is empty for rectangle moves.
    /// </summary>
    private readonly record struct GateMoveDrag(
        Point StartScreen,
        DataBounds ViewBounds,
        DataRectangle? Rectangle,
        IReadOnlyList<PopulationGatePoint> PolygonPoints);

    /// <summary>
    /// A point's plotted coordinates, whether it lies in the rectangle gate, and the original point
    /// used for events and per-point colour.
    /// </summary>
    private readonly record struct TransformedScatterPoint(
        double X,
        double Y,
        bool Included,
        ScatterPlotPoint Source);
}
