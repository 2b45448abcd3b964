namespace Talbevia.Core.Services;

/// <summary>Normalises the workspace selected as a save destination without changing unrelated directories.</summary>
public static class TalbeviaOutputPath
{
    /// <summary>
    /// Collapses repeated trailing Talbevia output-container directories into a single one, so browsed workspace
    /// folders and older configuration that nest Talbevia more than once resolve to the same location.
    /// </summary>
    public static string NormalizeOutputRoot(string path)
    {
        // A blank path is returned as given and is not resolved.
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        // A relative path is resolved against the current directory.
        string normalized = Path.GetFullPath(path);
        // This steps up while both the folder and its parent are named Talbevia, so
        // .../data/Talbevia/Talbevia/Talbevia becomes .../data/Talbevia. A single Talbevia folder is kept.
        while (Path.GetFileName(normalized)
               .Equals("Talbevia", StringComparison.OrdinalIgnoreCase))
        {
            DirectoryInfo? parent = Directory.GetParent(normalized);
            if (parent is null || !parent.Name.Equals("Talbevia", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            normalized = parent.FullName;
        }

        return normalized;
    }
}
