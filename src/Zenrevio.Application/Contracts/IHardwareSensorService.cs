/*
 * Streams batches of HardwareSensorReading lists as an async enumerable, cancellable by token.
 */
using Zenrevio.Domain.Models;
namespace Zenrevio.Application.Contracts;
public interface IHardwareSensorService { IAsyncEnumerable<IReadOnlyList<HardwareSensorReading>> MonitorAsync(CancellationToken cancellationToken); }
