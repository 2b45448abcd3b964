/*
 * Shows a cell image preview when the user hovers a scatter-plot point, and finds a remembered
 * settings file for an analysis manifest. Each hover increments an interlocked version counter. A
 * lookup waits for a debounce delay, then resolves and decodes on a thread-pool thread, and
 * applies the result on the UI thread only if no newer hover has arrived; stale bitmaps are
 * disposed. Image references are normalized and resolved against fully qualified paths, then
 * against suffixes under a list of search roots, with hits and misses cached in
 * _imageReferencePathCache. TIFFs are converted through OpenCV into cached PNGs, and failed
 * lookups produce a diagnostics report.
 */
using System.Security.Cryptography;
using System.Text;
using Talbevia.Avalonia.Mvvm;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using OpenCvSharp;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Entry point for hover changes from the plot. A null point means the pointer has left any
    /// point.
    /// </summary>
    public void HandleGatePointHover(ScatterPlotPoint? point)
    {
        // The version is bumped before any early return, so an in-flight lookup from an earlier
        // hover is discarded even when this call only clears the preview.
        var requestVersion = InvalidateHoverImagePreviewRequest();
        if (!EnableHoverImagePreview || point is null)
        {
            // An issue that has diagnostics stays on screen after the pointer leaves, so its
            // "Click for lookup details" text can still be acted on instead of vanishing.
            if (HoverImagePreviewStatusIsVisible && !string.IsNullOrWhiteSpace(HoverImagePreviewDiagnostics))
            {
                return;
            }

            ClearHoverImagePreview();
            return;
        }

        if (string.IsNullOrWhiteSpace(point.ImageReference))
        {
            ShowHoverImagePreviewIssue("Hovered cell has no cropped image reference.", "The hovered row did not contain an image reference column/value.");
            return;
        }

        // Fast path when the shown bitmap already belongs to this reference: only the text is
        // refreshed, with no debounce or reload. A cached null entry never matches here, because
        // _hoverImagePreviewPath is non-blank.
        if (!string.IsNullOrWhiteSpace(_hoverImagePreviewPath) &&
            _imageReferencePathCache.TryGetValue(NormalizeImageReference(point.ImageReference), out var cachedPath) &&
            string.Equals(_hoverImagePreviewPath, cachedPath, StringComparison.OrdinalIgnoreCase))
        {
            HoverImagePreviewTitle = FirstNonBlank(point.Label, Path.GetFileNameWithoutExtension(_hoverImagePreviewPath), "Cell image");
            HoverImagePreviewSubtitle = BuildHoverImageSubtitle(point, _hoverImagePreviewPath);
            HoverImagePreviewMessage = point.ImageReference;
            return;
        }

        // The placeholder appears at once. The lookup task is not awaited, so this method returns
        // before the image is resolved.
        HoverImagePreviewMessage = "Looking up " + FormatImageReferenceForDisplay(point.ImageReference) + "...";
        HoverImagePreviewDiagnostics = string.Empty;
        _ = ResolveHoverImagePreviewAfterDelayAsync(point, requestVersion);
    }

    /// <summary>
    /// The version is checked three times: after the debounce, so no file work is done for a hover
    /// that was already replaced; after the background resolve, so a bitmap nobody will show is
    /// disposed; and on the UI thread, because another hover can arrive while the dispatch is
    /// queued.
    /// </summary>
    private async Task ResolveHoverImagePreviewAfterDelayAsync(ScatterPlotPoint point, long requestVersion)
    {
        await Task.Delay(HoverImagePreviewDebounceMilliseconds).ConfigureAwait(false);
        if (!IsCurrentHoverImagePreviewRequest(requestVersion))
        {
            return;
        }

        // Resolution probes the file system and may decode a TIFF, so it runs off the UI thread.
        // That thread also writes to _imageReferencePathCache.
        var result = await Task.Run(() => ResolveHoverImagePreview(point)).ConfigureAwait(false);
        if (!IsCurrentHoverImagePreviewRequest(requestVersion))
        {
            result.Bitmap?.Dispose();
            return;
        }

        // Property setters run on the UI thread, at Background priority so they do not delay input
        // handling.
        await RunOnUiThreadAsync(() =>
        {
            if (IsCurrentHoverImagePreviewRequest(requestVersion))
            {
                ApplyHoverImagePreviewResult(point, result);
            }
            else
            {
                result.Bitmap?.Dispose();
            }
        }, DispatcherPriority.Background).ConfigureAwait(false);
    }

    /// <summary>
    /// Interlocked keeps the 64-bit counter consistent between the UI thread and the thread-pool
    /// continuations that read it.
    /// </summary>
    private long InvalidateHoverImagePreviewRequest()
    {
        return Interlocked.Increment(ref _hoverImagePreviewRequestVersion);
    }

    /// <summary>
    /// A request is current only while no later InvalidateHoverImagePreviewRequest call has
    /// happened.
    /// </summary>
    private bool IsCurrentHoverImagePreviewRequest(long requestVersion)
    {
        return Interlocked.Read(ref _hoverImagePreviewRequestVersion) == requestVersion;
    }

    /// <summary>
    /// Returns the full path of the applied settings file, or an empty string when none is found or
    /// loading throws; a load error is also reported through StatusMessage.
    /// </summary>
    private string TryApplyManifestSettings(FiveAnalysisManifest manifest, string manifestPath)
    {
        var settingsPath = ResolveManifestSettingsPath(manifest, manifestPath);
        if (string.IsNullOrWhiteSpace(settingsPath) || !File.Exists(settingsPath))
        {
            return string.Empty;
        }

        try
        {
            var settings = _settingsService.Load(settingsPath);
            // SettingsPath is assigned before ApplySettings runs, so it already holds the new path
            // if applying throws and the catch returns an empty string.
            SettingsPath = Path.GetFullPath(settingsPath);
            // The flag is raised only while ApplySettings runs, so other code can tell a manifest
            // restore apart from a user edit; the finally clears it even when ApplySettings
            // throws.
            _isRestoringManifestSettings = true;
            try
            {
                ApplySettings(settings);
            }
            finally
            {
                _isRestoringManifestSettings = false;
            }

            return SettingsPath;
        }
        catch (Exception ex)
        {
            StatusMessage = "Remembered settings load failed: " + ex.Message;
            return string.Empty;
        }
    }

    private static string ResolveManifestSettingsPath(FiveAnalysisManifest manifest, string manifestPath)
    {
        // Folders are tried in order: suggested output folder, plate Talbevia folders, then the
        // manifest's folder. The first folder with any match wins. Duplicates are dropped
        // case-insensitively.
        foreach (var folder in EnumerateManifestSettingsFolders(manifest, manifestPath)
                     .Where(folder => !string.IsNullOrWhiteSpace(folder))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The two fixed names are checked before any pattern search, in this order.
            foreach (var fileName in new[] { "talbevia-analysis.settings.json", "analysis_settings.json" })
            {
                var candidate = Path.Combine(folder, fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // Fallback for each folder: the most recently written file matching *settings*.json. A
            // folder that does not exist gives null and the search moves on.
            var folderSettings = Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*settings*.json")
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault()
                : null;

            if (!string.IsNullOrWhiteSpace(folderSettings))
            {
                return folderSettings;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Yields folders in priority order and may yield duplicates or missing folders; the caller
    /// filters them. Relative paths are made absolute against the process's current directory.
    /// </summary>
    private static IEnumerable<string> EnumerateManifestSettingsFolders(FiveAnalysisManifest manifest, string manifestPath)
    {
        if (!string.IsNullOrWhiteSpace(manifest.SuggestedOutputFolder))
        {
            yield return Path.GetFullPath(manifest.SuggestedOutputFolder);
        }

        foreach (var plateTalbeviaFolder in EnumerateManifestPlateTalbeviaFolders(manifest))
        {
            yield return plateTalbeviaFolder;
        }

        var manifestFolder = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
        if (!string.IsNullOrWhiteSpace(manifestFolder))
        {
            yield return manifestFolder;
        }
    }

    /// <summary>
    /// Explicit plate paths come first, then plate roots inferred from feature table paths; a
    /// feature path with no detectable root adds nothing.
    /// </summary>
    private static IEnumerable<string> EnumerateManifestPlateTalbeviaFolders(FiveAnalysisManifest manifest)
    {
        foreach (var platePath in manifest.SelectedAnalyses
                     .Select(item => item.PlatePath)
                     .Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            yield return Path.Combine(Path.GetFullPath(platePath), "Talbevia");
        }

        foreach (var featurePath in manifest.SelectedAnalyses.SelectMany(item => item.FeatureTablePaths))
        {
            var platePath = ResolvePlateRootPathFromFeaturePath(featurePath);
            if (!string.IsNullOrWhiteSpace(platePath))
            {
                yield return Path.Combine(platePath, "Talbevia");
            }
        }
    }

    /// <summary>
    /// Loading state for cell data. On a real change it also notifies IsProgressActive, which
    /// depends on it, and refreshes density load state.
    /// </summary>
    public bool IsCellDataLoading
    {
        get => _isCellDataLoading;
        private set
        {
            if (SetProperty(ref _isCellDataLoading, value))
            {
                OnPropertyChanged(nameof(IsProgressActive));
                NotifyDensityLoadStateChanged();
            }
        }
    }

    /// <summary>
    /// True while either a general busy operation or a cell data load is running.
    /// </summary>
    public bool IsProgressActive => IsBusy || IsCellDataLoading;

    /// <summary>
    /// A status text change also refreshes the density load state, as the loading flag does.
    /// </summary>
    public string CellDataLoadStatus
    {
        get => _cellDataLoadStatus;
        private set
        {
            if (SetProperty(ref _cellDataLoadStatus, value))
            {
                NotifyDensityLoadStateChanged();
            }
        }
    }

    private static string? ResolvePlateRootPathFromFeaturePath(string featurePath)
    {
        // A blank feature path leaves folder null, so the loop does not run and the method returns
        // an empty string rather than null.
        var folder = string.IsNullOrWhiteSpace(featurePath) ? null : Path.GetDirectoryName(Path.GetFullPath(featurePath));
        // This walks upward from the feature table's folder. For /data/p1/Seg/Seg_01/f.csv, the
        // walk reaches "Seg" and returns /data/p1. A folder also counts as plate root when it
        // holds Talbevia together with a wavelength file or a Seg folder.
        for (var dir = string.IsNullOrWhiteSpace(folder) ? null : new DirectoryInfo(folder); dir is not null; dir = dir.Parent)
        {
            // The Seg test comes first at each level, so the nearest Seg ancestor wins over any
            // marker folder higher up.
            if (string.Equals(dir.Name, "Seg", StringComparison.OrdinalIgnoreCase) &&
                dir.Parent is not null)
            {
                return dir.Parent.FullName;
            }

            // Example: for /data/p2/run/f.csv, where run has no Talbevia folder but /data/p2 has
            // Talbevia and WavelengthSettings.XML, the walk returns /data/p2.
            if (Directory.Exists(Path.Combine(dir.FullName, "Talbevia")) &&
                (File.Exists(Path.Combine(dir.FullName, "WavelengthSettings.XML")) ||
                 File.Exists(Path.Combine(dir.FullName, "WavelengthNotes.xml")) ||
                 Directory.Exists(Path.Combine(dir.FullName, "Seg"))))
            {
                return dir.FullName;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Runs on a thread-pool thread and returns a result object instead of touching view-model
    /// properties.
    /// </summary>
    private HoverImagePreviewResult ResolveHoverImagePreview(ScatterPlotPoint point)
    {
        var imageReference = point.ImageReference ?? string.Empty;
        if (!TryResolveImageReference(imageReference, out var imagePath))
        {
            return HoverImagePreviewResult.Issue(
                "Image not found for " + FormatImageReferenceForDisplay(imageReference) + ". Click for lookup details.",
                BuildImageLookupDiagnostics(imageReference));
        }

        try
        {
            return HoverImagePreviewResult.Loaded(imagePath, LoadHoverPreviewBitmap(imagePath));
        }
        catch (Exception ex)
        {
            // A reference whose file exists but cannot be decoded is cached as a miss, so later
            // hovers report "Image not found" without trying to decode again.
            _imageReferencePathCache[NormalizeImageReference(imageReference)] = null;
            return HoverImagePreviewResult.Issue(
                $"Image could not be loaded: {Path.GetFileName(imagePath)}. {ex.Message} Click for lookup details.",
                BuildImageLookupDiagnostics(imageReference, imagePath, ex.Message));
        }
    }

    /// <summary>
    /// Runs on the UI thread. A result with neither a bitmap nor a message leaves the current
    /// preview unchanged.
    /// </summary>
    private void ApplyHoverImagePreviewResult(ScatterPlotPoint point, HoverImagePreviewResult result)
    {
        if (result.Bitmap is not null && !string.IsNullOrWhiteSpace(result.ImagePath))
        {
            HoverImagePreviewBitmap = result.Bitmap;
            _hoverImagePreviewPath = result.ImagePath;
            HoverImagePreviewTitle = FirstNonBlank(point.Label, Path.GetFileNameWithoutExtension(result.ImagePath), "Cell image");
            HoverImagePreviewSubtitle = BuildHoverImageSubtitle(point, result.ImagePath);
            HoverImagePreviewMessage = point.ImageReference ?? string.Empty;
            // HoverImagePreviewIsVisible is derived, so its change is raised by hand after the
            // bitmap and path are set.
            OnPropertyChanged(nameof(HoverImagePreviewIsVisible));
        }
        else if (!string.IsNullOrWhiteSpace(result.Message))
        {
            ShowHoverImagePreviewIssue(result.Message, result.Diagnostics);
        }
    }

    /// <summary>
    /// TIFF files go through OpenCV; every other extension is passed straight to the Avalonia
    /// Bitmap constructor.
    /// </summary>
    private static Bitmap LoadHoverPreviewBitmap(string imagePath)
    {
        return IsTiffPath(imagePath)
            ? LoadTiffPreviewBitmapWithOpenCv(imagePath)
            : new Bitmap(imagePath);
    }

    /// <summary>
    /// Decoding happens only when no cached PNG exists for this file version; otherwise the cached
    /// PNG is opened directly.
    /// </summary>
    private static Bitmap LoadTiffPreviewBitmapWithOpenCv(string imagePath)
    {
        var cachedPreviewPath = BuildTiffPreviewCachePath(imagePath);
        if (!File.Exists(cachedPreviewPath))
        {
            var cacheFolder = Path.GetDirectoryName(cachedPreviewPath);
            if (!string.IsNullOrWhiteSpace(cacheFolder))
            {
                Directory.CreateDirectory(cacheFolder);
            }

            // AnyDepth with AnyColor keeps 16-bit or float samples and the source channel count
            // instead of forcing 8-bit BGR.
            using var tiff = Cv2.ImRead(imagePath, ImreadModes.AnyDepth | ImreadModes.AnyColor);
            if (tiff.Empty())
            {
                throw new InvalidOperationException("OpenCV could not decode TIFF image: " + imagePath);
            }

            // 8-bit images are cloned unchanged; other depths are stretched by min and max.
            // Example: 16-bit values from 100 to 4100 map 100 to 0, 4100 to 255 and 2100 to about
            // 128.
            using var previewImage = tiff.Depth() == MatType.CV_8U ? tiff.Clone() : NormalizeToEightBit(tiff);
            // ImWrite picks the PNG encoder from the .png extension and returns false on failure,
            // so the failure is turned into an exception here.
            if (!Cv2.ImWrite(cachedPreviewPath, previewImage))
            {
                throw new InvalidOperationException("OpenCV could not write TIFF preview PNG: " + cachedPreviewPath);
            }
        }

        return new Bitmap(cachedPreviewPath);
    }

    /// <summary>
    /// Returns a new Mat that the caller owns and must dispose; the caller does so with a using
    /// declaration.
    /// </summary>
    private static Mat NormalizeToEightBit(Mat source)
    {
        var normalized = new Mat();
        Cv2.Normalize(source, normalized, 0, 255, NormTypes.MinMax, MatType.CV_8U);
        return normalized;
    }

    /// <summary>
    /// The key mixes full path, size and last write time, so changing the source file produces a
    /// new cache file name instead of reusing a stale preview. The first 16 hex characters, or 64
    /// bits, of the SHA-256 digest are kept. Result:
    /// &lt;temp&gt;/Talbevia/image-preview-cache/&lt;name&gt;-&lt;16 hex&gt;.png.
    /// </summary>
    private static string BuildTiffPreviewCachePath(string imagePath)
    {
        var info = new FileInfo(imagePath);
        var stamp = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stamp))).Substring(0, 16).ToLowerInvariant();
        var safeName = SanitizeFileName(Path.GetFileNameWithoutExtension(imagePath));
        return Path.Combine(Path.GetTempPath(), "Talbevia", "image-preview-cache", safeName + "-" + hash + ".png");
    }

    /// <summary>
    /// Replaces each character that the platform forbids in file names with an underscore. A blank
    /// result becomes "cell-image".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var safe = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "cell-image" : safe;
    }

    /// <summary>
    /// Resets everything, including diagnostics. Clearing _hoverImagePreviewPath stops the fast
    /// path in HandleGatePointHover from matching a preview that is gone.
    /// </summary>
    private void ClearHoverImagePreview()
    {
        _hoverImagePreviewPath = string.Empty;
        HoverImagePreviewBitmap = null;
        HoverImagePreviewTitle = string.Empty;
        HoverImagePreviewSubtitle = string.Empty;
        HoverImagePreviewMessage = string.Empty;
        HoverImagePreviewDiagnostics = string.Empty;
        OnPropertyChanged(nameof(HoverImagePreviewIsVisible));
        OnPropertyChanged(nameof(HoverImagePreviewStatusIsVisible));
    }

    /// <summary>
    /// Same reset as ClearHoverImagePreview, except that the message and diagnostics are kept so
    /// the status area shows the issue.
    /// </summary>
    private void ShowHoverImagePreviewIssue(string message, string diagnostics)
    {
        _hoverImagePreviewPath = string.Empty;
        HoverImagePreviewBitmap = null;
        HoverImagePreviewTitle = string.Empty;
        HoverImagePreviewSubtitle = string.Empty;
        HoverImagePreviewMessage = message;
        HoverImagePreviewDiagnostics = diagnostics;
        OnPropertyChanged(nameof(HoverImagePreviewIsVisible));
        OnPropertyChanged(nameof(HoverImagePreviewStatusIsVisible));
    }

    /// <summary>
    /// Cache entries hold either a resolved full path or null for a miss. A miss is answered from
    /// the cache without probing the disk, so a file created later is not found while that entry
    /// remains.
    /// </summary>
    private bool TryResolveImageReference(string imageReference, out string imagePath)
    {
        imagePath = string.Empty;
        var normalizedReference = NormalizeImageReference(imageReference);
        if (string.IsNullOrWhiteSpace(normalizedReference))
        {
            return false;
        }

        if (_imageReferencePathCache.TryGetValue(normalizedReference, out var cachedPath))
        {
            imagePath = cachedPath ?? string.Empty;
            return !string.IsNullOrWhiteSpace(cachedPath);
        }

        // The first existing candidate wins, so candidate order decides between files that share a
        // name under different roots.
        foreach (var candidate in BuildImagePathCandidates(normalizedReference))
        {
            if (File.Exists(candidate))
            {
                imagePath = Path.GetFullPath(candidate);
                _imageReferencePathCache[normalizedReference] = imagePath;
                return true;
            }
        }

        _imageReferencePathCache[normalizedReference] = null;
        return false;
    }

    /// <summary>
    /// Lazy and ordered. First come fully qualified forms of the reference that exist. Then every
    /// root × suffix × extension combination is yielded whether or not it exists, and the caller
    /// checks. Duplicates are skipped case-insensitively.
    /// </summary>
    private IEnumerable<string> BuildImagePathCandidates(string imageReference)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var expanded in ExpandImageExtensions(imageReference))
        {
            if (Path.IsPathFullyQualified(expanded) &&
                File.Exists(expanded) &&
                seen.Add(expanded))
            {
                yield return expanded;
            }
        }

        // Example: "Seg_01/images/c5" gives suffixes "Seg_01/images/c5" and "c5", so each root R
        // is tried as R/Seg_01/images/c5 and then as R/c5, each followed by its extension
        // variants.
        var suffixes = BuildImageReferenceSuffixes(imageReference);
        foreach (var root in EnumerateImageSearchRoots())
        {
            foreach (var suffix in suffixes)
            {
                foreach (var expanded in ExpandImageExtensions(Path.Combine(root, suffix)))
                {
                    if (seen.Add(expanded))
                    {
                        yield return expanded;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Root order: custom folder; the parent of the feature table's folder, as images, Images and
    /// itself; each selected analysis folder the same way, skipping "-"; then Seg_* image folders.
    /// Only existing folders are added. Distinct keeps first occurrences, so on a case-insensitive
    /// file system "images" and "Images" collapse into one root.
    /// </summary>
    private IEnumerable<string> EnumerateImageSearchRoots()
    {
        var roots = new List<string>();
        AddImageSearchRoot(roots, ImageSearchFolderPath);

        if (!string.IsNullOrWhiteSpace(FeatureTablePath))
        {
            // For /data/p1/Seg/f.csv, segFolder is /data/p1/Seg and plateFolder is /data/p1.
            var segFolder = Path.GetDirectoryName(FeatureTablePath);
            var plateFolder = segFolder is null ? null : Directory.GetParent(segFolder)?.FullName;
            AddImageSearchRoot(roots, plateFolder is null ? null : Path.Combine(plateFolder, "images"));
            AddImageSearchRoot(roots, plateFolder is null ? null : Path.Combine(plateFolder, "Images"));
            AddImageSearchRoot(roots, plateFolder);
        }

        foreach (var analysis in SelectedAnalyses)
        {
            if (!string.IsNullOrWhiteSpace(analysis.AnalysisFolder) && analysis.AnalysisFolder != "-")
            {
                AddImageSearchRoot(roots, Path.Combine(analysis.AnalysisFolder, "images"));
                AddImageSearchRoot(roots, Path.Combine(analysis.AnalysisFolder, "Images"));
                AddImageSearchRoot(roots, analysis.AnalysisFolder);
            }
        }

        foreach (var folder in FindRelatedSegImageFolders())
        {
            AddImageSearchRoot(roots, folder);
        }

        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public string BuildImageLookupDiagnostics(string imageReference)
    {
        return BuildImageLookupDiagnostics(imageReference, null);
    }

    /// <summary>
    /// Rebuilds roots and candidates from scratch and probes the disk, so it costs about as much as
    /// a fresh lookup and does not use the path cache.
    /// </summary>
    private string BuildImageLookupDiagnostics(string imageReference, string? resolvedPath, string? loadError = null)
    {
        var normalizedReference = NormalizeImageReference(imageReference);
        var roots = EnumerateImageSearchRoots().ToArray();
        // The report lists at most 80 candidates, so later ones can be left out.
        var candidates = BuildImagePathCandidates(normalizedReference).Take(80).ToArray();
        var related = FindRelatedImageMatches(normalizedReference, roots).ToArray();
        var segImageFolders = FindRelatedSegImageFolders().ToArray();

        var builder = new StringBuilder();
        builder.AppendLine("Cell image lookup");
        builder.AppendLine();
        builder.AppendLine($"Raw reference: {imageReference}");
        builder.AppendLine($"Normalized reference: {normalizedReference}");
        if (!string.IsNullOrWhiteSpace(resolvedPath))
        {
            builder.AppendLine($"Resolved path: {resolvedPath}");
        }
        if (!string.IsNullOrWhiteSpace(loadError))
        {
            builder.AppendLine($"Load error: {loadError}");
        }

        builder.AppendLine($"Custom image folder: {DisplayValue(ImageSearchFolderPath)}");
        builder.AppendLine($"Feature table: {DisplayValue(FeatureTablePath)}");
        builder.AppendLine();
        builder.AppendLine("Search roots:");
        AppendLines(builder, roots, "  ");
        builder.AppendLine();
        builder.AppendLine("Candidate paths tried:");
        AppendLines(builder, candidates, "  ");
        builder.AppendLine();
        builder.AppendLine("Nearby files with the same base name:");
        AppendLines(builder, related, "  ");
        builder.AppendLine();
        builder.AppendLine("Related SEG image folders found near this plate:");
        AppendLines(builder, segImageFolders, "  ");
        builder.AppendLine();
        builder.AppendLine("Set the Settings image folder to a related SEG/images folder if a previous run contains the cropped images.");
        return builder.ToString();
    }

    /// <summary>
    /// Lists files in each root with the same base name and any extension. A reference such as
    /// ".hidden" has an empty base name, so the full file name is used as the pattern instead.
    /// </summary>
    private IEnumerable<string> FindRelatedImageMatches(string imageReference, IEnumerable<string> roots)
    {
        var fileName = Path.GetFileName(imageReference);
        var baseName = Path.GetFileNameWithoutExtension(imageReference);
        if (string.IsNullOrWhiteSpace(fileName) && string.IsNullOrWhiteSpace(baseName))
        {
            yield break;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Diagnostics scan at most 20 roots and list at most 12 files per root.
        foreach (var root in roots.Where(Directory.Exists).Take(20))
        {
            IEnumerable<string> files = Array.Empty<string>();
            try
            {
                files = Directory.EnumerateFiles(
                    root,
                    string.IsNullOrWhiteSpace(baseName) ? fileName : baseName + ".*",
                    SearchOption.TopDirectoryOnly);
            }
            catch
            {
                // Diagnostics should never mask the original missing-image issue.
            }

            foreach (var file in files.Take(12))
            {
                if (seen.Add(file))
                {
                    yield return file;
                }
            }
        }
    }

    /// <summary>
    /// Looks one level into &lt;plate&gt;/Seg for Seg_* folders and yields each cropped-image
    /// subfolder that exists. It yields nothing when no plate root or Seg folder is found, or when
    /// starting the directory enumeration throws.
    /// </summary>
    private IEnumerable<string> FindRelatedSegImageFolders()
    {
        var plateFolder = ResolvePlateRootPath();
        if (string.IsNullOrWhiteSpace(plateFolder))
        {
            yield break;
        }

        var segFolder = Path.Combine(plateFolder, "Seg");
        if (!Directory.Exists(segFolder))
        {
            yield break;
        }

        IEnumerable<string> segFolders = Array.Empty<string>();
        try
        {
            segFolders = Directory.EnumerateDirectories(segFolder, "Seg_*", SearchOption.TopDirectoryOnly);
        }
        catch
        {
            yield break;
        }

        // Only the first 20 Seg_* folders are checked, each for four image-folder spellings.
        foreach (var currentSegFolder in segFolders.Take(20))
        {
            foreach (var imageFolderName in new[] { "images", "Images", "CropImages", "CroppedImages" })
            {
                var imageFolder = Path.Combine(currentSegFolder, imageFolderName);
                if (Directory.Exists(imageFolder))
                {
                    yield return imageFolder;
                }
            }
        }
    }

    /// <summary>
    /// Writes one prefixed line per value, or a single "(none)" line so that empty sections stay
    /// visible in the report.
    /// </summary>
    private static void AppendLines(StringBuilder builder, IReadOnlyList<string> values, string prefix)
    {
        if (values.Count == 0)
        {
            builder.Append(prefix);
            builder.AppendLine("(none)");
            return;
        }

        foreach (var value in values)
        {
            builder.Append(prefix);
            builder.AppendLine(value);
        }
    }

    /// <summary>
    /// Blank paths and folders that do not exist are ignored, so every entry in the search root
    /// list is an existing directory at the time it is added.
    /// </summary>
    private static void AddImageSearchRoot(ICollection<string> roots, string? path)
    {
        if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
        {
            roots.Add(path);
        }
    }

    /// <summary>
    /// Builds relative tails to try under each search root. Example: "plate/Images/A01/c5.tif"
    /// gives "plate/Images/A01/c5.tif", "A01/c5.tif" and "c5.tif". Only the first Images or Image
    /// segment before the file name counts.
    /// </summary>
    private static IReadOnlyList<string> BuildImageReferenceSuffixes(string imageReference)
    {
        var suffixes = new List<string>();
        var normalized = NormalizeImageReference(imageReference);
        // Both backslash and the alternate separator become the platform separator, so references
        // written on another OS still split into folder parts.
        var pathText = normalized
            .Replace('\\', Path.DirectorySeparatorChar)
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

        if (string.IsNullOrWhiteSpace(pathText))
        {
            return suffixes;
        }

        // A fully qualified reference is not reused as a suffix, because joining it to a root does
        // not form a path inside that root; the first stage of BuildImagePathCandidates already
        // covers it.
        if (!Path.IsPathFullyQualified(pathText))
        {
            suffixes.Add(pathText);
        }

        var parts = pathText.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var index = 0; index < parts.Length - 1; index++)
        {
            if (string.Equals(parts[index], "Images", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(parts[index], "Image", StringComparison.OrdinalIgnoreCase))
            {
                suffixes.Add(Path.Combine(parts.Skip(index + 1).ToArray()));
                break;
            }
        }

        var fileName = Path.GetFileName(pathText);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            suffixes.Add(fileName);
        }

        return suffixes
            .Where(suffix => !string.IsNullOrWhiteSpace(suffix))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Yields the path unchanged first. Only when it has no extension are the known image
    /// extensions appended; "c5.0001" counts as having the extension ".0001" and is not expanded.
    /// </summary>
    private static IEnumerable<string> ExpandImageExtensions(string path)
    {
        yield return path;
        if (!string.IsNullOrWhiteSpace(Path.GetExtension(path)))
        {
            yield break;
        }

        foreach (var extension in ImageFileExtensions)
        {
            yield return path + extension;
        }
    }

    /// <summary>
    /// A non-empty inferred column is preferred; otherwise the fixed candidate column names are
    /// searched.
    /// </summary>
    private static string ResolveImageReferenceColumn(IReadOnlyList<string> columns, string? inferredImageColumn)
    {
        var inferred = FindColumn(columns, inferredImageColumn);
        return !string.IsNullOrEmpty(inferred)
            ? inferred
            : FindColumn(columns, ImageReferenceColumnCandidates);
    }

    /// <summary>
    /// Reads the chosen column first. If that column is missing or blank in this row, scans columns
    /// left to right and takes the first value that ends in a known image extension. Returns a
    /// normalized reference or an empty string.
    /// </summary>
    private static string TryReadImageReference(AnalysisTable table, int rowIndex, string imageReferenceColumn)
    {
        if (!string.IsNullOrWhiteSpace(imageReferenceColumn) &&
            table.TryGetString(rowIndex, imageReferenceColumn, out var inferredValue) &&
            !string.IsNullOrWhiteSpace(inferredValue))
        {
            return NormalizeImageReference(inferredValue);
        }

        for (var columnIndex = 0; columnIndex < table.ColumnCount; columnIndex++)
        {
            var value = table.GetString(rowIndex, columnIndex);
            if (!string.IsNullOrWhiteSpace(value) && LooksLikeImageReference(value))
            {
                return NormalizeImageReference(value);
            }
        }

        return string.Empty;
    }

    private static string NormalizeImageReference(string imageReference)
    {
        // Whitespace is trimmed before the quotes, so spaces inside quotes stay: a value of '"
        // a.png "' becomes " a.png ".
        return imageReference.Trim().Trim('"', '\'');
    }

    /// <summary>
    /// Compares the extension of the normalized value with ImageFileExtensions, ignoring case.
    /// </summary>
    private static bool LooksLikeImageReference(string value)
    {
        var extension = Path.GetExtension(NormalizeImageReference(value));
        return ImageFileExtensions.Any(item => string.Equals(item, extension, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsTiffPath(string value)
    {
        var extension = Path.GetExtension(value);
        return string.Equals(extension, ".tif", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".tiff", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The well is passed before the FOV text, and an FOV of "All" is passed as null, so it never
    /// appears as a location.
    /// </summary>
    private static string BuildScatterPointLabel(string well, string fieldOfView, string imageReference)
    {
        var locationLabel = FirstNonBlank(
            string.IsNullOrWhiteSpace(well) ? null : well,
            string.IsNullOrWhiteSpace(fieldOfView) || fieldOfView == "All" ? null : "FOV " + fieldOfView);
        var imageName = string.IsNullOrWhiteSpace(imageReference) ? string.Empty : Path.GetFileNameWithoutExtension(imageReference);
        return FirstNonBlank(string.Join(" | ", new[] { locationLabel, imageName }.Where(item => !string.IsNullOrWhiteSpace(item))), "Cell image");
    }

    /// <summary>
    /// Example: well "B03", FOV "2" and path .../c12.png give "B03 | FOV 2 | c12.png"; with FOV
    /// "All" the result is "B03 | c12.png".
    /// </summary>
    private static string BuildHoverImageSubtitle(ScatterPlotPoint point, string imagePath)
    {
        return string.Join(" | ", new[]
        {
            string.IsNullOrWhiteSpace(point.Well) ? null : point.Well,
            string.IsNullOrWhiteSpace(point.FieldOfView) || point.FieldOfView == "All" ? null : "FOV " + point.FieldOfView,
            Path.GetFileName(imagePath),
        }.Where(item => !string.IsNullOrWhiteSpace(item)));
    }

    /// <summary>
    /// Shows just the file name when there is one. A reference ending in a separator has none and
    /// is cut to 72 characters: the first 69 plus "...".
    /// </summary>
    private static string FormatImageReferenceForDisplay(string imageReference)
    {
        var normalized = NormalizeImageReference(imageReference);
        var fileName = Path.GetFileName(normalized);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            return fileName;
        }

        return normalized.Length <= 72 ? normalized : normalized[..69] + "...";
    }

    /// <summary>
    /// A settings argument that points to an existing file takes precedence, and the manifest
    /// argument is then not read. Returns false when neither argument names an existing file.
    /// </summary>
    public bool LoadManifestFromArguments(string[] args)
    {
        var settingsPath = FindArgumentPath(args, "--settings", "-s", false);
        if (!string.IsNullOrWhiteSpace(settingsPath) && File.Exists(settingsPath))
        {
            SettingsPath = Path.GetFullPath(settingsPath);
            LoadSettingsAsync();
            return true;
        }

        var manifestPath = FindArgumentPath(args, "--manifest", "-m", true);
        if (!string.IsNullOrWhiteSpace(manifestPath) && File.Exists(manifestPath))
        {
            LoadManifest(manifestPath);
            return true;
        }

        return false;
    }
}
