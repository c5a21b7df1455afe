/*
 * Immutable records describe an operation, a progress update, a code-and-message error, and a
 * snapshot that combines the descriptor with timing, status, progress, per-item counts and an
 * optional error.
 */
namespace Zenrevio.Domain.Models;

public sealed record OperationDescriptor(
    string Id,
    string Title,
    string Description,
    string ResourceKey,
    bool RequiresElevation,
    bool CanCancel);

public sealed record OperationProgress(double Percentage, string StatusText);

public sealed record SafeError(string Code, string Message);

/// <summary>
/// Error may be left out and then stays null.
/// </summary>
public sealed record OperationSnapshot(
    OperationDescriptor Descriptor,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    OperationStatus Status,
    double Percentage,
    string StatusText,
    bool RequiresRestart,
    int SucceededCount,
    int FailedCount,
    int SkippedCount,
    SafeError? Error = null);
