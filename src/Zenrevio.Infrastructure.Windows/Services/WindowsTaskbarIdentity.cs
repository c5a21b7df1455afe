using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Gives the process its AppUserModelID, so the taskbar groups its windows and pins it as Zenrevio.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsTaskbarIdentity
{
    /// <summary>
    /// The shell reads this ID as windows are created, so Apply belongs before the first window is
    /// shown.
    /// </summary>
    public const string AppUserModelId = "Zenrevio.Desktop";

    // Grouping is cosmetic: a refusal leaves the default identity.
    public static void Apply() => _ = SetCurrentProcessExplicitAppUserModelID(AppUserModelId);

    /// <summary>
    /// Returns an HRESULT, which Apply discards.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
