/*
 * Defines validated setup steps and plans, and tracks weighted progress while a plan runs. The two
 * Create factories check their input before building records. SetupPlanProgress starts each step
 * Queued at 0, and Report updates one step, recomputes the weight-averaged total and returns a
 * snapshot. The overall percentage never decreases, and the plan counts as finished once every
 * step is in a terminal state.
 */
namespace Zenrevio.Domain.Models;

public sealed record SetupPlanStep(
    string Id,
    SetupStepKind Kind,
    string TargetId,
    string TitleKey,
    RiskLevel Risk,
    SetupEvidenceTier Evidence,
    double Weight,
    bool RequiresElevation,
    bool RequiresInteraction,
    bool RequiresRestart,
    bool CanRollback)
{
    /// <summary>
    /// Throws if the id fails IsStableId, if the target or title key is blank, or if weight is not
    /// a positive finite number. The target and title key are trimmed, but the id is kept as given.
    /// </summary>
    public static SetupPlanStep Create(
        string id,
        SetupStepKind kind,
        string targetId,
        string titleKey,
        RiskLevel risk,
        SetupEvidenceTier evidence,
        double weight,
        bool requiresElevation,
        bool requiresInteraction,
        bool requiresRestart,
        bool canRollback) =>
        IsStableId(id) && !string.IsNullOrWhiteSpace(targetId) && !string.IsNullOrWhiteSpace(titleKey) && double.IsFinite(weight) && weight > 0
            ? new SetupPlanStep(id, kind, targetId.Trim(), titleKey.Trim(), risk, evidence, weight, requiresElevation, requiresInteraction, requiresRestart, canRollback)
            : throw new ArgumentException("A setup step contains invalid metadata.", nameof(id));

    /// <summary>
    /// An id has 1 to 120 characters, each an ASCII letter, digit, hyphen, dot or underscore:
    /// "net.flush-dns_1" passes, while "a b" fails on the space.
    /// </summary>
    private static bool IsStableId(string value) => !string.IsNullOrWhiteSpace(value)
        && value.Length <= 120
        && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
}

public sealed record SetupPlan(
    int SchemaVersion,
    DateTimeOffset CreatedUtc,
    IReadOnlyList<SetupPlanStep> Steps)
{
    public static SetupPlan Create(int schemaVersion, IReadOnlyList<SetupPlanStep> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        // The null check runs before Select reads Id, so short-circuiting avoids a null
        // dereference. Ids must be unique by ordinal comparison because the progress dictionary is
        // keyed by id. The steps are copied, so later edits to the caller's list do not reach the
        // plan.
        return schemaVersion <= 0 || steps.Count == 0 || steps.Any(step => step is null) || steps.Select(step => step.Id).Distinct(StringComparer.Ordinal).Count() != steps.Count
            ? throw new ArgumentException("A setup plan must contain unique valid steps.", nameof(steps))
            : new SetupPlan(schemaVersion, DateTimeOffset.UtcNow, [.. steps]);
    }
}

public sealed record SetupStepProgress(
    string StepId,
    SetupStepState State,
    double Percentage,
    string StatusCode);

public sealed record SetupProgressSnapshot(
    double Percentage,
    IReadOnlyList<SetupStepProgress> Steps,
    bool RequiresRestart,
    bool IsFinished);

public sealed class SetupPlanProgress
{
    private readonly SetupPlan plan;
    private readonly Dictionary<string, SetupStepProgress> states;
    /// <summary>
    /// Highest total reported so far, so a snapshot's percentage never drops.
    /// </summary>
    private double lastPercentage;

    public SetupPlanProgress(SetupPlan plan)
    {
        this.plan = plan ?? throw new ArgumentNullException(nameof(plan));
        states = plan.Steps.ToDictionary(step => step.Id, step => new SetupStepProgress(step.Id, SetupStepState.Queued, 0, string.Empty), StringComparer.Ordinal);
    }

    public SetupProgressSnapshot Report(string stepId, SetupStepState state, double percentage, string statusCode = "")
    {
        if (!states.TryGetValue(stepId, out SetupStepProgress? current))
        {
            throw new ArgumentException("The setup step does not belong to this plan.", nameof(stepId));
        }

        double boundedStepPercentage = Math.Clamp(percentage, 0d, 100d);
        // A step in a terminal state counts as fully processed for the weighted total.
        // Intermediate progress of a step never moves backwards.
        if (IsTerminal(state))
        {
            boundedStepPercentage = 100d;
        }
        else
        {
            boundedStepPercentage = Math.Max(current.Percentage, boundedStepPercentage);
        }

        // A null status code is stored as empty.
        states[stepId] = current with { State = state, Percentage = boundedStepPercentage, StatusCode = statusCode ?? string.Empty };
        // Every step weight is positive and a plan is never empty, so totalWeight is above zero.
        double totalWeight = plan.Steps.Sum(step => step.Weight);
        // Example: weights 1 and 3, with the first step at 100 and the second at 50, give (1 +
        // 1.5) / 4 × 100 = 62.5.
        double weighted = plan.Steps.Sum(step => step.Weight * states[step.Id].Percentage / 100d) / totalWeight * 100d;
        lastPercentage = Math.Max(lastPercentage, weighted);
        var currentSteps = plan.Steps.Select(step => states[step.Id]).ToArray();
        // RequiresRestart is true only once a restart-requiring step has Completed; a Failed,
        // Skipped or Cancelled one does not count.
        return new SetupProgressSnapshot(lastPercentage, currentSteps, plan.Steps.Any(step => step.RequiresRestart && states[step.Id].State == SetupStepState.Completed), currentSteps.All(item => IsTerminal(item.State)));
    }

    private static bool IsTerminal(SetupStepState state) => state is SetupStepState.Completed or SetupStepState.Failed or SetupStepState.Skipped or SetupStepState.Cancelled;
}
