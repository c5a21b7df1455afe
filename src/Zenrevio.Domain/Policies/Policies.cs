using System.Collections.Generic;
using System.Linq;
using System;

namespace Zenrevio.Domain.Policies
{
    using Zenrevio.Domain.Models;

    /// <summary>
    /// Pure validation of the automation rule set.
    /// Keeping this policy outside the WPF layer means every rule is testable
    /// without launching a process or an interface.
    /// </summary>
    public static class AutoProfileRuleValidator
    {
        /// <summary>Upper bound on configured rules — bounded enumeration.</summary>
        public const int MaximumRules = 32;

        /// <summary>Longest executable name accepted.</summary>
        public const int MaximumNameLength = 64;

        /// <summary>
        /// A rule binds a process executable to a power plan. The executable name
        /// is digits, letters, dot, underscore, hyphen and space only.
        /// </summary>
        public static bool IsValidProcessName(string name)
        {
            // Null, empty and whitespace-only names fail, although a space is allowed inside a
            // name. "game.exe" passes; "C:\game.exe" fails on ':' and '\'; a 65-character name
            // fails. Non-ASCII letters such as 'é' fail too.
            return !string.IsNullOrWhiteSpace(name) && name.Length <= MaximumNameLength
                && name.All(character => char.IsAsciiLetterOrDigit(character)
                    || character is '.' or '-' or '_' or ' ');
        }

        /// <summary>Rules must be pairwise distinct in their process name and bounded in count.</summary>
        public static bool IsValid(IReadOnlyList<AutoProfileRule>? rules)
        {
            // A null list fails, but an empty list passes: All is true on no elements and 0
            // distinct names equal a count of 0. More than 32 rules fail before any rule is read.
            if (rules is null || rules.Count > MaximumRules)
            {
                return false;
            }

            // A null rule fails before its name is read, and a plan id of Guid.Empty fails. The
            // duplicate test runs only after every rule passed, so no name is null by then. Names
            // are lower-cased first, so "Game.exe" and "game.exe" clash.
            return rules.All(rule => rule is not null
                && IsValidProcessName(rule.ProcessName)
                && rule.PowerPlanId != Guid.Empty)
                && rules.Select(rule => rule.ProcessName.ToLowerInvariant()).Distinct().Count() == rules.Count;
        }
    }
}
namespace Zenrevio.Domain.Policies
{
    /// <summary>
    /// Defines whether the application is allowed to execute actions that request
    /// administrator elevation. The Microsoft Store edition cannot and must not
    /// start such actions.
    /// </summary>
    public static class DistributionPolicy
    {
        /// <summary>
        /// True when the Microsoft Store edition was built. Defaults to false so
        /// the direct edition keeps all elevated actions.
        /// </summary>
        public static bool IsStoreEdition { get; } = false;

        /// <summary>
        /// Indicates whether the active distribution may execute actions requiring
        /// administrator privileges. False in the Microsoft Store edition.
        /// </summary>
        public static bool AllowsAdministratorActions => AllowsAdministratorActionsFor(IsStoreEdition);

        /// <summary>
        /// Pure overload so the policy can be validated for both editions in tests.
        /// </summary>
        public static bool AllowsAdministratorActionsFor(bool isStoreEdition) => !isStoreEdition;
    }
}
namespace Zenrevio.Domain.Policies
{
    using Zenrevio.Domain.Models;

