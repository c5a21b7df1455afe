/*
 * Enums classifying setup steps by risk, kind and execution state.
 */
namespace Zenrevio.Domain.Models;

public enum RiskLevel
{
    Safe,
    Caution,
    Advanced,
    Critical,
    /// <summary>
    /// These aliases share values, so Low and Normal cannot be told apart from Safe.
    /// </summary>
    Low = Safe,
    Normal = Safe,
    Moderate = Caution,
    High = Advanced
}

public enum SetupStepKind
{
    Optimization,
    RuntimeDependency,
    Application,
    VendorTool
}

public enum SetupStepState
{
    Queued,
    Running,
    InteractionRequired,
    Completed,
    Failed,
    Cancelled,
    Skipped,
    /// <summary>
    /// Succeeded shares Completed's value.
    /// </summary>
    Succeeded = Completed
}
