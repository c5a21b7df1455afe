namespace Zenrevio.Domain.Models;

public enum RiskLevel
{
    Safe,
    Caution,
    Advanced,
    Critical
}

public enum SetupStepKind
{
    Optimization,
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
    Skipped
}
