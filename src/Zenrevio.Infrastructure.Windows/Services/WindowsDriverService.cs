/*
 * Walks the 64-bit local machine device enumeration tree for a fixed list of hardware buses and
 * reads each instance's driver class entry. It asks the configuration manager for each device's
 * live problem code and filters the results into sorted DriverInfo records. Installation
 * relaunches the current executable elevated, passing a flag and validated hardware IDs, waits up
 * to 30 minutes and maps the exit code to a result. Registry access and IO failures are swallowed
 * at every nesting level, so an unreadable key skips only its own subtree. Problem code 28, which
 * the code treats as a missing driver, takes priority in naming, filtering and merging.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>A device of the Enum registry tree with the driver data read for it.</summary>
public sealed record HardwareDriverCandidate(
	string DeviceId,
	string Name,
	string? Version,
	string? Provider,
	string? DeviceClass,
	bool HasHardwareId,
	int? ProblemCode,
	IReadOnlyList<string>? HardwareIds);

[SupportedOSPlatform("windows")]
public sealed class WindowsDriverService : IDriverService
{
	// Buses that enumerate hardware devices.
	private static readonly string[] HardwareBuses =
	[
		"PCI", "USB", "HID", "ACPI", "HDAUDIO", "DISPLAY", "BTH", "BTHENUM",
		"SCSI", "IDE", "NVME", "STORAGE", "USBSTOR", "SD", "SDIO", "MONITOR",
		"PRINTENUM", "USBPRINT", "UEFI"
	];

	// Microsoft classes kept: display, network, multimedia, camera, storage, firmware, monitors.
	private static readonly HashSet<string> PrimaryMicrosoftClasses = new(StringComparer.OrdinalIgnoreCase)
	{
		"Display", "Net", "MEDIA", "Camera", "Image", "DiskDrive", "HDC", "SCSIAdapter", "Firmware", "Monitor"
	};

	/// <summary>
	/// All registry and native calls run on the thread pool. Cancellation is checked once per bus
	/// and once per instance. The resulting OperationCanceledException is not caught by
	/// TryRegistryAction's filter, so it faults the returned task instead of yielding a partial
	/// list.
	/// </summary>
	public Task<IReadOnlyList<DriverInfo>> ScanAsync(CancellationToken cancellationToken)
	{
		return Task.Run<IReadOnlyList<DriverInfo>>(() =>
		{
			var candidates = new List<HardwareDriverCandidate>();

			TryRegistryAction(() =>
			{
				// Opening the 64-bit view explicitly makes a 32-bit process read the native hive
				// rather than the redirected one.
				using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
				using var enumKey = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
				using var classKey = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class");
				// Without either root key the scan ends here and SelectHardwareDrivers receives an
				// empty list.
				if (enumKey is null || classKey is null)
					return;

				foreach (var bus in HardwareBuses)
				{
					cancellationToken.ThrowIfCancellationRequested();
					// Each bus, device and instance gets its own wrapper, so a denied key loses
					// only that branch and the rest of the scan continues.
					TryRegistryAction(() =>
					{
						using var busKey = enumKey.OpenSubKey(bus);
						if (busKey is null)
							return;

						foreach (var deviceName in busKey.GetSubKeyNames())
						{
							TryRegistryAction(() =>
							{
								using var deviceKey = busKey.OpenSubKey(deviceName);
								if (deviceKey is null)
									return;

								foreach (var instanceName in deviceKey.GetSubKeyNames())
								{
									cancellationToken.ThrowIfCancellationRequested();
									TryRegistryAction(() =>
									{
										using var instanceKey = deviceKey.OpenSubKey(instanceName);
										if (instanceKey is null)
											return;

										var driverPath = instanceKey.GetValue("Driver") as string;
										// The Driver value is expected to look like "<class
										// GUID>\0003"; only the GUID part is returned as the class
										// reference.
										var hasClassReference = TryParseDriverReference(driverPath, out var classReference);

										// The full driver path under Class holds DriverDesc,
										// DriverVersion and ProviderName, while the GUID key alone
										// holds the class name. Both stay null when the reference
										// does not parse.
										using var driverClassKey = hasClassReference ? classKey.OpenSubKey(driverPath!) : null;
										using var deviceClassKey = hasClassReference ? classKey.OpenSubKey(classReference!) : null;

										// For example, bus "USB", device "A" and instance "1" give
										// "USB\A\1". This is the instance ID passed to the
										// configuration manager.
										var physicalDeviceId = $"{bus}\\{deviceName}\\{instanceName}";
										var problemCode = GetDeviceProblemCode(physicalDeviceId);
										var name = ResolveDriverDisplayName(
											instanceKey.GetValue("FriendlyName") as string,
											driverClassKey?.GetValue("DriverDesc") as string,
											instanceKey.GetValue("DeviceDesc") as string,
											$"{bus}\\{deviceName}",
											problemCode);
										// A blank name can only survive here when no description
										// exists and the device is not a code 28 hardware device.
										if (string.IsNullOrWhiteSpace(name))
											return;

										candidates.Add(new HardwareDriverCandidate(
											physicalDeviceId,
											name,
											driverClassKey?.GetValue("DriverVersion") as string,
											driverClassKey?.GetValue("ProviderName") as string,
											instanceKey.GetValue("Class") as string ?? deviceClassKey?.GetValue("Class") as string,
											HasHardwareId(instanceKey.GetValue("HardwareID")),
											problemCode,
											GetHardwareIds(instanceKey.GetValue("HardwareID"))));
									});
								}
							});
						}
					});
				}
			});

			return SelectHardwareDrivers(candidates);
		}, cancellationToken);
	}

	[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
	private static extern uint CM_Locate_DevNodeW(out uint deviceInstance, string deviceId, uint flags);

	[DllImport("cfgmgr32.dll")]
	private static extern uint CM_Get_DevNode_Status(
		out uint status,
		out uint problemCode,
		uint deviceInstance,
		uint flags);

	public async Task<ServiceActionResult> InstallAsync(
		IReadOnlyList<string> deviceIds,
		IProgress<OperationProgress> progress,
		CancellationToken cancellationToken)
	{
		// Editions whose policy forbids administrator actions fail before any process is started.
		if (!DistributionPolicy.AllowsAdministratorActions)
		{
			return new(false, "store-edition-restricted");
		}

		// The elevated helper is this same executable, started in a different mode by the flag
		// added below.
		var executablePath = Environment.ProcessPath;
		if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
		{
			return new(false, "driver-update-host-missing");
		}

		try
		{
			// Verb only takes effect with shell execution; "runas" requests elevation through the
			// consent prompt.
			var startInfo = new ProcessStartInfo(executablePath)
			{
				UseShellExecute = true,
				Verb = "runas",
			};
			startInfo.ArgumentList.Add(WindowsDriverUpdateClient.Flag);
			// Blank IDs are skipped silently, but a single invalid ID aborts the whole request
			// before anything is launched.
			foreach (var deviceId in deviceIds.Where(id => !string.IsNullOrWhiteSpace(id)))
			{
				if (!WindowsDriverUpdateClient.IsValidHardwareId(deviceId))
				{
					return new(false, "invalid-hardware-id");
				}

				startInfo.ArgumentList.Add(deviceId);
			}

			using var process = Process.Start(startInfo);
			if (process is null)
			{
				return new(false, "driver-update-start-failed");
			}

			// Linking the tokens lets either the caller's cancellation or the 30-minute limit end
			// the wait.
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			timeout.CancelAfter(TimeSpan.FromMinutes(30));
			try
			{
				await process.WaitForExitAsync(timeout.Token);
			}
			catch (OperationCanceledException)
			{
				try
				{
					if (!process.HasExited)
					{
						// The process may exit between the check and the kill. The resulting
						// InvalidOperationException is ignored because the outcome is the same.
						process.Kill(true);
					}
				}
				catch (InvalidOperationException)
				{
				}

				// Only the caller's original token tells a user cancellation apart from the
				// timeout.
				return cancellationToken.IsCancellationRequested
					? new ServiceActionResult(false, "cancelled")
					: new ServiceActionResult(false, "driver-update-timeout");
			}

			return WindowsDriverUpdateClient.FromElevatedExitCode(process.ExitCode);
		}
		catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
		{
			return new(false, "cancelled");
		}
		catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
		{
			return new(false, "driver-update-start-failed");
		}
	}

	/// <summary>
	/// Filters candidates, groups them by display name ignoring case, chooses one per group, trims
	/// optional fields and sorts by name. It is static so it can be tested without the registry.
	/// </summary>
	public static IReadOnlyList<DriverInfo> SelectHardwareDrivers(IEnumerable<HardwareDriverCandidate> candidates)
	{
		// Some ACPI devices declare several registry entries with the same name.
		// Keeping only the first made these duplicates indistinguishable, while only
		// one of them may be the device with the yellow mark.
		return candidates
			.Where(IsRelevantHardwareDriver)
			.GroupBy(candidate => candidate.Name, StringComparer.CurrentCultureIgnoreCase)
			.Select(group =>
			{
				// Sorting on a boolean puts code 28 entries first. Because the sort is stable,
				// ties keep scan order. For example, a group of A with no problem and B with code
				// 28 selects B; with neither, A.
				var selected = group.OrderByDescending(candidate => candidate.ProblemCode == 28).First();
				if (selected.ProblemCode != 28)
				{
					return selected;
				}

				// Drivers whose installation failed may be grouped with an active driver
				// of the same name, so every identifier that is really missing is kept.
				var missingIds = group
					.Where(candidate => candidate.ProblemCode == 28)
					.SelectMany(candidate => candidate.HardwareIds ?? Array.Empty<string>())
					.Where(static value => !string.IsNullOrWhiteSpace(value))
					.Select(static value => value.Trim())
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.ToArray();
				// For example, code 28 entries with IDs [X, x] and [Y] give the selected record
				// [X, Y], since the duplicate is dropped ignoring case.
				return selected with { HardwareIds = missingIds };
			})
			.Select(candidate =>
			{
				string? version = NormalizeOptional(candidate.Version);
				string? provider = NormalizeOptional(candidate.Provider);
				var hardwareIds = candidate.HardwareIds?
					.Select(NormalizeOptional)
					.Where(static value => value is not null)
					.Select(static value => value!)
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.ToArray();
				// The missing flag is derived only from problem code 28.
				return new DriverInfo(candidate.DeviceId, candidate.Name, version, null, provider, candidate.ProblemCode == 28, candidate.ProblemCode, hardwareIds);
			})
			.OrderBy(driver => driver.Name, StringComparer.CurrentCultureIgnoreCase)
			.ToArray();
	}

	private static bool IsRelevantHardwareDriver(HardwareDriverCandidate candidate)
	{
		// Candidates need a hardware ID, a name and a known bus prefix before any other rule
		// applies.
		if (!candidate.HasHardwareId || string.IsNullOrWhiteSpace(candidate.Name) || !IsHardwareDeviceId(candidate.DeviceId))
		{
			return false;
		}

		// Devices enumerated by Bluetooth must use their kernel hardware driver
		// (USB, ACPI, PCI...). Bluetooth profile/service/receiver drivers, including
		// those labelled as coming from the OEM or having a specific class, go through
		// Windows Update and belong to an entirely different driver refresh cycle.
		if (candidate.DeviceId.StartsWith("BTH\\", StringComparison.OrdinalIgnoreCase) ||
			candidate.DeviceId.StartsWith("BTHENUM\\", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		// Missing drivers are kept whatever their provider or class, so the Microsoft checks below
		// apply only to working devices.
		if (candidate.ProblemCode == 28)
		{
			return true;
		}

		// Only native Microsoft components must leave Zenrevio. Third-party drivers,
		// whose provider is not Microsoft, stay visible even though many of
		// them use standard classes such as Net, SCSIAdapter, DiskDrive or System.
		if (!string.IsNullOrWhiteSpace(candidate.Provider) &&
			!candidate.Provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		// A null class is looked up as an empty string, which is never in the set.
		if (PrimaryMicrosoftClasses.Contains(candidate.DeviceClass ?? string.Empty))
		{
			return true;
		}

		// Bluetooth drivers distributed through Windows Update often come from
		// the maker of the USB adapters (Mediatek, Realtek, etc.). The physical USB/PCI
		// identifiers stand for the Bluetooth card, while the perishable HCI
		// numbers or InBox bindings must stay excluded.
		return string.Equals(candidate.DeviceClass, "Bluetooth", StringComparison.OrdinalIgnoreCase) &&
			(candidate.DeviceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase) ||
			candidate.DeviceId.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase));
	}

	private static bool IsHardwareDeviceId(string deviceId)
	{
		// The trailing backslash keeps prefixes exact: "USBSTOR\..." does not match "USB", only
		// its own entry.
		return HardwareBuses.Any(bus => deviceId.StartsWith($"{bus}\\", StringComparison.OrdinalIgnoreCase));
	}

	private static int? GetDeviceProblemCode(string deviceId)
	{
		// Any nonzero return from either call is treated as unknown and yields null.
		if (CM_Locate_DevNodeW(out var deviceInstance, deviceId, 0) != 0 ||
			CM_Get_DevNode_Status(out _, out var problemCode, deviceInstance, 0) != 0)
		{
			return null;
		}

		// Zero means no problem, so callers see null both for a healthy device and for one that
		// could not be queried.
		return problemCode == 0 ? null : checked((int)problemCode);
	}

	/// <summary>
	/// Only access, security and IO exceptions are swallowed. Everything else, including
	/// cancellation, propagates to the caller.
	/// </summary>
	internal static bool TryRegistryAction(Action action)
	{
		try
		{
			action();
			return true;
		}
		catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
		{
			return false;
		}
	}

	private static bool TryParseDriverReference(string? value, out string classReference)
	{
		classReference = string.Empty;
		var separator = value?.IndexOf('\\') ?? -1;
		// The separator must be neither first nor last, the prefix must parse as a GUID and the
		// suffix must be all digits. Otherwise the class keys are not opened.
		if (value is null || separator <= 0 || separator == value.Length - 1 || !Guid.TryParse(value[..separator], out _) || !value[(separator + 1)..].All(char.IsDigit))
		{
			return false;
		}

		classReference = value[..separator];
		return true;
	}

	private static string? NormalizeOptional(string? value)
	{
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	}

	private static bool HasHardwareId(object? value)
	{
		// HardwareID may be a single string or a multi-string array. Either counts if at least one
		// entry is not blank.
		return value is string text && !string.IsNullOrWhiteSpace(text) ||
			value is string[] texts && texts.Any(text => !string.IsNullOrWhiteSpace(text));
	}

	private static IReadOnlyList<string> GetHardwareIds(object? value)
	{
		// A single string becomes a one-element list. An array is trimmed and de-duplicated
		// ignoring case, and any other type or blank string yields an empty list.
		return value switch
		{
			string text when !string.IsNullOrWhiteSpace(text) => new[] { text.Trim() },
			string[] texts => texts
				.Where(static text => !string.IsNullOrWhiteSpace(text))
				.Select(static text => text.Trim())
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToArray(),
			_ => Array.Empty<string>()
		};
	}

	internal static string ResolveDriverDisplayName(
		string? friendlyName,
		string? driverDescription,
		string? deviceDescription,
		string physicalDeviceId,
		int? problemCode)
	{
		var name = GetDisplayName(friendlyName, driverDescription, deviceDescription);
		// Falling back to the device path is limited to nameless code 28 devices on known buses;
		// every other case returns the name, even when it is empty.
		if (!string.IsNullOrWhiteSpace(name) || problemCode != 28 || !IsHardwareDeviceId(physicalDeviceId))
		{
			return name;
		}

		// Windows does not expose the INF description of absent drivers. The hardware type
		// then becomes the most reliable label and avoids showing a registry path.
		return physicalDeviceId;
	}

	private static string GetDisplayName(params string?[] candidates)
	{
		foreach (var candidate in candidates)
		{
			if (string.IsNullOrWhiteSpace(candidate))
			{
				continue;
			}

			var value = candidate.Trim();
			// Indirect resource strings beginning with '@' keep only the text after the first ';'.
			// For example, "@x.inf,%a%;Generic Device" gives "Generic Device", while a string with
			// no fallback becomes empty and the next candidate is tried.
			if (value.StartsWith('@'))
			{
				var separator = value.IndexOf(';');
				value = separator >= 0 && separator + 1 < value.Length ? value[(separator + 1)..] : string.Empty;
			}

			if (!string.IsNullOrWhiteSpace(value))
			{
				return value.Trim();
			}
		}

		// An empty result makes the caller skip the device unless the code 28 fallback applies.
		return string.Empty;
	}
}
