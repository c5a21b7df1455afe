namespace Zenrevio.Domain.Models;

/// <summary>Anak langsung folder: ukuran total subtree-nya, atau file itu sendiri.</summary>
/// <param name="Name">Nama folder/file.</param>
/// <param name="FullPath">Path penuh.</param>
/// <param name="IsDirectory">true bila folder.</param>
/// <param name="Bytes">Ukuran total subtree (folder) atau file.</param>
/// <param name="FileCount">Jumlah file di subtree.</param>
public sealed record DiskUsageEntry(string Name, string FullPath, bool IsDirectory, long Bytes, long FileCount);

/// <summary>
/// Hasil analisis satu folder: <see cref="Children"/> (ukuran total tiap anak langsung)
/// + <see cref="LargestFiles"/> (file terbesar).
/// </summary>
public sealed record DiskUsageResult(
    string Path,
    IReadOnlyList<DiskUsageEntry> Children,
    IReadOnlyList<DiskUsageEntry> LargestFiles,
    long TotalBytes);