    /// <summary>
    /// Weighted scoring of privacy and security checks.
    /// Unknown checks are excluded from the denominator and the score is marked incomplete,
    /// without guessing hidden state.
    /// </summary>
    public static class SecurityScorePolicy
    {
        /// <summary>
        /// Null when no check has a known state and a positive weight; otherwise 0 to 100. Example:
        /// Good weight 3, Warning weight 2, Risk weight 1 give (3 + 1) * 100 / 6 = 66.7, returned
        /// as 67.
        /// </summary>
        public static int? Score(IEnumerable<SecurityCheck> checks)
        {
            ArgumentNullException.ThrowIfNull(checks);
            // Materialised once, so both sums read the same checks. Zero and negative weights are
            // dropped here, which keeps the denominator positive.
            var useful = checks.Where(check => check.State != SecurityState.Unknown && check.Weight > 0).ToArray();
            var denominator = useful.Sum(check => check.Weight);
            if (denominator == 0)
            {
                return null;
            }
            var numerator = useful.Sum(check => check.Weight * (check.State switch
            {
                SecurityState.Good => 1.0,
                SecurityState.Warning => 0.5,
                _ => 0.0
            }));
            // Midpoints round up: Good weight 4, Warning weight 2 and Risk weight 2 give 500 / 8 =
            // 62.5, which becomes 63, where banker's rounding would give 62.
            return (int)Math.Round(numerator * 100 / denominator, MidpointRounding.AwayFromZero);
        }
    }
}
namespace Zenrevio.Domain.Policies
{
    /// <summary>
    /// Advisory metadata about when a Windows service should be disabled.
    /// Values are not default Windows service states, so the UI never implies they are safe to disable blindly.
    /// </summary>
    public static class ServiceAdvicePolicy
    {
        /// <summary>
        /// Keys compare case-insensitively, so "diagtrack" finds the DiagTrack entry. The four Xbox
        /// services share one resource key.
        /// </summary>
        private static readonly Dictionary<string, (ServiceAdvice Advice, string ResourceKey)> Entries = new(StringComparer.OrdinalIgnoreCase)
        {
            ["DiagTrack"] = (ServiceAdvice.SafeToDisable, "ServiceAdviceDiagTrack"),
            ["dmwappushservice"] = (ServiceAdvice.SafeToDisable, "ServiceAdviceWapPush"),
            ["RetailDemo"] = (ServiceAdvice.SafeToDisable, "ServiceAdviceRetailDemo"),
            ["WMPNetworkSvc"] = (ServiceAdvice.SafeToDisable, "ServiceAdviceWmpNetwork"),
            ["RemoteRegistry"] = (ServiceAdvice.SafeToDisable, "ServiceAdviceRemoteRegistry"),
            ["WerSvc"] = (ServiceAdvice.SafeToDisable, "ServiceAdviceErrorReporting"),
            ["TrkWks"] = (ServiceAdvice.SafeToDisable, "ServiceAdviceLinkTracking"),
            ["MapsBroker"] = (ServiceAdvice.SafeToDisable, "ServiceAdviceMaps"),
            ["Fax"] = (ServiceAdvice.DisableIfUnused, "ServiceAdviceFax"),
            ["lfsvc"] = (ServiceAdvice.DisableIfUnused, "ServiceAdviceLocation"),
            ["wisvc"] = (ServiceAdvice.DisableIfUnused, "ServiceAdviceInsider"),
            ["SEMgrSvc"] = (ServiceAdvice.DisableIfUnused, "ServiceAdviceNfcPayments"),
            ["WpcMonSvc"] = (ServiceAdvice.DisableIfUnused, "ServiceAdviceParentalControls"),
            ["icssvc"] = (ServiceAdvice.DisableIfUnused, "ServiceAdviceHotspot"),
            ["PhoneSvc"] = (ServiceAdvice.DisableIfUnused, "ServiceAdvicePhone"),
            ["XblAuthManager"] = (ServiceAdvice.DisableIfUnused, "ServiceAdviceXbox"),
            ["XblGameSave"] = (ServiceAdvice.DisableIfUnused, "ServiceAdviceXbox"),
            ["XboxNetApiSvc"] = (ServiceAdvice.DisableIfUnused, "ServiceAdviceXbox"),
            ["XboxGipSvc"] = (ServiceAdvice.DisableIfUnused, "ServiceAdviceXbox")
        };

        /// <summary>
        /// A name not listed gives (None, null). A null name throws ArgumentNullException from the
        /// dictionary lookup.
        /// </summary>
        public static (ServiceAdvice Advice, string? ResourceKey) Get(string serviceName)
            => Entries.TryGetValue(serviceName, out var value) ? value : (ServiceAdvice.None, null);
    }
}
namespace Zenrevio.Domain.Policies
{
    /// <summary>
    /// Defines the Windows versions officially supported by the project.
    /// </summary>
    public static class WindowsSupportPolicy
    {
        /// <summary>
        /// First official build: Windows 10 21H2. Every later build is accepted.
        /// </summary>
        public const int MinimumBuild = 19044;

        /// <summary>
        /// First Windows 11 generation build (21H2 / 22H2 / 23H2 / 24H2 / 25H2).
        /// The major version is 10 for every edition; this build marks Windows 11.
        /// </summary>
        public const int Windows11MinimumBuild = 22000;

        /// <summary>
        /// Returns true when the current operating system is officially supported.
        /// </summary>
        public static bool IsSupported(Version version, bool is64BitOperatingSystem) =>
            is64BitOperatingSystem &&
            version.Major == 10 &&
            version.Minor == 0 &&
            version.Build >= MinimumBuild;

        /// <summary>
        /// Returns true when the version is Windows 11 (same major 10 as Windows 10).
        /// </summary>
        public static bool IsWindows11(Version version) =>
            version.Major == 10 &&
            version.Minor == 0 &&
            version.Build >= Windows11MinimumBuild;
    }
}
namespace Zenrevio.Domain.Models
{
    public sealed record ModulePreference(string Key, string Value, RiskLevel Risk);
    /// <summary>
    /// RelieveMemory and Enabled are both true unless set.
    /// </summary>
    public sealed record AutoProfileRule(string ProcessName, Guid PowerPlanId, bool RelieveMemory = true, bool Enabled = true);
    public sealed record ProfileDefinition(string Id, string Name, IReadOnlyList<ModulePreference> Preferences)
    {
        public static ProfileDefinition Create(string id, string name, params ModulePreference[] preferences) => new(id, name, preferences);
    }
    /// <summary>
    /// One preference key together with the options that compete for it.
    /// </summary>
    public sealed record ProfileConflict(string Key, IReadOnlyList<ModulePreference> Options);
    public sealed record ProfileMergeResult(IReadOnlyList<ModulePreference> Preferences, IReadOnlyList<ProfileConflict> Conflicts);
}
