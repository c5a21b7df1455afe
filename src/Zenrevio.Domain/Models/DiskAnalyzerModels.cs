namespace Zenrevio.Domain.Models;

/// <summary>A direct child of a folder: the total size of its subtree, or the file itself.</summary>
/// <param name="Name">Folder or file name.</param>
/// <param name="FullPath">Full path.</param>
/// <param name="IsDirectory">true for a folder.</param>
/// <param name="Bytes">Total size of the subtree (folder) or of the file.</param>
/// <param name="FileCount">Number of files in the subtree.</param>
public sealed record DiskUsageEntry(string Name, string FullPath, bool IsDirectory, long Bytes, long FileCount);

/// <summary>
/// The analysis of one folder: <see cref="Children"/> (the total size of each direct child)
/// + <see cref="LargestFiles"/> (the largest files).
/// </summary>
public sealed record DiskUsageResult(
    string Path,
    IReadOnlyList<DiskUsageEntry> Children,
    IReadOnlyList<DiskUsageEntry> LargestFiles,
    long TotalBytes);
