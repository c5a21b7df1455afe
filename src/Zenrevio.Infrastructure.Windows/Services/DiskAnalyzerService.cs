/*
 * Measures disk usage under one directory on a background task. Each file directly in the root
 * becomes its own entry, and each immediate subdirectory is summed recursively, up to four at a
 * time in parallel. All workers feed a concurrent bag of child entries and one shared,
 * lock-guarded list of the largest files. Reparse points are skipped, so junctions and symbolic
 * links are not followed, and inaccessible entries are ignored. Children are returned largest
 * first, with a total that is their sum.
 */
using System.IO;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

public sealed class DiskAnalyzerService : IDiskAnalyzerService
{
    private const int LargestFileCount = 30;

    private static readonly EnumerationOptions Flat = new()
    {
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = true
    };

    private static readonly EnumerationOptions Recursive = new()
    {
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = true,
        RecurseSubdirectories = true
    };

    public Task<DiskUsageResult> AnalyzeAsync(string path, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var root = new DirectoryInfo(path);
            if (!root.Exists)
            {
                throw new DirectoryNotFoundException(path);
            }

            // Shared by the root loop and every parallel worker, which is why LargestFileList
            // locks internally.
            var largest = new LargestFileList(LargestFileCount);
            var children = new System.Collections.Concurrent.ConcurrentBag<DiskUsageEntry>();
            foreach (var file in root.EnumerateFiles("*", Flat))
            {
                cancellationToken.ThrowIfCancellationRequested();
                children.Add(new DiskUsageEntry(file.Name, file.FullName, false, file.Length, 1));
                // Root files feed both the child list and the largest-files list; files inside
                // subdirectories only reach the largest-files list individually.
                largest.Add(new DiskUsageEntry(file.Name, file.FullName, false, file.Length, 1));
            }

            Parallel.ForEach(
                root.EnumerateDirectories("*", Flat),
                new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = 4 },
                directory =>
                {
                    long bytes = 0;
                    long items = 0;
                    foreach (var file in directory.EnumerateFiles("*", Recursive))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // A file can vanish or become unreadable between enumeration and reading
                        // its length; such a file is left out of both the byte and item counts.
                        try
                        {
                            long length = file.Length;
                            bytes += length;
                            items++;
                            largest.Add(new DiskUsageEntry(file.Name, file.FullName, false, length, 1));
                        }
                        catch (IOException) { }
                    }

                    // The item count covers files only, not nested directories, so an empty
                    // subtree reports 0 bytes and 0 items.
                    children.Add(new DiskUsageEntry(directory.Name, directory.FullName, true, bytes, items));
                });

            var entries = children.OrderByDescending(entry => entry.Bytes).ToArray();
            // The total is summed from the children, so it equals root files plus every directory
            // subtree.
            return new DiskUsageResult(root.FullName, entries, largest.Snapshot(), entries.Sum(entry => entry.Bytes));
        }, cancellationToken);
    }

    private sealed class LargestFileList
    {
        private readonly int capacity;
        private readonly object gate = new();
        private readonly List<DiskUsageEntry> items = new();

        public LargestFileList(int capacity) => this.capacity = capacity;

        public void Add(DiskUsageEntry entry)
        {
            lock (gate)
            {
                // A full list rejects anything not strictly larger than its smallest entry, so
                // ties with the smallest are dropped.
                if (items.Count >= capacity && entry.Bytes <= items[^1].Bytes)
                {
                    return;
                }

                // The new entry goes before the first strictly smaller one, keeping descending
                // order and arrival order among equal sizes. For [100, 70, 50], adding 70 finds
                // index 2 and gives [100, 70, 70, 50], while adding 40 finds none (-1) and
                // appends.
                int index = items.FindIndex(item => item.Bytes < entry.Bytes);
                items.Insert(index < 0 ? items.Count : index, entry);
                if (items.Count > capacity)
                {
                    items.RemoveAt(items.Count - 1);
                }
            }
        }

        public IReadOnlyList<DiskUsageEntry> Snapshot()
        {
            // Returns a copy so callers never see the list change while workers are still adding.
            lock (gate) { return items.ToArray(); }
        }
    }
}
