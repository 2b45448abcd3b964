/*
 * Source of classification visualization data; None, being zero, is the default.
 */
namespace Talbevia.Core.Models;

public enum ClassificationVisualizationSource
{
    None = 0,
    HeldOutValidation = 1,
    CurrentDataset = 2
}
