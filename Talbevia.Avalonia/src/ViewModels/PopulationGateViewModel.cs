/*
 * Holds the editable state of one population gate: its name, display colour, source key, X and Y
 * columns, bound texts, shape, log10 flag, overlay flag and polygon points. It also holds the
 * pass, total and missing counts from the latest preview. Every derived property (labels, brushes,
 * Summary) is computed on read, so each setter raises change notifications for the values that
 * read from it. The colour can be chosen from a fixed palette or typed as hex. Both paths meet in
 * ColorHex, which is normalized when the hex editor closes.
 */
using System.Collections.ObjectModel;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed class PopulationGateViewModel : ObservableObject
{
    /// <summary>
    /// Shared by every gate and exposed as ColorChoices. SelectedColorChoice matches ColorHex
    /// against these hex values, and the first entry's hex is also the fallback colour used
    /// elsewhere in the class.
    /// </summary>
    private static readonly IReadOnlyList<PopulationColorChoiceViewModel> Palette =
    [
        new("Cyan", "#62C7B4"),
        new("Yellow", "#FFFF00"),
        new("Magenta", "#FF00FF"),
        new("Blue", "#0000FF"),
        new("Green", "#00FF00"),
        new("Red", "#FF0000"),
        new("White", "#FFFFFF"),
        new("Purple", "#8000FF"),
        new("Orange", "#FF8000"),
    ];

    private string _name;
    private string _colorHex;
    private bool _showHexColor;
    private string _sourceKey;
    private string _xColumn;
    private string _yColumn;
    /// <summary>
    /// The axis bounds are kept as the text the user typed; nothing in this class parses or checks
    /// them.
    /// </summary>
    private string _xMinimum;
    private string _xMaximum;
    private string _yMinimum;
    private string _yMaximum;
    private PopulationGateShape _shape;
    private bool _useLog10;
    /// <summary>
    /// New gates show their overlay unless it is turned off.
    /// </summary>
    private bool _showOverlay = true;
    private int _passCount;
    private int _totalCount;
    private int _missingCount;

    /// <summary>
    /// Fields are assigned directly, so construction raises no notifications. The counts start at
    /// zero, which makes FractionLabel "-" until SetPreview is called.
    /// </summary>
    public PopulationGateViewModel(
        string name,
        string colorHex,
        string sourceKey,
        string xColumn,
        string yColumn,
        string xMinimum,
        string xMaximum,
        string yMinimum,
        string yMaximum,
        PopulationGateShape shape,
        bool useLog10,
        IEnumerable<PopulationGatePoint> polygonPoints)
    {
        _name = name;
        _colorHex = colorHex;
        _sourceKey = sourceKey;
        _xColumn = xColumn;
        _yColumn = yColumn;
        _xMinimum = xMinimum;
        _xMaximum = xMaximum;
        _yMinimum = yMinimum;
        _yMaximum = yMaximum;
        _shape = shape;
        _useLog10 = useLog10;
        foreach (PopulationGatePoint point in polygonPoints)
        {
            PolygonPoints.Add(point);
        }
    }

    public ObservableCollection<PopulationGatePoint> PolygonPoints { get; } = [];

    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value))
            {
                OnPropertyChanged(nameof(Summary));
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public string DisplayName
    {
        // A blank or whitespace name shows as "Population", and GetOutputColumn builds on this
        // value too.
        get => string.IsNullOrWhiteSpace(Name) ? "Population" : Name;
    }

    public string ColorHex
    {
        get => _colorHex;
        set
        {
            // The colour brushes, labels and visibility flags all read ColorHex on demand, so each
            // of them is announced whenever it changes.
            if (SetProperty(ref _colorHex, value))
            {
                OnPropertyChanged(nameof(ColorBrush));
                OnPropertyChanged(nameof(SelectedColorChoice));
                OnPropertyChanged(nameof(ColorCustomHexVisible));
                OnPropertyChanged(nameof(ColorDisplayBrush));
                OnPropertyChanged(nameof(ColorDisplayTextBrush));
                OnPropertyChanged(nameof(ColorDisplayLabel));
            }
        }
    }

    public IReadOnlyList<PopulationColorChoiceViewModel> ColorChoices => Palette;

    /// <summary>
    /// The hex is normalized with an empty fallback so that malformed text matches no palette entry
    /// and yields null. For example, "ff00ff" becomes "#FF00FF" and selects Magenta, while "#12"
    /// selects nothing.
    /// </summary>
    public PopulationColorChoiceViewModel? SelectedColorChoice
    {
        get
        {
            string normalized = NormalizeColorHex(ColorHex, string.Empty);
            return Palette.FirstOrDefault(choice => string.Equals(choice.Hex, normalized, StringComparison.OrdinalIgnoreCase));
        }
        set
        {
            // A null selection, such as a cleared dropdown, is ignored so the current colour is
            // kept.
            if (value is not null)
            {
                ColorHex = value.Hex;
            }
        }
    }

    public bool ShowHexColor
    {
        get => _showHexColor;
        // Only ToggleColorEditor changes this, which lets it normalize the hex before the dropdown
        // reappears.
        private set
        {
            if (SetProperty(ref _showHexColor, value))
            {
                OnPropertyChanged(nameof(ColorDropdownVisible));
                OnPropertyChanged(nameof(ColorHexEditorVisible));
                OnPropertyChanged(nameof(ColorCustomHexVisible));
            }
        }
    }

    public bool ColorDropdownVisible => !ShowHexColor;

    public bool ColorHexEditorVisible => ShowHexColor;

    /// <summary>
    /// When the dropdown is shown but the colour matches no palette entry, this flag tells the view
    /// to show the custom hex.
    /// </summary>
    public bool ColorCustomHexVisible => ColorDropdownVisible && SelectedColorChoice is null;

    public IBrush ColorBrush
    {
        // A fresh brush is built on each read from the parsed colour.
        get => new SolidColorBrush(DisplayColor);
    }

    public IBrush ColorDisplayBrush => ColorBrush;

    public IBrush ColorDisplayTextBrush => GetContrastingTextBrush(DisplayColor);

    public string ColorDisplayLabel => SelectedColorChoice?.Name ?? "Custom";

    /// <summary>
    /// Blank or unparseable text falls back to the first palette colour, so the swatch still shows
    /// while the user is partway through typing.
    /// </summary>
    private Color DisplayColor => TryParseColor(ColorHex, Color.Parse("#62C7B4"));

    /// <summary>
    /// On leaving the hex editor, the text is normalized before the flag flips: "  ff8000" becomes
    /// "#FF8000" and then selects Orange, and invalid text is replaced by the default colour.
    /// </summary>
    public void ToggleColorEditor()
    {
        if (ShowHexColor)
        {
            ColorHex = NormalizeColorHex(ColorHex, "#62C7B4");
        }

        ShowHexColor = !ShowHexColor;
    }

    public string SourceKey
    {
        get => _sourceKey;
        set
        {
            if (SetProperty(ref _sourceKey, value))
            {
                OnPropertyChanged(nameof(Summary));
            }
        }
    }

    public string XColumn
    {
        get => _xColumn;
        set
        {
            if (SetProperty(ref _xColumn, value))
            {
                OnPropertyChanged(nameof(Summary));
            }
        }
    }

    public string YColumn
    {
        get => _yColumn;
        set
        {
            if (SetProperty(ref _yColumn, value))
            {
                OnPropertyChanged(nameof(Summary));
            }
        }
    }

    public string XMinimum
    {
        get => _xMinimum;
        set => SetProperty(ref _xMinimum, value);
    }

    public string XMaximum
    {
        get => _xMaximum;
        set => SetProperty(ref _xMaximum, value);
    }

    public string YMinimum
    {
        get => _yMinimum;
        set => SetProperty(ref _yMinimum, value);
    }

    public string YMaximum
    {
        get => _yMaximum;
        set => SetProperty(ref _yMaximum, value);
    }

    public PopulationGateShape Shape
    {
        get => _shape;
        set
        {
            if (SetProperty(ref _shape, value))
            {
                OnPropertyChanged(nameof(ShapeLabel));
                OnPropertyChanged(nameof(Summary));
            }
        }
    }

    /// <summary>
    /// Any shape other than Polygon is labelled "Rectangle".
    /// </summary>
    public string ShapeLabel => Shape == PopulationGateShape.Polygon ? "Polygon" : "Rectangle";

    public bool UseLog10
    {
        get => _useLog10;
        set
        {
            if (SetProperty(ref _useLog10, value))
            {
                OnPropertyChanged(nameof(Summary));
            }
        }
    }

    public bool ShowOverlay
    {
        get => _showOverlay;
        set => SetProperty(ref _showOverlay, value);
    }

    public int PassCount
    {
        get => _passCount;
        // The counts can only be set through SetPreview.
        private set
        {
            if (SetProperty(ref _passCount, value))
            {
                OnPropertyChanged(nameof(FractionLabel));
                OnPropertyChanged(nameof(Summary));
            }
        }
    }

    public int TotalCount
    {
        get => _totalCount;
        private set
        {
            if (SetProperty(ref _totalCount, value))
            {
                OnPropertyChanged(nameof(FractionLabel));
                OnPropertyChanged(nameof(Summary));
            }
        }
    }

    public int MissingCount
    {
        get => _missingCount;
        private set
        {
            if (SetProperty(ref _missingCount, value))
            {
                OnPropertyChanged(nameof(Summary));
            }
        }
    }

    /// <summary>
    /// With an invariant-style culture, 250 of 1000 gives "250/1,000 (25.0%)". A zero total shows
    /// "-" and so never divides by zero.
    /// </summary>
    public string FractionLabel
    {
        get
        {
            if (TotalCount == 0)
            {
                return "-";
            }

            double fraction = (double)PassCount / TotalCount;
            return $"{PassCount:N0}/{TotalCount:N0} ({fraction:P1})";
        }
    }

    public string Summary
    {
        get
        {
            // X and Y are compared case-insensitively, so "CD4" and "cd4" collapse to the single
            // name "CD4". An example result is "250/1,000 (25.0%); Rectangle; CD4 x CD8; log10; 12
            // missing".
            string axes = string.Equals(XColumn, YColumn, StringComparison.OrdinalIgnoreCase)
                ? XColumn
                : $"{XColumn} x {YColumn}";
            string missing = MissingCount == 0 ? string.Empty : $"; {MissingCount:N0} missing";
            return $"{FractionLabel}; {ShapeLabel}; {axes}; {(UseLog10 ? "log10" : "raw")}{missing}";
        }
    }

    /// <summary>
    /// Each setter notifies only if its value changed, so Summary may be raised up to three times
    /// in one call.
    /// </summary>
    public void SetPreview(int passCount, int totalCount, int missingCount)
    {
        PassCount = passCount;
        TotalCount = totalCount;
        MissingCount = missingCount;
    }

    /// <summary>
    /// Clearing and refilling the same collection keeps existing collection bindings attached. The
    /// extra property notification serves bindings that watch the property itself.
    /// </summary>
    public void ReplacePolygon(IEnumerable<PopulationGatePoint> points)
    {
        PolygonPoints.Clear();
        foreach (PopulationGatePoint point in points)
        {
            PolygonPoints.Add(point);
        }

        OnPropertyChanged(nameof(PolygonPoints));
        OnPropertyChanged(nameof(Summary));
    }

    public string GetOutputColumn()
    {
        // Each non-letter, non-digit character becomes '_' and the edges are trimmed. For example,
        // "CD4+ T" gives "CD4__T" and so "Population_CD4__T", while "***" trims to empty and gives
        // "Population_Gate".
        string safeName = new(DisplayName.Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());
        safeName = safeName.Trim('_');
        return string.IsNullOrWhiteSpace(safeName) ? "Population_Gate" : "Population_" + safeName;
    }

    private static IBrush GetContrastingTextBrush(Color color)
    {
        // This weights the channels with the 0.299/0.587/0.114 luma weights, scaled to 0..1.
        // Yellow (255,255,0) gives 0.886, so text is black; Blue (0,0,255) gives 0.114, so text is
        // white.
        double luminance = ((0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B)) / 255;
        return luminance > 0.6 ? Brushes.Black : Brushes.White;
    }

    private static string NormalizeColorHex(string value, string fallback)
    {
        // A missing '#' is added, and only a '#' plus exactly six hex digits is accepted and
        // upper-cased. For example, "#abc" or "#12345G" returns the fallback.
        string normalized = value.Trim();
        if (!normalized.StartsWith('#'))
        {
            normalized = "#" + normalized;
        }

        return normalized.Length == 7 && normalized.Skip(1).All(Uri.IsHexDigit)
            ? normalized.ToUpperInvariant()
            : fallback;
    }

    private static Color TryParseColor(string value, Color fallback)
    {
        try
        {
            // Blank text and parse failures that raise FormatException both return the fallback,
            // so the display never fails on half-typed input.
            return string.IsNullOrWhiteSpace(value) ? fallback : Color.Parse(value);
        }
        catch (FormatException)
        {
            return fallback;
        }
    }
}
