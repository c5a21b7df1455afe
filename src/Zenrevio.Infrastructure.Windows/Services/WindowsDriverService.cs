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
	// Bus énumérant des périphériques matériels.
	private static readonly string[] HardwareBuses =
	[
		"PCI", "USB", "HID", "ACPI", "HDAUDIO", "DISPLAY", "BTH", "BTHENUM",
		"SCSI", "IDE", "NVME", "STORAGE", "USBSTOR", "SD", "SDIO", "MONITOR",
		"PRINTENUM", "USBPRINT", "UEFI"
	];

	// Classes Microsoft conservées : affichage, réseau, multimédia, caméra, stockage, firmware, moniteurs.
	private static readonly HashSet<string> PrimaryMicrosoftClasses = new(StringComparer.OrdinalIgnoreCase)
	{
		"Display", "Net", "MEDIA", "Camera", "Image", "DiskDrive", "HDC", "SCSIAdapter", "Firmware", "Monitor"
	};

	public Task<IReadOnlyList<DriverInfo>> ScanAsync(CancellationToken cancellationToken)
	{
		return Task.Run<IReadOnlyList<DriverInfo>>(() =>
		{
			var candidates = new List<HardwareDriverCandidate>();

			TryRegistryAction(() =>
			{
				using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
				using var enumKey = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
				using var classKey = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class");
				if (enumKey is null || classKey is null)
					return;

				foreach (var bus in HardwareBuses)
				{
					cancellationToken.ThrowIfCancellationRequested();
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
										var hasClassReference = TryParseDriverReference(driverPath, out var classReference);

										using var driverClassKey = hasClassReference ? classKey.OpenSubKey(driverPath!) : null;
										using var deviceClassKey = hasClassReference ? classKey.OpenSubKey(classReference!) : null;

										var physicalDeviceId = $"{bus}\\{deviceName}\\{instanceName}";
										var problemCode = GetDeviceProblemCode(physicalDeviceId);
										var name = ResolveDriverDisplayName(
											instanceKey.GetValue("FriendlyName") as string,
											driverClassKey?.GetValue("DriverDesc") as string,
											instanceKey.GetValue("DeviceDesc") as string,
											$"{bus}\\{deviceName}",
											problemCode);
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
		if (!DistributionPolicy.AllowsAdministratorActions)
		{
			return new(false, "store-edition-restricted");
		}

		var executablePath = Environment.ProcessPath;
		if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
		{
			return new(false, "driver-update-host-missing");
		}

		try
		{
			var startInfo = new ProcessStartInfo(executablePath)
			{
				UseShellExecute = true,
				Verb = "runas",
			};
			startInfo.ArgumentList.Add(WindowsDriverUpdateClient.Flag);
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
						process.Kill(true);
					}
				}
				catch (InvalidOperationException)
				{
				}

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

	public static IReadOnlyList<DriverInfo> SelectHardwareDrivers(IEnumerable<HardwareDriverCandidate> candidates)
	{
		// Certains périphériques ACPI déclarent plusieurs entrées de registre avec le même nom.
		// Conserver uniquement le premier rendait ces doublons indiscernables alors que seul
		// l'un d'eux peut correspondre au périphérique ayant la coche jaune.
		return candidates
			.Where(IsRelevantHardwareDriver)
			.GroupBy(candidate => candidate.Name, StringComparer.CurrentCultureIgnoreCase)
			.Select(group =>
			{
				var selected = group.OrderByDescending(candidate => candidate.ProblemCode == 28).First();
				if (selected.ProblemCode != 28)
				{
					return selected;
				}

				// Les pilotes dont l'installation a échoué peuvent être regroupés avec un pilote
				// actif du même nom. Nous conservons donc tous les identifiants réellement manquants.
				var missingIds = group
					.Where(candidate => candidate.ProblemCode == 28)
					.SelectMany(candidate => candidate.HardwareIds ?? Array.Empty<string>())
					.Where(static value => !string.IsNullOrWhiteSpace(value))
					.Select(static value => value.Trim())
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.ToArray();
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
				return new DriverInfo(candidate.DeviceId, candidate.Name, version, null, provider, candidate.ProblemCode == 28, candidate.ProblemCode, hardwareIds);
			})
			.OrderBy(driver => driver.Name, StringComparer.CurrentCultureIgnoreCase)
			.ToArray();
	}

	private static bool IsRelevantHardwareDriver(HardwareDriverCandidate candidate)
	{
		if (!candidate.HasHardwareId || string.IsNullOrWhiteSpace(candidate.Name) || !IsHardwareDeviceId(candidate.DeviceId))
		{
			return false;
		}

		// Les périphériques énumérés par Bluetooth doivent utiliser leur pilote matériel noyau
		// (USB, ACPI, PCI...). Les pilotes profils/services/récepteurs Bluetooth, y compris
		// ceux étiquetés comme provenant de l'OEM ou ayant une classe spécifique, passent par
		// Windows Update et relèvent d'un tout autre cycle de rafraîchissement de pilote.
		if (candidate.DeviceId.StartsWith("BTH\\", StringComparison.OrdinalIgnoreCase) ||
			candidate.DeviceId.StartsWith("BTHENUM\\", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		if (candidate.ProblemCode == 28)
		{
			return true;
		}

		// Seuls les composants natifs Microsoft doivent quitter Zenrevio. Les pilotes tiers,
		// dont le fournisseur n'est pas Microsoft, restent visibles même si beaucoup d'entre
		// eux utilisent des classes standard comme Net, SCSIAdapter, DiskDrive ou System.
		if (!string.IsNullOrWhiteSpace(candidate.Provider) &&
			!candidate.Provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		if (PrimaryMicrosoftClasses.Contains(candidate.DeviceClass ?? string.Empty))
		{
			return true;
		}

		// Les pilotes Bluetooth distribués via Windows Update sont souvent fournis par
		// le fabricant des adaptateurs USB (Mediatek, Realtek, etc.). Les identifiants
		// physiques USB/PCI représentent la carte Bluetooth, tandis que les numéros
		// HCI périssables ou les liaisons InBox doivent rester exclus.
		return string.Equals(candidate.DeviceClass, "Bluetooth", StringComparison.OrdinalIgnoreCase) &&
			(candidate.DeviceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase) ||
			candidate.DeviceId.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase));
	}

	private static bool IsHardwareDeviceId(string deviceId)
	{
		return HardwareBuses.Any(bus => deviceId.StartsWith($"{bus}\\", StringComparison.OrdinalIgnoreCase));
	}

	private static int? GetDeviceProblemCode(string deviceId)
	{
		if (CM_Locate_DevNodeW(out var deviceInstance, deviceId, 0) != 0 ||
			CM_Get_DevNode_Status(out _, out var problemCode, deviceInstance, 0) != 0)
		{
			return null;
		}

		return problemCode == 0 ? null : checked((int)problemCode);
	}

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
		return value is string text && !string.IsNullOrWhiteSpace(text) ||
			value is string[] texts && texts.Any(text => !string.IsNullOrWhiteSpace(text));
	}

	private static IReadOnlyList<string> GetHardwareIds(object? value)
	{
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
		if (!string.IsNullOrWhiteSpace(name) || problemCode != 28 || !IsHardwareDeviceId(physicalDeviceId))
		{
			return name;
		}

		// Windows n'expose pas la description INF des pilotes absents. Le type matériel
		// devient alors le libellé le plus fiable et évite d'afficher un chemin registre.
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

		return string.Empty;
	}
}
