/*
 * Maps a zero-based series index to a "#RRGGBB" chart color, first from a fixed list of eighteen
 * entries and then from a generated HSL color converted to hex.
 */
using System;
using System.Collections.Generic;

namespace Talbevia.Core.Models;

public static class ClassificationChartPalette
{
    public static IReadOnlyList<string> HexColors { get; } = Array.AsReadOnly(
    [
        "#62C7B4", "#64A7FF", "#D7B85F", "#F06C64", "#B58BE8",
        "#7CC36D", "#E98AB0", "#61C3E6", "#F39C5A", "#B9D95C",
        "#45D6A8", "#4D79D8", "#8F70D6", "#D96DD2", "#D95C82",
        "#C98A61", "#9DB7C4", "#F2F4F6"
    ]);

    /// <summary>
    /// Returns a stable categorical color for a zero-based series index. Indices beyond
    /// the curated palette receive a procedurally generated dark-theme color so callers
    /// never need an external color library.
    /// </summary>
    public static string GetHexColor(int seriesIndex)
    {
        // Negative indices are rejected, so every valid index maps to exactly one color.
        if (seriesIndex < 0) throw new ArgumentOutOfRangeException(nameof(seriesIndex));
        if (seriesIndex < HexColors.Count) return HexColors[seriesIndex];

        int extra = seriesIndex - HexColors.Count;
        // The hue advances by a fixed step modulo 360 per extra index, so index 18 (extra 0) gets
        // hue 23.
        double hue = (23d + extra * 137.50776405003785d) % 360d;
        // The remainder binds before the multiply, so saturation cycles 0.68, 0.74, 0.80 while
        // lightness alternates 0.60 and 0.70.
        double saturation = 0.68d + extra % 3 * 0.06d;
        double lightness = extra % 2 == 0 ? 0.60d : 0.70d;
        return HslToHex(hue, saturation, lightness);
    }

    private static string HslToHex(double hue, double saturation, double lightness)
    {
        // Standard HSL-to-RGB conversion; for index 18, chroma is (1 − |1.2 − 1|) × 0.68 = 0.544.
        double chroma = (1d - Math.Abs(2d * lightness - 1d)) * saturation;
        double segment = hue / 60d;
        double second = chroma * (1d - Math.Abs(segment % 2d - 1d));
        var (red, green, blue) = segment switch
        {
            < 1 => (chroma, second, 0d),
            < 2 => (second, chroma, 0d),
            < 3 => (0d, chroma, second),
            < 4 => (0d, second, chroma),
            < 5 => (second, 0d, chroma),
            _ => (chroma, 0d, second)
        };

        // Adding the offset lifts each channel to the target lightness; index 18 gives offset
        // 0.328 and yields #DE8954.
        double offset = lightness - chroma / 2d;
        byte ToByte(double value) => (byte)Math.Round((value + offset) * 255d);
        return $"#{ToByte(red):X2}{ToByte(green):X2}{ToByte(blue):X2}";
    }
}
