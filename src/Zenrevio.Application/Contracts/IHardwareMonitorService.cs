/*
 * Streams a sequence of string-to-double reading maps as an async enumerable, cancellable by
 * token.
 */
namespace Zenrevio.Application.Contracts;
public interface IHardwareMonitorService { IAsyncEnumerable<IReadOnlyDictionary<string,double>> MonitorAsync(CancellationToken cancellationToken); }
