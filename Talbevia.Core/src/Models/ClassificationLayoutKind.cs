/*
 * Classification layout as binary, multiclass or Unknown, which is zero and so the default.
 */
namespace Talbevia.Core.Models;

public enum ClassificationLayoutKind
{
    Unknown = 0,
    Binary = 1,
    Multiclass = 2
}
