/*
 * Tests the pure policy classes with fixed inputs. They cover validation of auto-profile rules,
 * the weighted security score and the Windows version support checks. They also cover the edition
 * rule for administrator actions, service advice lookup and sensor text under each UI culture.
 */
using System.Globalization;
using Zenrevio.Application.Localization;
using Zenrevio.Domain.Models;
using Zenrevio.Domain.Policies;

namespace Zenrevio.Tests.Core;

public sealed class PolicyTests
{
    /// <summary>
    /// Any non-empty id serves as the plan; only Guid.Empty is refused.
    /// </summary>
    private static readonly Guid Plan = Guid.NewGuid();

    [Fact]
    public void AutoProfileRulesNeedValidDistinctProcessNamesAPlanAndABoundedCount()
    {
        // Spaces, hyphens, underscores and digits are accepted in process names.
        Assert.True(AutoProfileRuleValidator.IsValid([new("game.exe", Plan), new("Other Game-2_x.exe", Plan)]));
        Assert.True(AutoProfileRuleValidator.IsValid([]));
        Assert.False(AutoProfileRuleValidator.IsValid(null));
        // Names that differ only in case count as duplicates.
        Assert.False(AutoProfileRuleValidator.IsValid([new("game.exe", Plan), new("GAME.EXE", Plan)]));
        Assert.False(AutoProfileRuleValidator.IsValid([new("game.exe", Guid.Empty)]));
        // A name with a relative path part is refused.
        Assert.False(AutoProfileRuleValidator.IsValid([new(@"..\game.exe", Plan)]));
        // A 65-character name and a list of 33 rules are both over the limits.
        Assert.False(AutoProfileRuleValidator.IsValid([new(new string('a', 65), Plan)]));
        Assert.False(AutoProfileRuleValidator.IsValid(
            Enumerable.Range(0, 33).Select(index => new AutoProfileRule($"game{index}.exe", Plan)).ToArray()));
    }

    [Fact]
    public void SecurityScoreWeighsKnownChecksAndIgnoresUnknownOnes()
    {
        // The unknown-state check does not count toward this 50, while a check with weight 0 is
        // still given.
        Assert.Equal(50, SecurityScorePolicy.Score(
        [
            new SecurityCheck("antivirus", SecurityState.Good, 3),
            new SecurityCheck("firewall", SecurityState.Warning, 2),
            new SecurityCheck("uac", SecurityState.Risk, 3),
            new SecurityCheck("secure-boot", SecurityState.Good, 0),
            new SecurityCheck("updates", SecurityState.Unknown, 5)
        ]));
        // With only unknown checks there is no score at all, not zero.
        Assert.Null(SecurityScorePolicy.Score([new SecurityCheck("updates", SecurityState.Unknown, 5)]));
    }

    /// <summary>
    /// Build 19044 is accepted on 64-bit and 19043 is not; 22631 counts as Windows 11 whatever the
    /// bitness, and version 6.3 fails both checks even with a high build.
    /// </summary>
    [Theory]
    [InlineData(10, 0, 19044, true, true, false)]
    [InlineData(10, 0, 22631, true, true, true)]
    [InlineData(10, 0, 19043, true, false, false)]
    [InlineData(10, 0, 22631, false, false, true)]
    [InlineData(6, 3, 22631, true, false, false)]
    public void WindowsSupportNeedsWindows10_21H2OrLaterOn64Bit(int major, int minor, int build, bool is64Bit, bool supported, bool windows11)
    {
        var version = new Version(major, minor, build);
        Assert.Equal(supported, WindowsSupportPolicy.IsSupported(version, is64Bit));
        Assert.Equal(windows11, WindowsSupportPolicy.IsWindows11(version));
    }

    [Fact]
    public void OnlyTheDirectEditionAllowsAdministratorActions()
    {
        Assert.True(DistributionPolicy.AllowsAdministratorActionsFor(false));
        Assert.False(DistributionPolicy.AllowsAdministratorActionsFor(true));
    }

    [Fact]
    public void ServiceAdviceIsOnlyGivenForKnownServices()
    {
        // A lowercase service name still finds its advice.
        Assert.Equal((ServiceAdvice.SafeToDisable, "ServiceAdviceDiagTrack"), ServiceAdvicePolicy.Get("diagtrack"));
        Assert.Equal((ServiceAdvice.DisableIfUnused, "ServiceAdviceXbox"), ServiceAdvicePolicy.Get("XblGameSave"));
        // An unknown service gets no advice and no text key.
        Assert.Equal((ServiceAdvice.None, (string?)null), ServiceAdvicePolicy.Get("Winmgmt"));
    }

    [Fact]
    public void SensorTextFollowsTheUserInterfaceLanguage()
    {
        // CurrentUICulture is changed in the try block; the finally restores it so later tests see
        // the original culture.
        var original = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            // Under en-US a Turkish key is translated, while an unknown key such as "Package"
            // comes back unchanged.
            Assert.Equal("Power", SensorText.Get("Güç"));
            Assert.Equal("Stale", SensorText.Get("SensorStale"));
            Assert.Equal("Package", SensorText.Get("Package"));

            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("tr-TR");
            Assert.Equal("Güç", SensorText.Get("Güç"));
            Assert.Equal("Kullanılamıyor", SensorText.Get("SensorUnavailable"));
            Assert.Equal("B/sn", SensorText.Get("SensorBytesPerSecond"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = original;
        }
    }
}
