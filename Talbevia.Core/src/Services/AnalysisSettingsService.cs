using System.Text.Json;
using System.Text.Json.Serialization;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Reads and writes an analysis settings file: <see cref="AnalysisSettings"/> as indented JSON.
/// </summary>
public sealed class AnalysisSettingsService
{
    /// <summary>
    /// The same options as prediction recipes: camelCase names, enums as strings, names read
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        // Gate bounds default to infinities.
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public AnalysisSettings Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Parse(File.ReadAllText(Path.GetFullPath(path)));
    }

    public async Task<AnalysisSettings> LoadAsync(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Parse(await File.ReadAllTextAsync(Path.GetFullPath(path)).ConfigureAwait(false));
    }

    public void Save(AnalysisSettings settings, string path)
    {
        ArgumentNullException.ThrowIfNull(settings);
        File.WriteAllText(PrepareTarget(path), JsonSerializer.Serialize(settings, JsonOptions));
    }

    public async Task SaveAsync(AnalysisSettings settings, string path)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await File.WriteAllTextAsync(PrepareTarget(path), JsonSerializer.Serialize(settings, JsonOptions)).ConfigureAwait(false);
    }

    private static AnalysisSettings Parse(string json)
        => JsonSerializer.Deserialize<AnalysisSettings>(json, JsonOptions)
            ?? throw new InvalidDataException("Analysis settings JSON was empty or invalid.");

    /// <summary>
    /// Creates the target folder, so a first save into a new output folder succeeds.
    /// </summary>
    private static string PrepareTarget(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        return fullPath;
    }
}
