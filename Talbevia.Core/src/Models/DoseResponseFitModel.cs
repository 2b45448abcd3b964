/*
 * Dose-response fit models: four-parameter logistic and variants fixing floor, ceiling or both.
 */
using System.Collections.Immutable;

namespace Talbevia.Core.Models;

public enum DoseResponseFitModel
{
    FourParameterLogistic = 0,
    ThreeParameterLogisticFixedFloor = 1,
    ThreeParameterLogisticFixedCeiling = 2,
    LogisticFixedFloorAndCeiling = 3
}
