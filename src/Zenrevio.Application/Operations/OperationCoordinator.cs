/*
 * Runs asynchronous operations so that at most one operation is active per resource key at any
 * time, and publishes every state change through OperationChanged. RunAsync claims the key, raises
 * a Running snapshot, forwards progress reports as updated snapshots, and then records a final
 * Succeeded, Cancelled or Failed snapshot before it releases the key. Finished snapshots are kept
 * newest first in a list that a lock guards, and History reads a copy of that list.
 */
using System.Collections.Concurrent;
using Zenrevio.Domain.Models;

namespace Zenrevio.Application.Operations;

/// <summary>
/// Thrown when a second operation asks for a resource key that a running operation already holds;
/// the key is also kept on the exception so callers can read it.
/// </summary>
public sealed class OperationConflictException : InvalidOperationException
{
    public OperationConflictException(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;

    public string ResourceKey { get; }
}

public sealed class OperationCoordinator
{
    /// <summary>
    /// Maps each resource key in use to the id of the operation holding it. Ordinal comparison
    /// means keys that differ only in case do not conflict.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> activeResources = new(StringComparer.Ordinal);
    private readonly List<OperationSnapshot> history = new();
    private readonly object historyGate = new();

    public event Action<OperationSnapshot>? OperationChanged;

    public IReadOnlyList<OperationSnapshot> History
    {
        get { lock (historyGate) return history.ToArray(); }
    }

    public async Task RunAsync(
        OperationDescriptor descriptor,
        Func<IProgress<OperationProgress>, CancellationToken, Task> operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(operation);
        
        // The key is claimed before the try block, so a caller rejected for a conflict never
        // reaches the finally block and cannot release the holder's claim.
        if (!activeResources.TryAdd(descriptor.ResourceKey, descriptor.Id))
        {
            throw new OperationConflictException(descriptor.ResourceKey);
        }

        var snapshot = new OperationSnapshot(descriptor, DateTimeOffset.UtcNow, null, OperationStatus.Running, 0, string.Empty, false, 0, 0, 0);
        OperationChanged?.Invoke(snapshot);
        
        // Reports run synchronously on the thread that calls Report, so snapshot changes and
        // events happen inline with the operation.
        IProgress<OperationProgress> progress = new InlineProgress<OperationProgress>(value =>
        {
            // Out-of-range percentages are clamped, so a report of 130 is stored as 100 and a
            // report of -5 is stored as 0.
            snapshot = snapshot with { Percentage = Math.Clamp(value.Percentage, 0, 100), StatusText = value.StatusText };
            OperationChanged?.Invoke(snapshot);
        });
        
        try
        {
            await operation(progress, cancellationToken);
            snapshot = snapshot with { FinishedAt = DateTimeOffset.UtcNow, Status = OperationStatus.Succeeded, Percentage = 100 };
            Complete(snapshot);
        }
        catch (OperationCanceledException)
        {
            snapshot = snapshot with { FinishedAt = DateTimeOffset.UtcNow, Status = OperationStatus.Cancelled };
            Complete(snapshot);
            // The original exception is rethrown after the history entry is written, so callers
            // still see the cancellation or the failure.
            throw;
        }
        catch (Exception)
        {
            // The snapshot holds a fixed generic error, not the exception's message.
            snapshot = snapshot with { FinishedAt = DateTimeOffset.UtcNow, Status = OperationStatus.Failed, Error = new SafeError("operation-failed", "The operation failed safely.") };
            Complete(snapshot);
            throw;
        }
        finally
        {
            // The key is removed only if it still maps to this descriptor's id, so this call
            // removes only the entry it added itself.
            activeResources.TryRemove(new KeyValuePair<string, string>(descriptor.ResourceKey, descriptor.Id));
        }
    }

    /// <summary>
    /// The event is raised outside the lock, so handlers that read History do not run while
    /// historyGate is held.
    /// </summary>
    private void Complete(OperationSnapshot snapshot)
    {
        lock (historyGate)
        {
            history.Insert(0, snapshot);
        }
        
        OperationChanged?.Invoke(snapshot);
    }

    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
