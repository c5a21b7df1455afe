/*
 * Wraps the winget command-line tool to search, install and upgrade applications. It runs winget
 * as a hidden child process with redirected UTF-8 output and parses the fixed-width text tables it
 * prints. Search runs three field-filtered queries in parallel, merges the rows by package id, and
 * adds the returned ids to a per-instance allow-list that starts with the curated catalog ids;
 * install accepts only ids in that list. Update instead re-reads the current upgrade list and
 * accepts only ids found there. Each process runner drains stdout and stderr while waiting for
 * exit and kills the process tree on cancellation.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsWinGetService : IWinGetService
{
    /// <summary>
    /// Case-insensitive set of the curated catalog ids, built once per type; it feeds
    /// IsCuratedPackageId and seeds each instance's allow-list.
    /// </summary>
    private static readonly HashSet<string> CuratedPackageIds = CuratedApplicationCatalogService.Catalog
        .Select(static item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-instance allow-list used as a concurrent set, so the byte values carry no meaning. It
    /// starts with the curated ids and only grows, through SearchAsync; InstallAsync refuses any id
    /// not in it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> allowedPackageIds = new(CuratedPackageIds.Select(static id => new KeyValuePair<string, byte>(id, 0)), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An empty or whitespace-only query returns the curated catalog without starting winget.
    /// </summary>
    public async Task<IReadOnlyList<ApplicationPackage>> SearchAsync(string query, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var normalized = query?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
            return CuratedApplicationCatalogService.Catalog;
        // Queries longer than 80 characters or containing control characters return an empty list
        // instead of reaching the command line.
        if (normalized.Length > 80 || normalized.Any(char.IsControl))
            return [];
        // The display name, package id and WinGet moniker can identify different
        // products, so query fields separately and merge only unique package identifiers.
        if (NormalizeSearchText(normalized).Length == 0)
            return [];
        var wingetPath = ResolveWinGetPath();
        // A missing executable gives an empty result, not an error.
        if (!File.Exists(wingetPath)) return [];

        var fieldArguments = new[] { "--name", "--id", "--moniker" };
        // One process per field runs concurrently; each returns an empty list on a non-zero exit,
        // so one failing field does not empty the whole result.
        var searches = await Task.WhenAll(fieldArguments.Select(field => RunFilteredSearchAsync(wingetPath, normalized, field, cancellationToken)));
        // Name results come first, then id, then moniker, so the first occurrence of an id wins;
        // the merged list is capped at 50.
        var rows = searches.SelectMany(static result => result).DistinctBy(static package => package.Id, StringComparer.OrdinalIgnoreCase).Take(50).ToArray();

        foreach (var package in rows)
        {
            // Registering the returned ids lets a later InstallAsync on this instance accept them.
            allowedPackageIds.TryAdd(package.Id, 0);
        }
        return rows;
    }

    public async Task<ServiceActionResult> InstallAsync(IReadOnlyList<string> packageIds, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        // Validation is all-or-nothing: one unknown or malformed id rejects the whole batch before
        // any process starts.
        if (packageIds.Count == 0 || packageIds.Any(id => !IsValidPackageId(id) || !allowedPackageIds.ContainsKey(id)))
            return new ServiceActionResult(false, "invalid-package-id", false, 0, 0);
        var wingetPath = ResolveWinGetPath();
        if (!File.Exists(wingetPath))
            return new ServiceActionResult(false, "winget-unavailable", false, 0, 0);

        for (var index = 0; index < packageIds.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var packageId = packageIds[index];
            // Progress is reported before each install, so four packages report 0, 25, 50 and 75,
            // then 100 after the loop.
            progress.Report(new OperationProgress(index * 100d / packageIds.Count, packageId));

            using var process = new Process { StartInfo = CreateInstallStartInfo(wingetPath, packageId) };
            process.Start();
            // Both streams are read while waiting for exit so a full pipe cannot stall winget; the
            // text itself is discarded.
            var standardOutput = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var standardError = process.StandardError.ReadToEndAsync(cancellationToken);
            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                TryTerminate(process);
                throw;
            }

            await Task.WhenAll(standardOutput, standardError);
            // The first non-zero exit stops the batch; packages installed earlier stay installed,
            // and the code carries the exit value.
            if (process.ExitCode != 0)
                return new ServiceActionResult(false, $"winget-exit-{process.ExitCode}", false, 0, 0);
        }

        progress.Report(new OperationProgress(100, "completed"));
        return new ServiceActionResult(true, "installed", false, 0, 0);
    }

    /// <summary>
    /// Returns null when winget is missing or the listing fails, and 0 when there are no updates.
    /// </summary>
    public async Task<int?> GetAvailableUpdateCountAsync(CancellationToken cancellationToken)
        => (await GetAvailableUpdatesAsync(cancellationToken).ConfigureAwait(false))?.Count;

    /// <summary>
    /// An empty id list means upgrade every package the fresh listing reports.
    /// </summary>
    public async Task<ServiceActionResult> UpdateAsync(IReadOnlyList<string> packageIds, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        if (packageIds.Any(id => !IsValidPackageId(id)))
            return new ServiceActionResult(false, "invalid-package-id", false, 0, 0);
        // The upgrade list is queried again on every call, so ids are checked against what winget
        // reports right now.
        var verifiedPackages = await GetAvailableUpdatesAsync(cancellationToken).ConfigureAwait(false);
        if (verifiedPackages is null)
            return new ServiceActionResult(false, "winget-unavailable", false, 0, 0);
        var verified = verifiedPackages.Select(static item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (packageIds.Any(id => !verified.Contains(id)))
            return new ServiceActionResult(false, "invalid-package-id", false, 0, 0);
        // Explicit ids are de-duplicated case-insensitively; "a.b" and "A.B" run once.
        var selected = packageIds.Count == 0 ? verified.ToArray() : packageIds.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        var completed = 0;
        foreach (var packageId in selected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Packages are upgraded one at a time, in order.
            var result = await RunUpdateCommandAsync(CreateUpgradeStartInfo(ResolveWinGetPath(), packageId), cancellationToken).ConfigureAwait(false);
            // The counts report successes so far and one failure; if the second of three fails,
            // completed is 1.
            if (result.ExitCode != 0)
                return new ServiceActionResult(false, $"winget-exit-{result.ExitCode}", false, completed, 1);
            // Progress follows each success: three packages report about 33.3, 66.7 and 100.
            progress.Report(new OperationProgress((++completed) * 100d / selected.Length, packageId));
        }
        return new ServiceActionResult(true, selected.Length == 0 ? "no-application-updates" : "applications-updated", false, completed, 0);
    }

    /// <summary>
    /// Distinguishes null (winget missing, failed, or could not start) from an empty list (nothing
    /// to upgrade).
    /// </summary>
    private static async Task<IReadOnlyList<ApplicationPackage>?> GetAvailableUpdatesAsync(CancellationToken cancellationToken)
    {
        var path = ResolveWinGetPath();
        if (!File.Exists(path)) return null;
        try
        {
            var result = await RunUpdateCommandAsync(CreateUpgradeStartInfo(path, null), cancellationToken).ConfigureAwait(false);
            // 0x8A15002B means WinGet has no matching application updates. It is
            // a successful empty result, never a fake package/version fallback.
            if (result.ExitCode == unchecked((int)0x8A15002B)) return [];
            // Any other non-zero exit is treated as unavailable rather than as an empty list.
            return result.ExitCode == 0 ? ParseUpgradeTable(result.Output) : null;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        { return null; }
    }

    /// <summary>
    /// With a null id this builds the listing command; with an id it builds an exact, silent
    /// upgrade for that one package. For id "A.B" the arguments are: upgrade --id A.B --exact
    /// --silent --accept-package-agreements --source winget --accept-source-agreements
    /// --disable-interactivity.
    /// </summary>
    internal static ProcessStartInfo CreateUpgradeStartInfo(string wingetPath, string? packageId)
    {
        if (packageId is not null && !IsValidPackageId(packageId)) throw new ArgumentException("Invalid package ID.", nameof(packageId));
        var start = CreateBaseStartInfo(wingetPath);
        start.ArgumentList.Add("upgrade");
        if (packageId is not null) foreach (var value in new[] { "--id", packageId, "--exact", "--silent", "--accept-package-agreements" }) start.ArgumentList.Add(value);
        foreach (var value in new[] { "--source", "winget", "--accept-source-agreements", "--disable-interactivity" }) start.ArgumentList.Add(value);
        return start;
    }

    private static async Task<(int ExitCode, string Output)> RunUpdateCommandAsync(ProcessStartInfo start, CancellationToken cancellationToken)
    {
        // A null result from Process.Start becomes InvalidOperationException, which
        // GetAvailableUpdatesAsync turns into null.
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Unable to start WinGet.");
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        // Only stdout is returned; stderr is read just to drain the pipe.
        try { await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false); await Task.WhenAll(output, error).ConfigureAwait(false); return (process.ExitCode, await output.ConfigureAwait(false)); }
        catch (OperationCanceledException) { TryTerminate(process); throw; }
    }

    public static IReadOnlyList<ApplicationPackage> ParseUpgradeTable(string output)
    {
        // Strips ANSI escape sequences, then splits into lines, dropping empty ones.
        var lines = Regex.Replace(output, "\\x1B\\[[0-?]*[ -/]*[@-~]", string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        // The separator is a line made only of five or more dashes; the header is the line above
        // it, so a separator on the first line or none at all yields no rows.
        var separatorIndex = Array.FindIndex(lines, line => Regex.IsMatch(line.Trim(), "^-{5,}$"));
        if (separatorIndex < 1) return [];
        // Column starts are the offsets of each whitespace-free word in the header; only 4 or 5
        // header words are accepted.
        var columns = Regex.Matches(lines[separatorIndex - 1], "\\S+").Select(match => match.Index).ToArray();
        if (columns.Length is < 4 or > 5) return [];

        var packages = new List<ApplicationPackage>();
        foreach (var raw in lines.Skip(separatorIndex + 1))
        {
            // Rows too short to reach the fourth column are skipped.
            if (raw.Length <= columns[3]) continue;
            var name = raw[..Math.Min(columns[1], raw.Length)].Trim();
            var id = raw[columns[1]..Math.Min(columns[2], raw.Length)].Trim();
            var version = raw[columns[2]..Math.Min(columns[3], raw.Length)].Trim();
            // The fourth field runs to the fifth column or to the end of the line, and must be a
            // single non-empty token.
            var source = raw[columns[3]..Math.Min(columns.Length == 5 ? columns[4] : raw.Length, raw.Length)].Trim();
            if (name.Length == 0 || !IsValidPackageId(id) || source.Length == 0 || source.Any(char.IsWhiteSpace)) continue;
            // With five columns, the text from the fifth column on must be exactly "winget",
            // ignoring case. The stored version is the third column.
            if (columns.Length == 5 && (raw.Length <= columns[4] || !raw[columns[4]..].Trim().Equals("winget", StringComparison.OrdinalIgnoreCase))) continue;
            packages.Add(new ApplicationPackage(id, name, version));
        }
        // Keeps the first row for each id, ignoring case.
        return packages.DistinctBy(static item => item.Id, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Accepts a non-blank id of at most 100 characters that starts with an ASCII letter or digit
    /// and contains only ASCII letters, digits, '.', '-', '+' and '_', with no "..". "Vendor.App"
    /// passes; ".App", "A..B" and "A B" fail, and null is rejected by the first check.
    /// </summary>
    public static bool IsValidPackageId(string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId) || packageId.Length > 100 || !char.IsAsciiLetterOrDigit(packageId[0]))
            return false;
        return packageId.All(static character => char.IsAsciiLetterOrDigit(character) || character is '.' or '-' or '+' or '_') &&
               !packageId.Contains("..", StringComparison.Ordinal);
    }

    public static bool IsCuratedPackageId(string packageId) => IsValidPackageId(packageId) && CuratedPackageIds.Contains(packageId);

    /// <summary>
    /// Returns every parsed row without query filtering; the live search uses this form.
    /// </summary>
    public static IReadOnlyList<ApplicationPackage> ParseSearchTable(string output) => ParseSearchRows(output).Select(static row => row.Package).ToArray();

    /// <summary>
    /// Keeps rows whose normalized name or id contains the normalized query, up to 25; "VS-Code"
    /// matches on "vscode".
    /// </summary>
    public static IReadOnlyList<ApplicationPackage> ParseSearchTable(string output, string query)
    {
        var normalizedQuery = NormalizeSearchText(query);
        if (normalizedQuery.Length == 0) return [];
        return ParseSearchRows(output)
            .Where(row => NormalizeSearchText(row.Package.Name).Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase) ||
                          NormalizeSearchText(row.Package.Id).Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            .Select(row => row.Package)
            .Take(25)
            .ToArray();
    }

    private static IReadOnlyList<SearchRow> ParseSearchRows(string output)
    {
        // A null output is treated as empty.
        var stripped = Regex.Replace(output ?? string.Empty, "\\x1B\\[[0-?]*[ -/]*[@-~]", string.Empty);
        var lines = stripped.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        var separatorIndex = Array.FindIndex(lines, line => Regex.IsMatch(line.Trim(), "^-{5,}$"));
        if (separatorIndex < 1)
            return [];

        var header = lines[separatorIndex - 1];
        var columns = Regex.Matches(header, "\\S+").Select(match => match.Index).ToArray();
        // At least three header columns are needed; a fourth marks where the version ends,
        // otherwise the version runs to the end of the line.
        if (columns.Length < 3)
            return [];

        var idStart = columns[1];
        var versionStart = columns[2];
        var sourceStart = columns.Length > 3 ? columns[3] : int.MaxValue;
        var packages = new List<SearchRow>();
        foreach (var raw in lines.Skip(separatorIndex + 1))
        {
            // Lines starting with '<' are skipped, as are rows that do not reach the version
            // column.
            if (raw.StartsWith('<') || raw.Length <= versionStart)
                continue;
            var name = raw[..Math.Min(idStart, raw.Length)].Trim();
            var id = raw[idStart..Math.Min(versionStart, raw.Length)].Trim();
            var sourceEnd = Math.Min(sourceStart, raw.Length);
            var version = raw[versionStart..sourceEnd].Trim();
            if (name.Length == 0 || !IsValidPackageId(id))
                continue;
            // An empty version is stored as null.
            packages.Add(new SearchRow(new ApplicationPackage(id, name, version.Length == 0 ? null : version)));
        }

        // Keeps the first row per id, ignoring case, capped at 50.
        return packages.GroupBy(static row => row.Package.Id, StringComparer.OrdinalIgnoreCase).Select(static group => group.First()).Take(50).ToArray();
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased with invariant rules: "C++ Tools" becomes
    /// "ctools".
    /// </summary>
    private static string NormalizeSearchText(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// The field must be one of the three supported flags. The query is added through ArgumentList,
    /// so it stays one argument whatever it contains.
    /// </summary>
    public static ProcessStartInfo CreateFilteredSearchStartInfo(string wingetPath, string query, string field)
    {
        if (field is not ("--name" or "--id" or "--moniker"))
            throw new ArgumentOutOfRangeException(nameof(field));
        var startInfo = CreateBaseStartInfo(wingetPath);
        startInfo.ArgumentList.Add("search");
        startInfo.ArgumentList.Add(field);
        startInfo.ArgumentList.Add(query);
        startInfo.ArgumentList.Add("--source");
        startInfo.ArgumentList.Add("winget");
        startInfo.ArgumentList.Add("--count");
        startInfo.ArgumentList.Add("50");
        startInfo.ArgumentList.Add("--accept-source-agreements");
        startInfo.ArgumentList.Add("--disable-interactivity");
        return startInfo;
    }

    /// <summary>
    /// Does not validate the id; InstallAsync checks it before calling this.
    /// </summary>
    internal static ProcessStartInfo CreateInstallStartInfo(string wingetPath, string packageId)
    {
        var startInfo = CreateBaseStartInfo(wingetPath);
        startInfo.ArgumentList.Add("install");
        startInfo.ArgumentList.Add("--id");
        startInfo.ArgumentList.Add(packageId);
        startInfo.ArgumentList.Add("--exact");
        startInfo.ArgumentList.Add("--source");
        startInfo.ArgumentList.Add("winget");
        startInfo.ArgumentList.Add("--silent");
        startInfo.ArgumentList.Add("--accept-package-agreements");
        startInfo.ArgumentList.Add("--accept-source-agreements");
        startInfo.ArgumentList.Add("--disable-interactivity");
        return startInfo;
    }

    /// <summary>
    /// Shell execution is off because stream redirection requires it; both streams decode as UTF-8.
    /// </summary>
    private static ProcessStartInfo CreateBaseStartInfo(string wingetPath) => new()
    {
        FileName = wingetPath,
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8,
        StandardErrorEncoding = Encoding.UTF8
    };

    /// <summary>
    /// A non-zero exit yields an empty list instead of throwing.
    /// </summary>
    private static async Task<IReadOnlyList<ApplicationPackage>> RunFilteredSearchAsync(string wingetPath, string query, string field, CancellationToken cancellationToken)
    {
        using var process = new Process { StartInfo = CreateFilteredSearchStartInfo(wingetPath, query, field) };
        process.Start();
        var standardOutput = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var standardError = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            TryTerminate(process);
            throw;
        }

        await Task.WhenAll(standardOutput, standardError);
        return process.ExitCode == 0 ? ParseSearchTable(await standardOutput) : [];
    }

    /// <summary>
    /// Uses the fixed per-user location under LocalApplicationData; PATH is not searched.
    /// </summary>
    private static string ResolveWinGetPath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "Microsoft", "WindowsApps", "winget.exe");
    }

    /// <summary>
    /// Kills the whole process tree so installers winget started do not outlive a cancelled
    /// operation.
    /// </summary>
    private static void TryTerminate(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Process may have exited between the cancellation and termination attempt.
        }
    }

    /// <summary>
    /// Wraps a parsed package so rows can be grouped and filtered before the packages are taken
    /// out.
    /// </summary>
    private sealed record SearchRow(ApplicationPackage Package);
}
