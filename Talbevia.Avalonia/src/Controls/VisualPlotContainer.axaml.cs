/*
 * Builds a chart or table frame entirely in code: a header with title, subtitle and a
 * ChartActionBar, then a warning band, a scrollable plot host, a legend host and a pager, stacked
 * in a five-row grid. The styled properties are the public surface. OnPropertyChanged pushes each
 * changed value into its matching child, and UpdateAll pushes every value once at construction, so
 * defaults show before any change arrives. Action-bar requests and pager clicks are re-raised as
 * this control's events with the container as sender. Nothing here changes PageIndex, so a
 * listener must update it. ToggleIsChecked is kept in step with the action bar in both directions.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Talbevia.Avalonia.Controls;

/// <summary>
/// Reusable chart/table shell with a shared banner, action row, content, and pagination band.
/// Chart views supply graphics/content; this control owns the common chrome layout so all
/// plot types and tables behave consistently.
/// </summary>
public sealed class VisualPlotContainer : UserControl
{
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<VisualPlotContainer, string>(nameof(Title), string.Empty);

    public static readonly StyledProperty<string> SubtitleProperty =
        AvaloniaProperty.Register<VisualPlotContainer, string>(nameof(Subtitle), string.Empty);

    public static readonly StyledProperty<string> ChartKeyProperty =
        AvaloniaProperty.Register<VisualPlotContainer, string>(nameof(ChartKey), string.Empty);

    public static readonly StyledProperty<int> CountProperty =
        AvaloniaProperty.Register<VisualPlotContainer, int>(nameof(Count));

    public static readonly StyledProperty<bool> CanResetViewProperty =
        AvaloniaProperty.Register<VisualPlotContainer, bool>(nameof(CanResetView));

    public static readonly StyledProperty<string> ToggleLabelProperty =
        AvaloniaProperty.Register<VisualPlotContainer, string>(nameof(ToggleLabel), string.Empty);

    public static readonly StyledProperty<string> ToggleToolTipProperty =
        AvaloniaProperty.Register<VisualPlotContainer, string>(nameof(ToggleToolTip), string.Empty);

    public static readonly StyledProperty<bool> ToggleIsCheckedProperty =
        AvaloniaProperty.Register<VisualPlotContainer, bool>(
            nameof(ToggleIsChecked), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<Control?> ActionAreaContentProperty =
        AvaloniaProperty.Register<VisualPlotContainer, Control?>(nameof(ActionAreaContent));

    public static readonly StyledProperty<Control?> PlotContentProperty =
        AvaloniaProperty.Register<VisualPlotContainer, Control?>(nameof(PlotContent));

    public static readonly StyledProperty<Control?> LegendContentProperty =
        AvaloniaProperty.Register<VisualPlotContainer, Control?>(nameof(LegendContent));

    public static readonly StyledProperty<string> WarningTextProperty =
        AvaloniaProperty.Register<VisualPlotContainer, string>(nameof(WarningText), string.Empty);

    /// <summary>
    /// Zero-based page. Out-of-range values stay stored as given and are only clamped when
    /// UpdatePager builds the label and button states.
    /// </summary>
    public static readonly StyledProperty<int> PageIndexProperty =
        AvaloniaProperty.Register<VisualPlotContainer, int>(nameof(PageIndex));

    /// <summary>
    /// Defaults to 1, so the pager starts hidden. Zero or negative counts are shown as a single
    /// page.
    /// </summary>
    public static readonly StyledProperty<int> PageCountProperty =
        AvaloniaProperty.Register<VisualPlotContainer, int>(nameof(PageCount), 1);

    /// <summary>
    /// Raised with the action bar's arguments passed through unchanged, but with this container as
    /// sender.
    /// </summary>
    public event EventHandler<ChartActionRequestedEventArgs>? ActionRequested;

    /// <summary>
    /// Raised on every enabled Previous click. The handler is expected to lower PageIndex, since
    /// this control never does.
    /// </summary>
    public event EventHandler? PreviousPageRequested;

    public event EventHandler? NextPageRequested;

    /// <summary>
    /// Child controls are created once in the constructor and never replaced; every property change
    /// writes into these same instances.
    /// </summary>
    private readonly TextBlock _titleText;
    private readonly TextBlock _subtitleText;
    private readonly ChartActionBar _actionBar;
    private readonly Border _warningBorder;
    private readonly TextBlock _warningText;
    private readonly ContentControl _plotHost;
    private readonly ScrollViewer _plotScroller;
    private readonly ContentControl _legendHost;
    private readonly StackPanel _pager;
    private readonly TextBlock _pageText;
    private readonly Button _previousPageButton;
    private readonly Button _nextPageButton;

    public VisualPlotContainer()
    {
        _titleText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };

        _subtitleText = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.72,
            TextWrapping = TextWrapping.Wrap
        };

        var heading = new StackPanel { Spacing = 2 };
        heading.Children.Add(_titleText);
        heading.Children.Add(_subtitleText);

        _actionBar = new ChartActionBar();
        // Forwards requests so subscribers only need to know the container, not the inner bar.
        _actionBar.ActionRequested += (_, args) => ActionRequested?.Invoke(this, args);
        // Carries toggle changes made in the bar back up. SetCurrentValue keeps any binding on
        // ToggleIsChecked in place, where SetValue would replace it. The resulting
        // OnPropertyChanged writes the same value back into the bar. Setting an Avalonia property
        // to the value it already holds raises no change, so the echo stops there.
        _actionBar.PropertyChanged += (_, e) =>
        {
            if (e.Property == ChartActionBar.ToggleIsCheckedProperty)
            {
                SetCurrentValue(ToggleIsCheckedProperty, _actionBar.ToggleIsChecked);
            }
        };

        // The star column lets the heading take the remaining width and wrap, while the Auto
        // column keeps the action bar at its natural width.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        Grid.SetColumn(heading, 0);
        Grid.SetColumn(_actionBar, 1);
        header.Children.Add(heading);
        header.Children.Add(_actionBar);

        _warningText = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        // A translucent fill with a more opaque border of the same colour. It stays hidden until
        // WarningText holds non-blank text.
        _warningBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(32, 238, 180, 70)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(150, 238, 180, 70)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 5),
            Child = _warningText,
            IsVisible = false
        };

        _plotHost = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };

        // Plot content larger than the star row scrolls in either direction instead of being
        // clipped.
        _plotScroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Content = _plotHost
        };

        _legendHost = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };

        _previousPageButton = CreatePageButton("Previous");
        _previousPageButton.Click += (_, _) => PreviousPageRequested?.Invoke(this, EventArgs.Empty);

        _nextPageButton = CreatePageButton("Next");
        _nextPageButton.Click += (_, _) => NextPageRequested?.Invoke(this, EventArgs.Empty);

        _pageText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Hidden until UpdatePager finds more than one page.
        _pager = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 6,
            IsVisible = false
        };
        _pager.Children.Add(_previousPageButton);
        _pager.Children.Add(_pageText);
        _pager.Children.Add(_nextPageButton);

        // Rows in order: header, warning, plot (the star row takes the leftover height), legend,
        // pager. Hidden children in Auto rows measure to zero height.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
            RowSpacing = 7
        };

        root.Children.Add(header);
        root.Children.Add(_warningBorder);
        root.Children.Add(_plotScroller);
        root.Children.Add(_legendHost);
        root.Children.Add(_pager);

        Content = root;

        // Rows can be set after the children are added, because Grid reads the attached Row value
        // during layout.
        Grid.SetRow(header, 0);
        Grid.SetRow(_warningBorder, 1);
        Grid.SetRow(_plotScroller, 2);
        Grid.SetRow(_legendHost, 3);
        Grid.SetRow(_pager, 4);

        // Default values never raise OnPropertyChanged, so this call is what fills the children at
        // startup. For example, it makes the pager read "Page 1 of 1" and stay hidden.
        UpdateAll();
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string ChartKey
    {
        get => GetValue(ChartKeyProperty);
        set => SetValue(ChartKeyProperty, value);
    }

    public int Count
    {
        get => GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    public bool CanResetView
    {
        get => GetValue(CanResetViewProperty);
        set => SetValue(CanResetViewProperty, value);
    }

    public string ToggleLabel
    {
        get => GetValue(ToggleLabelProperty);
        set => SetValue(ToggleLabelProperty, value);
    }

    public string ToggleToolTip
    {
        get => GetValue(ToggleToolTipProperty);
        set => SetValue(ToggleToolTipProperty, value);
    }

    public bool ToggleIsChecked
    {
        get => GetValue(ToggleIsCheckedProperty);
        set => SetValue(ToggleIsCheckedProperty, value);
    }

    /// <summary>Chart-specific controls shown in the action bar.</summary>
    public Control? ActionAreaContent
    {
        get => GetValue(ActionAreaContentProperty);
        set => SetValue(ActionAreaContentProperty, value);
    }

    /// <summary>Chart graphics, text, or a table.</summary>
    public Control? PlotContent
    {
        get => GetValue(PlotContentProperty);
        set => SetValue(PlotContentProperty, value);
    }

    /// <summary>Optional content below the chart area, such as discrete legend/swatches.</summary>
    public Control? LegendContent
    {
        get => GetValue(LegendContentProperty);
        set => SetValue(LegendContentProperty, value);
    }

    /// <summary>Optional warning text. Blank text hides the row.</summary>
    public string WarningText
    {
        get => GetValue(WarningTextProperty);
        set => SetValue(WarningTextProperty, value);
    }

    public int PageIndex
    {
        get => GetValue(PageIndexProperty);
        set => SetValue(PageIndexProperty, value);
    }

    public int PageCount
    {
        get => GetValue(PageCountProperty);
        set => SetValue(PageCountProperty, value);
    }

    /// <summary>
    /// Exposes the live child instances within the assembly. Changes made through them can be
    /// overwritten by the next property change on the container.
    /// </summary>
    internal ChartActionBar ActionBar => _actionBar;
    internal Button PreviousPageButton => _previousPageButton;
    internal Button NextPageButton => _nextPageButton;
    internal ScrollViewer PlotScroller => _plotScroller;

    /// <summary>
    /// Each branch handles exactly one property and returns. A new property needs both a branch
    /// here and a matching line in UpdateAll, or it will be wrong either at startup or after
    /// changes.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == TitleProperty)
        {
            _titleText.Text = Title;
            return;
        }

        if (change.Property == SubtitleProperty)
        {
            _subtitleText.Text = Subtitle;
            // A null, empty or whitespace-only subtitle hides its line, so the heading shows only
            // the title.
            _subtitleText.IsVisible = !string.IsNullOrWhiteSpace(Subtitle);
            return;
        }

        if (change.Property == ChartKeyProperty)
        {
            _actionBar.ChartKey = ChartKey;
            return;
        }

        if (change.Property == CountProperty)
        {
            _actionBar.Count = Count;
            return;
        }

        if (change.Property == CanResetViewProperty)
        {
            _actionBar.CanResetView = CanResetView;
            return;
        }

        if (change.Property == ToggleLabelProperty)
        {
            _actionBar.ToggleLabel = ToggleLabel;
            return;
        }

        if (change.Property == ToggleToolTipProperty)
        {
            _actionBar.ToggleToolTip = ToggleToolTip;
            return;
        }

        // Values flow from here into the action bar, and toggle changes in the bar flow back. A
        // binding on ToggleIsChecked that gives no mode is TwoWay because of the registration
        // default.
        if (change.Property == ToggleIsCheckedProperty)
        {
            _actionBar.ToggleIsChecked = ToggleIsChecked;
            return;
        }

        if (change.Property == ActionAreaContentProperty)
        {
            _actionBar.PropertiesContent = ActionAreaContent;
            return;
        }

        if (change.Property == PlotContentProperty)
        {
            // Replaces the plot inside the scroller. Null leaves the plot row empty but still
            // taking the star height.
            _plotHost.Content = PlotContent;
            return;
        }

        if (change.Property == LegendContentProperty)
        {
            _legendHost.Content = LegendContent;
            // With no legend the row is hidden, so it takes no height.
            _legendHost.IsVisible = LegendContent != null;
            return;
        }

        if (change.Property == WarningTextProperty)
        {
            UpdateWarning();
            return;
        }

        // The label and both button states depend on index and count together, so a change to
        // either recomputes all of them.
        if (change.Property == PageIndexProperty || change.Property == PageCountProperty)
        {
            UpdatePager();
        }
    }

    /// <summary>
    /// Mirrors every OnPropertyChanged branch in one pass. It is used only at construction.
    /// </summary>
    private void UpdateAll()
    {
        _titleText.Text = Title;
        _subtitleText.Text = Subtitle;
        _subtitleText.IsVisible = !string.IsNullOrWhiteSpace(Subtitle);
        _actionBar.ChartKey = ChartKey;
        _actionBar.Count = Count;
        _actionBar.CanResetView = CanResetView;
        _actionBar.ToggleLabel = ToggleLabel;
        _actionBar.ToggleToolTip = ToggleToolTip;
        _actionBar.ToggleIsChecked = ToggleIsChecked;
        _actionBar.PropertiesContent = ActionAreaContent;
        _plotHost.Content = PlotContent;
        _legendHost.Content = LegendContent;
        _legendHost.IsVisible = LegendContent != null;
        UpdateWarning();
        UpdatePager();
    }

    /// <summary>
    /// Whitespace-only text is still copied into the block, but the band stays hidden. Setting
    /// WarningText to blank hides it again.
    /// </summary>
    private void UpdateWarning()
    {
        _warningText.Text = WarningText;
        _warningBorder.IsVisible = !string.IsNullOrWhiteSpace(WarningText);
    }

    /// <summary>
    /// PageCount is floored at 1 and PageIndex is clamped into range before use. Example: PageCount
    /// 5 with PageIndex 7 gives index 4, so the label reads "Page 5 of 5", Previous is enabled,
    /// Next is disabled and the pager is shown. PageIndex -3 gives index 0 and disables Previous.
    /// PageCount 0 gives "Page 1 of 1" with both buttons disabled and the pager hidden. The N0
    /// format adds the current culture's group separators, so a count of 1200 shows as "1,200"
    /// under an English culture.
    /// </summary>
    private void UpdatePager()
    {
        var count = Math.Max(1, PageCount);
        var index = Math.Clamp(PageIndex, 0, count - 1);

        _pageText.Text = $"Page {index + 1:N0} of {count:N0}";
        _previousPageButton.IsEnabled = index > 0;
        _nextPageButton.IsEnabled = index + 1 < count;
        _pager.IsVisible = count > 1;
    }

    /// <summary>
    /// Builds both pager buttons alike. The "ghost" class lets styles target them, and MinWidth
    /// keeps "Previous" and "Next" the same minimum width.
    /// </summary>
    private static Button CreatePageButton(string label)
    {
        return new Button
        {
            Content = label,
            Classes = { "ghost" },
            FontSize = 10,
            MinWidth = 64,
            Padding = new Thickness(6, 3)
        };
    }
}
