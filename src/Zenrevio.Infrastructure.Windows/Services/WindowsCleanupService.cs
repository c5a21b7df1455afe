/*
 * Finds and deletes stale files under per-category root directories, mostly user temp and cache
 * folders under local application data by default. Each category id maps to a list of roots.
 * FindCandidates walks each root with an explicit stack, skips reparse points and paths that leave
 * the root, and keeps files whose later of creation and write time is more than 24 hours before
 * the injected clock. The analyze methods only total sizes and counts. ApplyAsync repeats
 * discovery for the chosen categories, re-checks each path just before deleting, reports progress,
 * then prunes old empty folders under the user-temp roots.
 */
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Implements a conservative user temporary file cleanup.</summary>
public sealed class WindowsCleanupService : ICleanupService
{
    /// <summary>
    /// Keyed by category id with ordinal comparison; each root list is already normalized to full
    /// paths and de-duplicated when the constructor runs.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> categoryRoots;
    /// <summary>
    /// Supplies "now" for the 24-hour staleness cutoff. It is read again on every discovery and
    /// every empty-folder pass, so a fixed function makes results repeatable in tests.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;

    /// <summary>Creates a service for the normal per-user temporary directory.</summary>
    public WindowsCleanupService()
        : this(DefaultCategoryRoots(), static () => DateTimeOffset.UtcNow)
    {
    }

    /// <summary>Creates a service for tests or other controlled environments.</summary>
    public WindowsCleanupService(IReadOnlyList<string> roots, Func<DateTimeOffset> clock)
        : this(new Dictionary<string, IReadOnlyList<string>> { ["user-temp"] = roots }, clock)
    {
    }

