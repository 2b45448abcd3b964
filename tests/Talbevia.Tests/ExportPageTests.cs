using Avalonia.Headless.XUnit;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace Talbevia.Tests;

/// <summary>The Export page's figure deck, saved as the "Export all figures (PPTX)" button saves it.</summary>
public sealed class ExportPageTests
{
    [AvaloniaFact]
    public void ExportAllFigures_WritesOneSvgSlidePerFigureWithData()
    {
        var viewModel = ViewModelHarness.Launch();
        var path = Path.Combine(Directory.CreateTempSubdirectory("talbevia-deck-").FullName, viewModel.SuggestedFigureDeckFileName);

        ViewModelHarness.Run(viewModel.SaveAllCurrentFiguresPptxAsync(path));

        Assert.Contains(path, viewModel.ExportedFiles);
        using var deck = PresentationDocument.Open(path, false);
        var slides = deck.PresentationPart!.SlideParts.ToArray();
        // The example's figures: no health gate steps, no dose response fit yet; the threshold
        // figures are per scheme (WV2+).
        Assert.Equal(
            ["FOV density by metadata", "FOV density distribution", "FOV density heatmap", "Health scatter", "Population fractions", "Population scatter", "Threshold CPH - WV2+", "Threshold bars - WV2+", "Threshold plate view - WV2+"],
            slides.Select(slide => slide.Slide!.InnerText).Order(StringComparer.Ordinal));
        Assert.All(slides, slide => Assert.Equal("image/svg+xml", Assert.Single(slide.ImageParts).ContentType));
    }
}
