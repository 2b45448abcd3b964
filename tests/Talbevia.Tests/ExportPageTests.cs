using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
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

    [AvaloniaFact]
    public void ExportAllFigures_UnderACommaDecimalCulture_WritesDotDecimalCoordinates()
    {
        var viewModel = ViewModelHarness.Launch();
        var path = Path.Combine(Directory.CreateTempSubdirectory("talbevia-deck-").FullName, viewModel.SuggestedFigureDeckFileName);
        var commaCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        commaCulture.NumberFormat.NumberDecimalSeparator = ",";
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = commaCulture;
        try
        {
            ViewModelHarness.Run(viewModel.SaveAllCurrentFiguresPptxAsync(path));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        using var deck = PresentationDocument.Open(path, false);
        foreach (var image in deck.PresentationPart!.SlideParts.SelectMany(slide => slide.ImageParts))
        {
            using var stream = image.GetStream();
            var attributes = XDocument.Load(stream).Descendants().SelectMany(element => element.Attributes());
            Assert.DoesNotContain(attributes, attribute => Regex.IsMatch(attribute.Value, @"\d,\d"));
        }
    }
}
