namespace Talbevia.Avalonia.Services;

/// <summary>
/// A figure deck slide: its title and its SVG text.
/// </summary>
internal sealed record FigureDeckSlide(string Title, string Svg);
