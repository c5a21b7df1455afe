/*
 * Builds and queries a SQLite driver catalog that has a packages table and a mappings table. The
 * mappings table links normalized hardware IDs to package IDs, with a flag for exact or compatible
 * IDs. CreateAsync always writes a fresh file: it creates the schema, then inserts every package
 * and mapping in one transaction. An instance keeps only a full path and opens a new read-only,
 * unpooled connection for each call. Matching collects a device's IDs, reads the matching
 * mappings, loads the packages they reference and passes both to DriverCatalogMatcher.Match.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

public sealed class SqliteDriverCatalogRepository : IAsyncDisposable
{
	/// <summary>
	/// The schema has no IF NOT EXISTS, so it only runs on a newly created file. The mappings key
	/// includes is_compatible, so one hardware/package pair can be stored once as exact and once as
	/// compatible. Dates are stored as round-trip text, flags as 0/1, and system IDs as a JSON
	/// array.
	/// </summary>
	private const string Schema = """
		CREATE TABLE packages (
		    id TEXT PRIMARY KEY,
		    manufacturer TEXT NOT NULL,
		    device_class TEXT NOT NULL,
		    driver_version TEXT NOT NULL,
		    release_date TEXT NOT NULL,
		    min_windows_build INTEGER NOT NULL,
		    max_windows_build INTEGER NULL,
		    architecture TEXT NOT NULL,
		    official_uri TEXT NOT NULL,
		    sha256 TEXT NOT NULL,
		    size_bytes INTEGER NOT NULL,
		    expected_signer TEXT NOT NULL,
		    source_kind INTEGER NOT NULL,
		    release_state INTEGER NOT NULL,
		    is_whql INTEGER NOT NULL,
		    is_oem INTEGER NOT NULL,
		    system_ids_json TEXT NOT NULL,
		    requires_restart INTEGER NOT NULL
		);
		CREATE TABLE mappings (
		    hardware_id TEXT NOT NULL,
		    package_id TEXT NOT NULL,
		    is_compatible INTEGER NOT NULL,
		    PRIMARY KEY (hardware_id, package_id, is_compatible),
		    FOREIGN KEY (package_id) REFERENCES packages(id)
		);
		CREATE INDEX idx_mappings_hardware_id ON mappings(hardware_id, is_compatible);
		""";

	/// <summary>
	/// Guards the one-time provider setup in EnsureProvider; providerInitialized is 0 until that
	/// setup has run.
	/// </summary>
	private static readonly object ProviderGate = new();
	private static int providerInitialized;
	/// <summary>
	/// Resolved once in the constructor, so later changes to the working directory do not change
	/// which file is opened.
	/// </summary>
	private readonly string databasePath;

	public SqliteDriverCatalogRepository(string databasePath)
	{
		this.databasePath = Path.GetFullPath(databasePath);
	}

	/// <summary>
	/// Packages are inserted before mappings, all inside one transaction. If any insert throws,
	/// nothing is committed, but the deleted old file is not restored and the empty schema remains.
	/// </summary>
	public static async Task CreateAsync(
		string databasePath,
		IEnumerable<DriverCatalogPackage> packages,
		IEnumerable<DriverCatalogMapping> mappings,
		CancellationToken cancellationToken)
	{
		EnsureProvider();
		var fullPath = Path.GetFullPath(databasePath);
		// Path.GetDirectoryName returns null for a root path, which is rejected here.
		_ = Directory.CreateDirectory(
			Path.GetDirectoryName(fullPath) ?? throw new ArgumentException("Catalog path must have a parent directory.", nameof(databasePath)));

		// The old file is removed because the CREATE TABLE statements in Schema would fail on
		// tables that already exist.
		if (File.Exists(fullPath))
		{
			File.Delete(fullPath);
		}

		await using var connection = new SqliteConnection(CreateConnectionString(fullPath, SqliteOpenMode.ReadWriteCreate));
		await connection.OpenAsync(cancellationToken);

		await using (var schema = connection.CreateCommand())
		{
			schema.CommandText = Schema;
			_ = await schema.ExecuteNonQueryAsync(cancellationToken);
		}

		await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
		foreach (var package in packages)
		{
			await InsertPackageAsync(connection, transaction, package, cancellationToken);
		}

		foreach (var mapping in mappings)
		{
			await using var command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandText = "INSERT INTO mappings (hardware_id, package_id, is_compatible) VALUES ($hardwareId, $packageId, $isCompatible);";
			// The stored hardware ID is normalized the same way MatchAsync normalizes its query
			// IDs, because the later lookup is a plain text comparison. A repeated mapping triple
			// breaks the primary key and aborts the whole build.
			_ = command.Parameters.AddWithValue(
				"$hardwareId",
				DriverCatalogMatcher.NormalizeHardwareId(mapping.HardwareId));
			_ = command.Parameters.AddWithValue("$packageId", mapping.PackageId);
			_ = command.Parameters.AddWithValue("$isCompatible", mapping.IsCompatibleId ? 1 : 0);
			_ = await command.ExecuteNonQueryAsync(cancellationToken);
		}

		await transaction.CommitAsync(cancellationToken);
	}

	public async Task<int> GetMappingCountAsync(CancellationToken cancellationToken)
	{
		EnsureProvider();
		await using var connection = new SqliteConnection(CreateConnectionString(databasePath, SqliteOpenMode.ReadOnly));
		await connection.OpenAsync(cancellationToken);
		await using var command = connection.CreateCommand();
		command.CommandText = "SELECT COUNT(*) FROM mappings;";
		// COUNT(*) comes back as a 64-bit integer, so it is converted to int here.
		return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken));
	}

	/// <summary>
	/// quick_check returns a single "ok" row only when it finds no problems. A file that cannot be
	/// opened read-only, for example a missing one, raises SqliteException and gives false;
	/// cancellation and other exceptions still propagate.
	/// </summary>
	public static async Task<bool> ValidateIntegrityAsync(
		string databasePath,
		CancellationToken cancellationToken)
	{
		EnsureProvider();
		try
		{
			await using var connection = new SqliteConnection(CreateConnectionString(
				Path.GetFullPath(databasePath), SqliteOpenMode.ReadOnly));
			await connection.OpenAsync(cancellationToken);
			await using var command = connection.CreateCommand();
			command.CommandText = "PRAGMA quick_check;";
			var result = await command.ExecuteScalarAsync(cancellationToken) as string;
			return string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase);
		}
		catch (SqliteException)
		{
			return false;
		}
	}

	public async Task<DriverCatalogMatch?> MatchAsync(
		DriverCatalogDevice device,
		CancellationToken cancellationToken)
	{
		EnsureProvider();
		await using var connection = new SqliteConnection(CreateConnectionString(databasePath, SqliteOpenMode.ReadOnly));
		await connection.OpenAsync(cancellationToken);
		return await MatchAsync(connection, device, cancellationToken);
	}

	/// <summary>
	/// Uses one connection for all devices, and the result is keyed by DeviceId, ignoring case.
	/// Devices without a match are left out. Two devices whose IDs differ only in case share a key,
	/// so the later match wins. An empty list returns at once without touching the database.
	/// </summary>
	public async Task<IReadOnlyDictionary<string, DriverCatalogMatch>> MatchManyAsync(
		IReadOnlyList<DriverCatalogDevice> devices,
		CancellationToken cancellationToken)
	{
		var result = new Dictionary<string, DriverCatalogMatch>(StringComparer.OrdinalIgnoreCase);
		cancellationToken.ThrowIfCancellationRequested();
		if (devices.Count == 0)
		{
			return result;
		}

		EnsureProvider();
		await using var connection = new SqliteConnection(CreateConnectionString(databasePath, SqliteOpenMode.ReadOnly));
		await connection.OpenAsync(cancellationToken);
		foreach (var device in devices)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var match = await MatchAsync(connection, device, cancellationToken);
			if (match is not null)
			{
				result[device.DeviceId] = match;
			}
		}

		return result;
	}

	/// <summary>
	/// The DeviceId counts as an exact ID alongside the hardware IDs. IDs that normalize to an
	/// empty string are dropped, and repeats are removed, ignoring case.
	/// </summary>
	private static async Task<DriverCatalogMatch?> MatchAsync(
		SqliteConnection connection,
		DriverCatalogDevice device,
		CancellationToken cancellationToken)
	{
		var exactIds = device.HardwareIds.Append(device.DeviceId)
			.Select(DriverCatalogMatcher.NormalizeHardwareId)
			.Where(value => value.Length > 0)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
		var compatibleIds = device.CompatibleIds
			.Select(DriverCatalogMatcher.NormalizeHardwareId)
			.Where(value => value.Length > 0)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
		// With no IDs at all, ReadMappingsAsync would build "WHERE ;", which is not valid SQL, so
		// the method returns early.
		if (exactIds.Length == 0 && compatibleIds.Length == 0)
		{
			return null;
		}

		var matchedMappings = await ReadMappingsAsync(
			connection, exactIds, compatibleIds, cancellationToken);
		// No mappings means no packages to load, so there is nothing to pass to the matcher.
		if (matchedMappings.Count == 0)
		{
			return null;
		}

		var packages = await ReadPackagesAsync(
			connection,
			matchedMappings.Select(mapping => mapping.PackageId),
			cancellationToken);
		// DriverCatalogMatcher.Match chooses among the candidates; this class only gathers the
		// rows.
		return DriverCatalogMatcher.Match(device, packages, matchedMappings);
	}

	/// <summary>
	/// No connection outlives a call, so there is nothing to release.
	/// </summary>
	public ValueTask DisposeAsync() => ValueTask.CompletedTask;

	/// <summary>
	/// The lock means concurrent first callers initialize the bundled SQLite provider only once.
	/// </summary>
	private static void EnsureProvider()
	{
		lock (ProviderGate)
		{
			if (providerInitialized == 0)
			{
				SQLitePCL.Batteries_V2.Init();
				providerInitialized = 1;
			}
		}
	}

	/// <summary>
	/// Pooling is off, so disposing a connection closes it instead of keeping it in a pool.
	/// </summary>
	private static string CreateConnectionString(string path, SqliteOpenMode mode)
	{
		return new SqliteConnectionStringBuilder
		{
			DataSource = path,
			Mode = mode,
			Cache = SqliteCacheMode.Shared,
			Pooling = false
		}.ToString();
	}
	/// <summary>
	/// The release date is written in UTC in round-trip "O" format, which ReadPackagesAsync parses
	/// back with RoundtripKind. A missing maximum build is written as SQL NULL, and enums are
	/// stored as their integer values. A duplicate package id breaks the primary key.
	/// </summary>
	private static async Task InsertPackageAsync(
		SqliteConnection connection,
		SqliteTransaction transaction,
		DriverCatalogPackage package,
		CancellationToken cancellationToken)
	{
		await using var command = connection.CreateCommand();
		command.Transaction = transaction;
		command.CommandText = """
			INSERT INTO packages (
			    id, manufacturer, device_class, driver_version, release_date,
			    min_windows_build, max_windows_build, architecture, official_uri,
			    sha256, size_bytes, expected_signer, source_kind, release_state,
			    is_whql, is_oem, system_ids_json, requires_restart)
			VALUES (
			    $id, $manufacturer, $deviceClass, $driverVersion, $releaseDate,
			    $minBuild, $maxBuild, $architecture, $officialUri,
			    $sha256, $sizeBytes, $expectedSigner, $sourceKind, $releaseState,
			    $isWhql, $isOem, $systemIdsJson, $requiresRestart);
			""";
		_ = command.Parameters.AddWithValue("$id", package.Id);
		_ = command.Parameters.AddWithValue("$manufacturer", package.Manufacturer);
		_ = command.Parameters.AddWithValue("$deviceClass", package.DeviceClass);
		_ = command.Parameters.AddWithValue("$driverVersion", package.Version);
		_ = command.Parameters.AddWithValue("$releaseDate", package.ReleaseDate.ToUniversalTime().ToString("O"));
		_ = command.Parameters.AddWithValue("$minBuild", package.MinWindowsBuild);
		_ = command.Parameters.AddWithValue("$maxBuild", package.MaxWindowsBuild is { } maxBuild
			? maxBuild
			: DBNull.Value);
		_ = command.Parameters.AddWithValue("$architecture", package.Architecture);
		_ = command.Parameters.AddWithValue("$officialUri", package.OfficialUri.AbsoluteUri);
		_ = command.Parameters.AddWithValue("$sha256", package.Sha256);
		_ = command.Parameters.AddWithValue("$sizeBytes", package.SizeBytes);
		_ = command.Parameters.AddWithValue("$expectedSigner", package.ExpectedSigner);
		_ = command.Parameters.AddWithValue("$sourceKind", (int)package.SourceKind);
		_ = command.Parameters.AddWithValue("$releaseState", (int)package.State);
		_ = command.Parameters.AddWithValue("$isWhql", package.IsWhql ? 1 : 0);
		_ = command.Parameters.AddWithValue("$isOem", package.IsOem ? 1 : 0);
		_ = command.Parameters.AddWithValue("$systemIdsJson", JsonSerializer.Serialize(package.SystemIds));
		_ = command.Parameters.AddWithValue("$requiresRestart", package.RequiresRestart ? 1 : 0);
		_ = await command.ExecuteNonQueryAsync(cancellationToken);
	}

	/// <summary>
	/// Joins up to two clauses with OR. For example, exact IDs A and B with compatible ID C give
	/// WHERE (is_compatible = 0 AND hardware_id IN ($exact0,$exact1)) OR (is_compatible = 1 AND
	/// hardware_id IN ($compatible0)). At least one list must be non-empty. Matching is
	/// case-sensitive text equality, which is why it relies on normalization.
	/// </summary>
	private static async Task<IReadOnlyList<DriverCatalogMapping>> ReadMappingsAsync(
		SqliteConnection connection,
		IReadOnlyList<string> exactIds,
		IReadOnlyList<string> compatibleIds,
		CancellationToken cancellationToken)
	{
		await using var command = connection.CreateCommand();
		var clauses = new List<string>();
		AddIdClause(command, clauses, exactIds, compatible: false, "exact");
		AddIdClause(command, clauses, compatibleIds, compatible: true, "compatible");
		command.CommandText = "SELECT hardware_id, package_id, is_compatible FROM mappings WHERE "
			+ string.Join(" OR ", clauses)
			+ ";";
		var result = new List<DriverCatalogMapping>();
		await using var reader = await command.ExecuteReaderAsync(cancellationToken);
		while (await reader.ReadAsync(cancellationToken))
		{
			result.Add(new DriverCatalogMapping(
				reader.GetString(0),
				reader.GetString(1),
				reader.GetInt32(2) != 0));
		}

		return result;
	}

	/// <summary>
	/// An empty list adds no clause. Different prefixes keep parameter names unique when both calls
	/// share one command. Only the 0/1 flag is written into the SQL text; the IDs are always bound
	/// as parameters.
	/// </summary>
	private static void AddIdClause(
		SqliteCommand command,
		ICollection<string> clauses,
		IReadOnlyList<string> ids,
		bool compatible,
		string prefix)
	{
		if (ids.Count == 0)
		{
			return;
		}

		var names = new string[ids.Count];
		for (var index = 0; index < ids.Count; index++)
		{
			var name = $"${prefix}{index}";
			names[index] = name;
			_ = command.Parameters.AddWithValue(name, ids[index]);
		}

		clauses.Add($"(is_compatible = {(compatible ? 1 : 0)} AND hardware_id IN ({string.Join(",", names)}))");
	}

	private static async Task<IReadOnlyList<DriverCatalogPackage>> ReadPackagesAsync(
		SqliteConnection connection,
		IEnumerable<string> packageIds,
		CancellationToken cancellationToken)
	{
		// Many mappings can point to one package, so its ID is queried only once. IDs with no
		// package row simply produce no result.
		var ids = packageIds.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		await using var command = connection.CreateCommand();
		var parameters = new string[ids.Length];
		for (var index = 0; index < ids.Length; index++)
		{
			var parameter = $"$package{index}";
			parameters[index] = parameter;
			_ = command.Parameters.AddWithValue(parameter, ids[index]);
		}

		command.CommandText = $"""
			SELECT id, manufacturer, device_class, driver_version, release_date,
			       min_windows_build, max_windows_build, architecture, official_uri,
			       sha256, size_bytes, expected_signer, source_kind, release_state,
			       is_whql, is_oem, system_ids_json, requires_restart
			FROM packages WHERE id IN ({string.Join(",", parameters)});
			""";
		var result = new List<DriverCatalogPackage>();
		await using var reader = await command.ExecuteReaderAsync(cancellationToken);
		while (await reader.ReadAsync(cancellationToken))
		{
			// Columns are read in SELECT order. A NULL max_windows_build becomes null, and a
			// stored JSON "null" for system IDs becomes an empty array.
			result.Add(new DriverCatalogPackage(
				reader.GetString(0),
				reader.GetString(1),
				reader.GetString(2),
				reader.GetString(3),
				DateTimeOffset.Parse(reader.GetString(4), null, System.Globalization.DateTimeStyles.RoundtripKind),
				reader.GetInt32(5),
				reader.IsDBNull(6) ? null : reader.GetInt32(6),
				reader.GetString(7),
				new Uri(reader.GetString(8)),
				reader.GetString(9),
				reader.GetInt64(10),
				reader.GetString(11),
				(DriverCatalogSourceKind)reader.GetInt32(12),
				(DriverCatalogReleaseState)reader.GetInt32(13),
				reader.GetInt32(14) != 0,
				reader.GetInt32(15) != 0,
				JsonSerializer.Deserialize<string[]>(reader.GetString(16)) ?? [],
				reader.GetInt32(17) != 0));
		}

		return result;
	}
}
