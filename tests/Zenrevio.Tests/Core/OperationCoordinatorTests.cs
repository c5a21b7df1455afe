/*
 * Tests the operation coordinator in three cases: a second run on a busy resource, a failing run
 * and a cancelled run. They check that a run on a busy resource is refused, and that failures and
 * cancellations still land in the history with their status. They also check that reported
 * progress above 100 is clamped.
 */
using Zenrevio.Application.Operations;
using Zenrevio.Domain.Models;

namespace Zenrevio.Tests.Core;

public sealed class OperationCoordinatorTests
{
    /// <summary>
    /// Every descriptor uses the same resource key, "cleanup", so any two operations conflict.
    /// </summary>
    private static OperationDescriptor Descriptor(string id) => new(id, "Title", "Description", "cleanup", false, true);

    [Fact]
    public async Task ASecondOperationOnTheSameResourceIsRefusedUntilTheFirstEnds()
    {
        var coordinator = new OperationCoordinator();
        var release = new TaskCompletionSource();
        // Not awaited: the first operation stays running until the completion source is released.
        var first = coordinator.RunAsync(Descriptor("first"), (_, _) => release.Task, CancellationToken.None);

        var conflict = await Assert.ThrowsAsync<OperationConflictException>(() =>
            coordinator.RunAsync(Descriptor("second"), (_, _) => Task.CompletedTask, CancellationToken.None));
        Assert.Equal("cleanup", conflict.ResourceKey);

        release.SetResult();
        await first;
        await coordinator.RunAsync(Descriptor("third"), (_, _) => Task.CompletedTask, CancellationToken.None);
        // The history lists the newest operation first; the refused second run is not recorded.
        Assert.Equal(["third", "first"], coordinator.History.Select(item => item.Descriptor.Id));
        Assert.All(coordinator.History, item => Assert.Equal(OperationStatus.Completed, item.Status));
    }

    [Fact]
    public async Task AFailureIsRecordedAsASafeErrorAndProgressIsClamped()
    {
        var coordinator = new OperationCoordinator();
        var changes = new List<OperationSnapshot>();
        coordinator.OperationChanged += changes.Add;

        await Assert.ThrowsAsync<IOException>(() => coordinator.RunAsync(Descriptor("failing"), (progress, _) =>
        {
            // A value of 150 must surface as 100 in the running snapshot, with its status text
            // kept.
            progress.Report(new OperationProgress(150, "halfway"));
            // The message carries a user path, and the recorded error must be the fixed safe error
            // instead of this text.
            throw new IOException(@"C:\Users\secret\file.txt");
        }, CancellationToken.None));

        Assert.Contains(changes, item => item.Status == OperationStatus.Running && item.Percentage == 100 && item.StatusText == "halfway");
        var failed = Assert.Single(coordinator.History);
        Assert.Equal(OperationStatus.Failed, failed.Status);
        Assert.Equal(new SafeError("operation-failed", "The operation failed safely."), failed.Error);
        Assert.NotNull(failed.FinishedAt);
    }

    [Fact]
    public async Task ACancelledOperationIsRecordedAsCancelled()
    {
        var coordinator = new OperationCoordinator();

        await Assert.ThrowsAsync<OperationCanceledException>(() => coordinator.RunAsync(Descriptor("cancelled"),
            (_, _) => throw new OperationCanceledException(), CancellationToken.None));

        Assert.Equal(OperationStatus.Cancelled, Assert.Single(coordinator.History).Status);
    }
}
