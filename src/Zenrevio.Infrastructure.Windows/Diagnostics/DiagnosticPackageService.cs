/*
 * Builds a shareable zip of the local logs and a short version report. PreviewAsync describes the
 * package as two lists of localization keys, one for what is included and one for what is kept
 * out; it adds the logs key only when LogFiles finds any. CreateAsync reads each log with sharing
 * that tolerates a concurrent writer, passes its text through the sanitizer and writes it as a zip
 * entry, then appends version.txt. Both methods look at the same top-level *.log files of the
 * folder given at construction.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Zenrevio.Application.Contracts;

namespace Zenrevio.Infrastructure.Windows.Diagnostics;

/// <summary>Packs the sanitised local logs and the version facts into a zip the user can share.</summary>
public sealed class DiagnosticPackageService : IDiagnosticPackageService
{
    private readonly string logFolder;
    private readonly SensitiveDataSanitizer sanitizer;
    private readonly string appVersion;

    public DiagnosticPackageService(string logFolder, SensitiveDataSanitizer sanitizer, string appVersion)
    {
        this.logFolder = logFolder;
        this.sanitizer = sanitizer;
        this.appVersion = appVersion;
    }

    /// <summary>
    /// Nothing is read or awaited here, so the token is not consulted and the returned task is
    /// already complete.
    /// </summary>
    public Task<DiagnosticPackageSummary> PreviewAsync(CancellationToken cancellationToken)
    {
        var included = new List<string> { "DiagnosticIncludedVersion" };
        if (LogFiles().Length > 0)
        {
            // Inserting at 0 lists the logs before the version entry.
            included.Insert(0, "DiagnosticIncludedLogs");
        }

        return Task.FromResult(new DiagnosticPackageSummary(
            included,
            ["DiagnosticExcludedPersonalFiles", "DiagnosticExcludedUserPaths", "DiagnosticExcludedSecrets", "DiagnosticExcludedNetworkAddresses"]));
    }

    public async Task<string> CreateAsync(string destinationFolder, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destinationFolder);
        // Local time to the second names the archive. FileMode.CreateNew makes a second call
        // within the same second fail with an IOException instead of overwriting.
        var archivePath = Path.Combine(destinationFolder,
            $"zenrevio-diagnostics-{DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.zip");
        await using var archiveStream = new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true);
        // Because it is declared after the stream, the archive is disposed first, which writes the
        // zip's central directory before the file closes; the archive is complete only once the
        // method returns.
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create);
        foreach (var logFile in LogFiles())
        {
            // Cancellation is checked before each log, and the read itself also honours the token.
            cancellationToken.ThrowIfCancellationRequested();
            string text;
            // The log service may be appending at the same moment.
            await using (var source = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, useAsync: true))
            using (var reader = new StreamReader(source))
            {
                text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            }

            // Only the file name is kept, so entries sit flat under logs/ and no folder path
            // enters the archive; the text is sanitised before it is written.
            await WriteEntryAsync(archive, "logs/" + Path.GetFileName(logFile), sanitizer.Sanitize(text)).ConfigureAwait(false);
        }

        await WriteEntryAsync(archive, "version.txt", string.Join(Environment.NewLine,
            $"Zenrevio {appVersion}",
            $"Windows {Environment.OSVersion.Version}",
            $"Architecture {RuntimeInformation.OSArchitecture}",
            $"Runtime {RuntimeInformation.FrameworkDescription}",
            $"Culture {CultureInfo.CurrentUICulture.Name}")).ConfigureAwait(false);
        return archivePath;
    }

    /// <summary>
    /// Searches the top level only; a missing folder yields no logs rather than an exception.
    /// </summary>
    private string[] LogFiles() =>
        Directory.Exists(logFolder) ? Directory.GetFiles(logFolder, "*.log") : [];

    private static async Task WriteEntryAsync(ZipArchive archive, string name, string text)
    {
        // Disposing the writer flushes and closes the entry stream, which ZipArchive in Create
        // mode requires before the next entry is opened.
        await using var writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open());
        await writer.WriteAsync(text).ConfigureAwait(false);
    }
}
