/*
 * Represents one well on a plate map. Its fill is chosen once at construction from the class
 * colour, the metadata flag and the observed flag. After that the fill never changes, and
 * IsSelected is the only mutable state. Changing IsSelected raises notifications for the border
 * properties, so bound views restyle the border without rebuilding the tile. StateLabel builds a
 * short summary text from the same flags.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Talbevia.Avalonia.Mvvm;

namespace Talbevia.Avalonia.ViewModels;

public sealed class WellTileViewModel : ObservableObject
{
    /// <summary>
    /// These static brushes are created once and shared by every tile instead of being built per
    /// tile.
    /// </summary>
    private static readonly IBrush MetadataBrush = new ImmutableSolidColorBrush(Color.Parse("#64A7FF"));
    private static readonly IBrush ObservedBrush = new ImmutableSolidColorBrush(Color.Parse("#62C7B4"));
    private static readonly IBrush EmptyBrush = new ImmutableSolidColorBrush(Color.Parse("#4C565F"));
    private static readonly IBrush SelectedBorderBrush = new ImmutableSolidColorBrush(Color.Parse("#F3F5F7"));
    private static readonly IBrush DefaultBorderBrush = new ImmutableSolidColorBrush(Color.Parse("#58636E"));
    private readonly IBrush _fillBrush;
    private bool _isSelected;

    public WellTileViewModel(
        string well,
        bool isObserved,
        bool hasMetadata = false,
        bool hasManualClassLayout = false,
        string classLayout = "",
        Color? classColor = null)
    {
        Well = well;
        IsObserved = isObserved;
        HasMetadata = hasMetadata;
        HasManualClassLayout = hasManualClassLayout;
        ClassLayout = classLayout;
        ClassColor = classColor;
        // The fill follows an order of precedence: a class colour wins, then metadata, then
        // observed, and otherwise the empty brush; for example, HasMetadata with no class colour
        // gives MetadataBrush even when the well is unobserved.
        IBrush? colourBrush = null;
        if (ClassColor.HasValue)
        {
            colourBrush = new ImmutableSolidColorBrush(ClassColor.Value);
        }

        IBrush fallbackBrush;
        if (HasMetadata)
        {
            fallbackBrush = MetadataBrush;
        }
        else if (IsObserved)
        {
            fallbackBrush = ObservedBrush;
        }
        else
        {
            fallbackBrush = EmptyBrush;
        }

        _fillBrush = colourBrush ?? fallbackBrush;
    }

    public string Well { get; }

    public bool IsObserved { get; }

    public bool HasMetadata { get; }

    public bool HasManualClassLayout { get; }

    public string ClassLayout { get; }

    public Color? ClassColor { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // BorderBrush and BorderThickness are derived from IsSelected, so they are
            // re-announced only when SetProperty reports a change.
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(BorderThickness));
            }
        }
    }

    public string StateLabel
    {
        get
        {
            var observedText = IsObserved ? "cells" : "no sampled cells";
            // A manual class layout also counts as having a plate-map row; for example, an
            // observed well "A1" with layout "ctrl" gives "A1: cells; ctrl".
            var metadataText = HasMetadata || HasManualClassLayout ? "; " + ClassLayout : "; no plate-map row";
            return Well + ": " + observedText + metadataText;
        }
    }

    public IBrush FillBrush => _fillBrush;

    public IBrush BorderBrush => IsSelected ? SelectedBorderBrush : DefaultBorderBrush;

    public double BorderThickness => IsSelected ? 2 : 1;
}
