/*
 * Names five chart actions as an enum, with Reset as 0.
 */
namespace Talbevia.Avalonia.Controls;

public enum ChartActionKind
{
    Reset,
    Data,
    Svg,
    Bmp,
    Options,
}
