/*
 * Where scan layout metadata comes from: manifest, inline, external, legacy or a combination.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talbevia.Core.Models;

public enum ScanLayoutMetadataSourceKind
{
    Manifest = 0,
    Inline = 1,
    External = 2,
    Legacy = 3,
    Combined = 4
}
