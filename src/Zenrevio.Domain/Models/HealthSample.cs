/*
 * Holds one timestamped reading of CPU, memory and disk values.
 */
namespace Zenrevio.Domain.Models;

public sealed record HealthSample(DateTimeOffset Time, double Cpu, double Memory, double Disk);
