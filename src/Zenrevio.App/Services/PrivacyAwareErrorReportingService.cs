/*
 * Writes a safe error to the local log only while the user's anonymous-error-reports setting is
 * on.
 */
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.App.Services;

public sealed class PrivacyAwareErrorReportingService(AppState state, ILocalLogService logService) : IErrorReportingService
{
    /// <summary>
    /// The setting is read at each call, so toggling it takes effect immediately. When it is off,
    /// the returned task is already completed.
    /// </summary>
    public Task RecordLocallyAsync(SafeError error, CancellationToken cancellationToken) =>
        state.Settings.AnonymousErrorReports
            ? logService.WriteAsync("error", error.Code,
                new Dictionary<string, string> { ["message"] = error.Message },
                cancellationToken)
            : Task.CompletedTask;
}
