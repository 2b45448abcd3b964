/*
 * Builds a compact row of chart actions for a host view: an item-count label, CSV, SVG and BMP
 * export buttons and an options button, plus an optional reset button, properties toggle with
 * popup, and custom toggle that are inserted into the row only when needed. Each export, options
 * or reset click raises ActionRequested with the current ChartKey and the action kind, and the
 * host performs the action. Styled properties drive the UI: OnPropertyChanged calls the Update
 * methods, which add, remove, reorder, show, hide, enable or check the child controls. The two
 * toggles write their state back through SetCurrentValue, so the two-way ToggleIsChecked and
 * ArePropertiesOpen properties stay in sync with the buttons.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;

namespace Talbevia.Avalonia.Controls;

/// <summary>
/// A compact, reusable action area for a chart.
/// </summary>
public sealed class ChartActionBar : UserControl
{
    /// <summary>
    /// Not shown in the UI; it is read at click time and copied into every ActionRequested event so
    /// one handler can tell several bars apart.
    /// </summary>
    public static readonly StyledProperty<string> ChartKeyProperty =
        AvaloniaProperty.Register<ChartActionBar, string>(nameof(ChartKey), string.Empty);

    public static readonly StyledProperty<int> CountProperty =
        AvaloniaProperty.Register<ChartActionBar, int>(nameof(Count), 0);

    public static readonly StyledProperty<bool> CanResetViewProperty =
        AvaloniaProperty.Register<ChartActionBar, bool>(nameof(CanResetView), false);

    public static readonly StyledProperty<string> ToggleLabelProperty =
        AvaloniaProperty.Register<ChartActionBar, string>(nameof(ToggleLabel), string.Empty);

    public static readonly StyledProperty<string> ToggleToolTipProperty =
        AvaloniaProperty.Register<ChartActionBar, string>(nameof(ToggleToolTip), string.Empty);

    /// <summary>
    /// Two-way by default so a click on the custom toggle, written back via SetCurrentValue,
    /// reaches a bound view model.
    /// </summary>
    public static readonly StyledProperty<bool> ToggleIsCheckedProperty =
        AvaloniaProperty.Register<ChartActionBar, bool>(
            nameof(ToggleIsChecked),
            false,
            defaultBindingMode: global::Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<Control?> PropertiesContentProperty =
        AvaloniaProperty.Register<ChartActionBar, Control?>(nameof(PropertiesContent));

    /// <summary>
    /// Two-way so closing the popup, by click or light dismiss, is reported back to a bound source.
    /// </summary>
    public static readonly StyledProperty<bool> ArePropertiesOpenProperty =
        AvaloniaProperty.Register<ChartActionBar, bool>(
            nameof(ArePropertiesOpen),
            false,
            defaultBindingMode: global::Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// Hides only the count text, the three export buttons and the options button; the reset,
    /// properties and custom toggle buttons ignore it.
    /// </summary>
    public static readonly StyledProperty<bool> ShowExportActionsProperty =
        AvaloniaProperty.Register<ChartActionBar, bool>(nameof(ShowExportActions), true);

    private readonly WrapPanel _panel;
    private readonly TextBlock _countText;
    private readonly Button _resetButton;
    private readonly ToggleButton _propertiesButton;
    private readonly ToggleButton _toggleButton;
    private readonly ContentControl _propertiesHost;
    private readonly Popup _propertiesPopup;
    private readonly Button _optionsButton;
    /// <summary>
    /// The CSV, SVG and BMP buttons, kept together because visibility and enabled state are always
    /// set for all three at once.
    /// </summary>
    private readonly Button[] _exportButtons;

    public ChartActionBar()
    {
        _countText = new TextBlock
        {
            Classes = { "field-value" },
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 10,
            Margin = new Thickness(0, 1, 2, 1)
        };
        ToolTip.SetTip(_countText, "Chart item count");

        // Created but not added to the panel; UpdateResetButton inserts it only while CanResetView
        // is true.
        _resetButton = CreateButton("Fit", ChartActionKind.Reset, "Reset zoom to fit the current data");

        _propertiesButton = new ToggleButton
        {
            Content = "Props",
            Classes = { "chart-toggle" },
            FontSize = 10,
            MinWidth = 0,
            Margin = new Thickness(1),
            IsVisible = false
        };
        ToolTip.SetTip(_propertiesButton, "Show plot properties");
        // SetCurrentValue changes the value without replacing a binding on ArePropertiesOpen; the
        // resulting property change then opens or closes the popup.
        _propertiesButton.Click += (_, _) => SetCurrentValue(ArePropertiesOpenProperty, _propertiesButton.IsChecked == true);

        _propertiesHost = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };

        // Anchored to the properties button and light-dismissable, so a click outside closes it
        // and raises Closed.
        _propertiesPopup = new Popup
        {
            PlacementTarget = _propertiesButton,
            Placement = global::Avalonia.Controls.PlacementMode.RightEdgeAlignedTop,
            HorizontalOffset = 4,
            IsLightDismissEnabled = true,
            Child = new Border
            {
                Width = 560,
                MaxHeight = 720,
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#303A45")),
                BorderBrush = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#AEB7C1")),
                BorderThickness = new Thickness(1),
                BoxShadow = new global::Avalonia.Media.BoxShadows(new global::Avalonia.Media.BoxShadow
                {
                    Blur = 14,
                    OffsetX = 0,
                    OffsetY = 4,
                    Color = global::Avalonia.Media.Color.FromArgb(110, 0, 0, 0)
                }),
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    Content = _propertiesHost
                }
            }
        };
        // Keeps ArePropertiesOpen false after any close, including light dismiss, so the button
        // unchecks and the next click can reopen it.
        _propertiesPopup.Closed += (_, _) => SetCurrentValue(ArePropertiesOpenProperty, false);

        _toggleButton = new ToggleButton
        {
            Classes = { "chart-toggle" },
            FontSize = 10,
            MinWidth = 0,
            Margin = new Thickness(1)
        };
        // Pushes the button state into ToggleIsChecked; OnPropertyChanged then writes the same
        // value back to the button.
        _toggleButton.Click += (_, _) => SetCurrentValue(ToggleIsCheckedProperty, _toggleButton.IsChecked == true);

        var copyCsv = CreateButton("CSV", ChartActionKind.Data, "Copy chart data as CSV");
        var copySvg = CreateButton("SVG", ChartActionKind.Svg, "Copy editable SVG");
        var saveBmp = CreateButton("BMP", ChartActionKind.Bmp, "Save bitmap image");
        _exportButtons = new[] { copyCsv, copySvg, saveBmp };
        _optionsButton = CreateButton("?", ChartActionKind.Options, "Show chart details and export context");

        // Starting order is count, CSV, SVG, BMP, options; the optional buttons are inserted just
        // after the count text by index, so that text must stay first.
        _panel = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            ItemHeight = 24,
            Children =
            {
                _countText,
                copyCsv,
                copySvg,
                saveBmp,
                _optionsButton
            }
        };

        // The popup sits in the same Grid as the panel so it is part of this control's tree while
        // it displays beside the properties button.
        Content = new Grid
        {
            Children =
            {
                _panel,
                _propertiesPopup
            }
        };

        // Order matters: the reset button must be placed before the properties and custom toggle
        // buttons compute their positions relative to it.
        UpdateResetButton();
        UpdatePropertiesButton();
        UpdateToggleButton();
        UpdateCountText();
        UpdateActionVisibility();
        UpdateExportAvailability();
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

    /// <summary>
    /// Optional plot-specific controls shown in a popup beside the properties button.
    /// Assign a single control; hosts can combine multiple shared controls in a panel.
    /// </summary>
    public Control? PropertiesContent
    {
        get => GetValue(PropertiesContentProperty);
        set => SetValue(PropertiesContentProperty, value);
    }

    public bool ArePropertiesOpen
    {
        get => GetValue(ArePropertiesOpenProperty);
        set => SetValue(ArePropertiesOpenProperty, value);
    }

    /// <summary>
    /// Shows the item count and the data, SVG, BMP, and options buttons. The export
    /// buttons are disabled when the chart has no items; the property controls remain
    /// independently available.
    /// </summary>
    public bool ShowExportActions
    {
        get => GetValue(ShowExportActionsProperty);
        set => SetValue(ShowExportActionsProperty, value);
    }

    /// <summary>
    /// Raised synchronously from the button click handlers; the bar performs no action itself.
    /// </summary>
    public event EventHandler<ChartActionRequestedEventArgs>? ActionRequested;

    /// <summary>
    /// Exposes internal child controls within the assembly without making them public.
    /// </summary>
    internal WrapPanel ActionPanel => _panel;
    internal ToggleButton PropertiesButton => _propertiesButton;
    internal Popup PropertiesPopup => _propertiesPopup;

    /// <summary>
    /// Each branch returns after refreshing only the parts that depend on the changed property.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == CountProperty)
        {
            UpdateCountText();
            UpdateExportAvailability();
            return;
        }

        if (change.Property == CanResetViewProperty)
        {
            UpdateResetButton();
            UpdateToggleButton();
            UpdateExportAvailability();
            return;
        }

        if (change.Property == ToggleLabelProperty ||
            change.Property == ToggleToolTipProperty)
        {
            UpdateToggleButton();
            return;
        }

        if (change.Property == ToggleIsCheckedProperty)
        {
            // Mirrors an external change such as a binding update onto the button; setting the
            // same value again after a click changes nothing.
            _toggleButton.IsChecked = ToggleIsChecked;
            return;
        }

        if (change.Property == PropertiesContentProperty)
        {
            _propertiesHost.Content = PropertiesContent;
            UpdatePropertiesButton();
            return;
        }

        if (change.Property == ArePropertiesOpenProperty)
        {
            // The popup opens only when there is content, so with PropertiesContent null the
            // property can be true while the button stays unchecked and the popup closed.
            var open = ArePropertiesOpen && PropertiesContent != null;
            _propertiesButton.IsChecked = open;
            _propertiesPopup.IsOpen = open;
            return;
        }

        if (change.Property == ShowExportActionsProperty)
            UpdateActionVisibility();
    }

    private Button CreateButton(string label, ChartActionKind action, string tooltip)
    {
        var button = new Button
        {
            Content = label,
            Classes = { "ghost" },
            Padding = new Thickness(4, 2),
            FontSize = 10,
            MinWidth = 0,
            Margin = new Thickness(1)
        };
        ToolTip.SetTip(button, tooltip);
        // The action is captured per button, but ChartKey is read at click time, so later key
        // changes reach the event.
        button.Click += (_, _) => ActionRequested?.Invoke(this, new ChartActionRequestedEventArgs(ChartKey, action));
        return button;
    }

    private void UpdateCountText()
    {
        _countText.Text = FormatCompactCount(Count);
    }

    private void UpdateResetButton()
    {
        // Contains is checked first so repeated calls neither add the button twice nor remove it
        // when absent.
        var isInPanel = _panel.Children.Contains(_resetButton);
        if (CanResetView && !isInPanel)
            _panel.Children.Insert(1, _resetButton);
        else if (!CanResetView && isInPanel)
            _panel.Children.Remove(_resetButton);
    }

    private void UpdateActionVisibility()
    {
        _countText.IsVisible = ShowExportActions;
        _optionsButton.IsVisible = ShowExportActions;
        foreach (var button in _exportButtons)
            button.IsVisible = ShowExportActions;
    }

    /// <summary>
    /// With no content the button is removed and the popup closed, and the Closed handler then sets
    /// ArePropertiesOpen to false if the popup was open.
    /// </summary>
    private void UpdatePropertiesButton()
    {
        var hasContent = PropertiesContent != null;
        var isInPanel = _panel.Children.Contains(_propertiesButton);
        if (!hasContent)
        {
            if (isInPanel)
                _panel.Children.Remove(_propertiesButton);
            _propertiesButton.IsVisible = false;
            _propertiesPopup.IsOpen = false;
            return;
        }

        _propertiesButton.IsVisible = true;
        // Places the button just after the reset button if present, otherwise just after the count
        // text; for example with the reset button at index 1 the target is index 2.
        var targetIndex = _panel.Children.Contains(_resetButton)
            ? _panel.Children.IndexOf(_resetButton) + 1
            : _panel.Children.IndexOf(_countText) + 1;
        if (!isInPanel)
            _panel.Children.Insert(targetIndex, _propertiesButton);
        else if (_panel.Children.IndexOf(_propertiesButton) != targetIndex)
        {
            _panel.Children.Remove(_propertiesButton);
            _panel.Children.Insert(targetIndex, _propertiesButton);
        }

        // Reopens the popup when content arrives while ArePropertiesOpen was already true, because
        // that property change was ignored while content was null.
        if (ArePropertiesOpen)
        {
            _propertiesButton.IsChecked = true;
            _propertiesPopup.IsOpen = true;
        }
    }

    private void UpdateToggleButton()
    {
        // A null, empty or whitespace label removes the toggle entirely; otherwise the trimmed
        // label becomes its content.
        var label = ToggleLabel?.Trim() ?? string.Empty;
        var isInPanel = _panel.Children.Contains(_toggleButton);
        if (string.IsNullOrWhiteSpace(label))
        {
            if (isInPanel)
                _panel.Children.Remove(_toggleButton);
            return;
        }

        _toggleButton.Content = label;
        _toggleButton.IsChecked = ToggleIsChecked;
        // Falls back to the label as tooltip when ToggleToolTip is blank.
        ToolTip.SetTip(_toggleButton, string.IsNullOrWhiteSpace(ToggleToolTip) ? label : ToggleToolTip);

        // Goes right after the properties button, else after the reset button, else after the
        // count text, giving the order count, reset, properties, toggle.
        var targetIndex = _panel.Children.Contains(_propertiesButton)
            ? _panel.Children.IndexOf(_propertiesButton) + 1
            : _panel.Children.Contains(_resetButton)
                ? _panel.Children.IndexOf(_resetButton) + 1
                : _panel.Children.IndexOf(_countText) + 1;
        if (!isInPanel)
        {
            _panel.Children.Insert(targetIndex, _toggleButton);
        }
        else if (_panel.Children.IndexOf(_toggleButton) != targetIndex)
        {
            _panel.Children.Remove(_toggleButton);
            _panel.Children.Insert(targetIndex, _toggleButton);
        }
    }

    /// <summary>
    /// Formats with the current culture; for example 1500 gives "1.5K", 1000 gives "1K", 2,340,000
    /// gives "2.3M" because "0.#" keeps one rounded decimal, and 999 gives "999".
    /// </summary>
    private static string FormatCompactCount(int count)
    {
        var magnitude = Math.Abs(count);
        if (magnitude >= 1000000)
            return (count / 1000000.0).ToString("0.#M");
        if (magnitude >= 1000)
        {
            return (count / 1000.0).ToString("0.#K");
        }
        return count.ToString("N0");
    }

    /// <summary>
    /// A count of zero or below disables the reset and export buttons; the options, properties and
    /// custom toggle buttons stay enabled.
    /// </summary>
    private void UpdateExportAvailability()
    {
        var hasItems = Count > 0;
        _resetButton.IsEnabled = hasItems;
        foreach (var button in _exportButtons)
            button.IsEnabled = hasItems;
    }
}

/// <summary>
/// Carries the bar's ChartKey and the requested action from a button click to ActionRequested
/// handlers.
/// </summary>
public sealed class ChartActionRequestedEventArgs : EventArgs
{
    public ChartActionRequestedEventArgs(string chartKey, ChartActionKind action)
    {
        ChartKey = chartKey;
        Action = action;
    }

    public string ChartKey { get; }
    public ChartActionKind Action { get; }
}