    /// <summary>Creates a service for the reviewed category model.</summary>
    public WindowsCleanupService(IReadOnlyDictionary<string, IReadOnlyList<string>> categoryRoots, Func<DateTimeOffset> clock)
    {
        // Builds a new dictionary and new arrays, so later edits to the caller's collections do
        // not change the roots. Invalid paths throw here from GetFullPath. Roots differing only by
        // case, such as C:\Temp and c:\temp, collapse to the first one.
        this.categoryRoots = categoryRoots.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<string>)pair.Value.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            StringComparer.Ordinal);
        // Not null-checked; a null clock fails only when discovery first runs.
        this.clock = clock;
    }

    /// <summary>Finds stale normal files without deleting them.</summary>
    public Task<CleanupResult> AnalyzeAsync(CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            var items = FindCandidates(cancellationToken);
            // With no candidates this reports 0 bytes and 0 files; sizes are summed as long.
            return new CleanupResult(items.Sum(candidate => candidate.File.Length), items.Count, WasApplied: false);
        }, cancellationToken);

    /// <summary>Finds stale candidates grouped by a reviewed category.</summary>
    public Task<IReadOnlyList<CleanupCategoryResult>> AnalyzeCategoriesAsync(CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            var candidates = FindCandidates(cancellationToken);
            // Yields one result per configured category, including categories with no candidates,
            // so callers see every category.
            return (IReadOnlyList<CleanupCategoryResult>)categoryRoots.Keys.Select(id =>
            {
                // Partitions a single discovery pass instead of walking the disk once per
                // category.
                var items = candidates.Where(candidate => candidate.CategoryId == id).ToArray();
                return new CleanupCategoryResult(id, items.Sum(candidate => candidate.File.Length), items.Length);
            }).ToArray();
        }, cancellationToken);

    /// <summary>Deletes only stale normal files that are still proven safe immediately before each delete.</summary>
    public Task<ServiceActionResult> ApplyAsync(
        IReadOnlyList<string> categoryIds,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        // Duplicate ids are dropped so a category is never processed twice.
        var selectedCategories = categoryIds.Distinct(StringComparer.Ordinal).ToArray();
        // Validation runs synchronously before any work starts: an empty selection or any unknown
        // id rejects the whole request, and nothing is deleted.
        if (selectedCategories.Length == 0 || selectedCategories.Any(id => !categoryRoots.ContainsKey(id)))
        {
            return Task.FromResult(new ServiceActionResult(false, "invalid-category", false, 0, 0));
        }
        // Candidates from an earlier analysis are not reused. Discovery runs again, so files that
        // changed or vanished since then are judged on their current state.
        return Task.Run(() =>
        {
            // Build from the immutable original root snapshot and freshly revalidated paths.
            var candidates = FindCandidates(cancellationToken).Where(candidate => selectedCategories.Contains(candidate.CategoryId, StringComparer.Ordinal)).ToList();
            var deleted = 0; var skipped = 0;
            for (var index = 0; index < candidates.Count; index++)
            {
                // Checked between deletes; files already deleted stay deleted when cancellation
                // throws.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var candidate = candidates[index];
                    // Root is the resolved root recorded at discovery. The ancestor chain is
                    // re-checked right before Delete, because a directory may have been swapped
                    // for a link since the walk.
                    if (!IsCandidatePathSafe(candidate.File.FullName, candidate.Root)) { skipped++; }
                    else { candidate.File.Delete(); deleted++; }
                }
                catch (IOException) { skipped++; }
                catch (UnauthorizedAccessException) { skipped++; }
                // Progress counts handled files, deleted or skipped. For example, with 4
                // candidates the second file reports 50.
                var percent = candidates.Count == 0 ? 100 : ((index + 1) * 100.0 / candidates.Count);
                progress.Report(new OperationProgress(percent, "cleanup.running"));
            }
            // Empty folders are removed only from the old temporary roots and never all the way to a drive root.
            if (selectedCategories.Contains("user-temp", StringComparer.Ordinal))
            {
                // Only user-temp roots are pruned, using a fresh 24-hour cutoff. Removed folders
                // are not counted in the result.
                RemoveEmptyDirectories(categoryRoots["user-temp"], clock().UtcDateTime.AddHours(-24), cancellationToken);
            }
            // Any skip marks the run unsuccessful. For example, 3 deleted and 1 skipped gives
            // cleanup-partial, while 0 deleted and 2 skipped gives cleanup-failed.
            if (skipped > 0) return new ServiceActionResult(false, deleted == 0 ? "cleanup-failed" : "cleanup-partial", false, deleted, skipped);
            // With no skips, zero deletions means discovery found nothing.
            return new ServiceActionResult(true, deleted == 0 ? "nothing-to-clean" : "cleanup-completed", false, deleted, 0);
        }, cancellationToken);
    }

    /// <summary>
    /// Removes empty, old subdirectories of each root bottom-up; the roots themselves are never
    /// enumerated as targets.
    /// </summary>
    private static void RemoveEmptyDirectories(IReadOnlyList<string> roots, DateTime threshold, CancellationToken cancellationToken)
    {
        foreach (var root in roots)
        {
            // A missing root, or one reached through a reparse point anywhere in its ancestry, is
            // skipped entirely.
            if (!Directory.Exists(root) || !IsPathFreeOfReparsePoints(Path.GetFullPath(root))) continue;
            // Same normalization as in discovery, so prefix checks compare like with like.
            var rootPath = Path.GetFullPath(root);
            try
            {
                // Removal starts at the deepest path so trees are removed bottom-up without recursive deletion.
                // Ages are read before any removal, as removing a child gives its parent a new write time.
                foreach (var directory in Directory.EnumerateDirectories(rootPath, "*", SearchOption.AllDirectories)
                    .Select(static path => new DirectoryInfo(path))
                    .Where(directory => directory.LastWriteTimeUtc < threshold && directory.CreationTimeUtc < threshold)
                    .OrderByDescending(static directory => directory.FullName.Length).ToList())
                {
                    // Cancellation between directories leaves any folders already removed deleted.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Appending "x" makes the directory itself the parent that IsCandidatePathSafe
                    // checks, so the folder must lie strictly inside the root and have a link-free
                    // ancestry. Any current content keeps the folder.
                    if ((directory.Attributes & FileAttributes.ReparsePoint) != 0 ||
                        !IsCandidatePathSafe(Path.Combine(directory.FullName, "x"), rootPath) ||
                        directory.EnumerateFileSystemInfos().Any())
                    {
                        continue;
                    }
                    // Non-recursive delete fails if an entry appeared after the emptiness check;
                    // that failure is ignored and the folder stays.
                    try { directory.Delete(recursive: false); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Iterative depth-first walk, so deep trees cannot overflow the call stack.
    /// </summary>
    private List<CleanupCandidate> FindCandidates(CancellationToken cancellationToken)
    {
        // If the clock returns noon, the cutoff is noon on the previous day; only activity before
        // that qualifies.
        var threshold = clock().UtcDateTime.AddHours(-24);
        var candidates = new List<CleanupCandidate>();
        foreach (var (categoryId, roots) in categoryRoots)
        foreach (var root in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Missing roots are normal, for example a browser that is not installed.
            if (!Directory.Exists(root)) continue;
            var rootPath = Path.GetFullPath(root);
            if (!IsPathFreeOfReparsePoints(rootPath)) continue;
            // The trailing separator stops a root such as C:\Temp from matching a sibling such as
            // C:\Temp2.
            var prefix = rootPath.EndsWith(Path.DirectorySeparatorChar)
                ? rootPath : rootPath + Path.DirectorySeparatorChar;
            var stack = new Stack<string>();
            stack.Push(rootPath);
            while (stack.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var current = stack.Pop();
                try
                {
                    // Subdirectories are queued before files are read. An exception in either loop
                    // abandons the rest of this directory only; candidates already added are kept.
                    foreach (var child in Directory.EnumerateDirectories(current))
                    {
                        var info = new DirectoryInfo(child);
                        // Directory links are skipped, the original root is re-checked, and paths must stay inside it.
                        if ((info.Attributes & FileAttributes.ReparsePoint) == 0 &&
                            Path.GetFullPath(child).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Reparse-point directories are never pushed, so the walk never
                            // follows a link out of the tree.
                            stack.Push(child);
                        }
                    }
                    foreach (var path in Directory.EnumerateFiles(current))
                    {
                        var fullPath = Path.GetFullPath(path);
                        // Drops any file whose resolved path falls outside the root.
                        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                        var info = new FileInfo(fullPath);
                        // Uses the later timestamp, so a file with an old write time but a recent
                        // creation time, as after a copy, is not yet stale.
                        var lastActivity = info.CreationTimeUtc > info.LastWriteTimeUtc
                            ? info.CreationTimeUtc
                            : info.LastWriteTimeUtc;
                        // Links to files are never candidates, even when old.
                        if ((info.Attributes & FileAttributes.ReparsePoint) == 0 &&
                            lastActivity < threshold &&
                            IsFileAllowedForCategory(categoryId, info.Name))
                        {
                            // The root is stored with the file so deletion can re-check against
                            // the same resolved root.
                            candidates.Add(new CleanupCandidate(info, rootPath, categoryId));
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // One protected folder must not stop the rest of cleanup discovery.
                }
                catch (IOException)
                {
                    // A file moved between enumeration and stat is skipped safely.
                }
            }
        }
        return candidates;
    }

    /// <summary>
    /// Ties a discovered file to its root and category until deletion.
    /// </summary>
    private sealed record CleanupCandidate(FileInfo File, string Root, string CategoryId);

    /// <summary>
    /// Computed once, in the parameterless constructor, so profiles created later are not included
    /// until a new service is built.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> DefaultCategoryRoots()
    {
        // Every default root lives under the per-user local application data folder.
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Browser caches are per-profile and deliberately exclude cookies/history/session files.
        var browserRoots = new List<string>
        {
            Path.Combine(local, "Microsoft", "Edge", "User Data"),
            Path.Combine(local, "Microsoft", "Edge Beta", "User Data"),
            Path.Combine(local, "Microsoft", "Edge Dev", "User Data"),
            Path.Combine(local, "Microsoft", "Edge SxS", "User Data"),
            Path.Combine(local, "Google", "Chrome", "User Data"),
            Path.Combine(local, "Google", "Chrome Beta", "User Data"),
            Path.Combine(local, "Google", "Chrome Dev", "User Data"),
            Path.Combine(local, "Google", "Chrome SxS", "User Data"),
            Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"),
            Path.Combine(local, "BraveSoftware", "Brave-Browser-Beta", "User Data"),
            Path.Combine(local, "BraveSoftware", "Brave-Browser-Nightly", "User Data")
        }.SelectMany(FindChromiumCacheRoots).ToList();
        // Firefox paths are added without checking that they exist; missing ones are skipped later
        // by the existence check in FindCandidates.
        browserRoots.AddRange(FindFirefoxCacheRoots(local));
        return new Dictionary<string, IReadOnlyList<string>>
        {
            ["user-temp"] = [Path.Combine(local, "Temp")],
            ["crash-dumps"] = [Path.Combine(local, "CrashDumps")],
            ["browser-cache"] = browserRoots,
            ["thumbnail-cache"] = [Path.Combine(local, "Microsoft", "Windows", "Explorer")],
            ["directx-shader-cache"] = [Path.Combine(local, "D3DSCache")],
            ["error-reports"] = [Path.Combine(local, "Microsoft", "Windows", "WER")]
        };
    }

    /// <summary>Finds supported Chromium cache directories under a validated User Data root.</summary>
    public static IReadOnlyList<string> FindChromiumCacheRoots(string userData)
    {
        // Cookies, history, session and local personalization files are intentionally outside these cache paths.
        try
        {
            // Returns an empty list when User Data is missing or reached through a link.
            if (!Directory.Exists(userData) || !IsPathFreeOfReparsePoints(userData)) return [];
            // Keeps profile folders named Default or starting with "Profile ", then adds the
            // Cache, Code Cache and GPUCache subfolders of each one that exists and is link-free.
            return Directory.EnumerateDirectories(userData)
                .Where(profile =>
                    Path.GetFileName(profile).Equals("Default", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetFileName(profile).StartsWith("Profile ", StringComparison.OrdinalIgnoreCase))
                .Where(IsPathFreeOfReparsePoints)
                .SelectMany(profile => new[] { "Cache", "Code Cache", "GPUCache" }.Select(cache => Path.Combine(profile, cache)))
                .Where(path => Directory.Exists(path) && IsPathFreeOfReparsePoints(path))
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private static IReadOnlyList<string> FindFirefoxCacheRoots(string local)
    {
        var profilesRoot = Path.Combine(local, "Mozilla", "Firefox", "Profiles");
        if (!Directory.Exists(profilesRoot)) return [];
        // Enumeration errors yield no Firefox roots rather than failing construction.
        try { return Directory.EnumerateDirectories(profilesRoot).Select(profile => Path.Combine(profile, "cache2")).ToArray(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Only thumbnail-cache filters names. For example, thumbcache_256.db passes and
    /// iconcache_16.db does not; every other category accepts any file name.
    /// </summary>
    private static bool IsFileAllowedForCategory(string categoryId, string fileName) =>
        categoryId != "thumbnail-cache" ||
        (fileName.StartsWith("thumbcache_", StringComparison.OrdinalIgnoreCase) &&
         fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Path must be strictly below root, and neither the root nor the path's parent directory may
    /// have a reparse point anywhere in its ancestry.
    /// </summary>
    private static bool IsCandidatePathSafe(string path, string root)
    {
        // Re-resolve the immediately parent directory so a replaced junction or link is not deleted through.
        var normalizedRoot = Path.GetFullPath(root);
        var rootPrefix = normalizedRoot.EndsWith(Path.DirectorySeparatorChar)
            ? normalizedRoot : normalizedRoot + Path.DirectorySeparatorChar;
        // Normalized again so the prefix comparison matches the normalized root.
        var fullPath = Path.GetFullPath(path);
        var directoryPath = Path.GetDirectoryName(fullPath);
        // The root itself fails the prefix test, because root + separator is longer than root.
        return fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) &&
            IsPathFreeOfReparsePoints(normalizedRoot) && IsPathFreeOfReparsePoints(directoryPath);
    }

    /// <summary>
    /// Walks from the given directory up through Parent to the volume root. Any reparse attribute,
    /// or any IO or access error while reading attributes, returns false.
    /// </summary>
    private static bool IsPathFreeOfReparsePoints(string? path)
    {
        for (var current = new DirectoryInfo(path!); current is not null; current = current.Parent)
        {
            // Walk every ancestor so a changed root or child directory cannot alter deletion into another location.
            try { if ((current.Attributes & FileAttributes.ReparsePoint) != 0) return false; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }
        // Reached only when no directory in the chain, including the volume root, reports a
        // reparse point.
        return true;
    }
}
