using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>CPU and memory load over one game session, from the health history samples it spans.</summary>
public sealed record GameSessionSummary(double AverageCpu, double PeakCpu, double AverageMemory)
{
    public static GameSessionSummary? Create(IReadOnlyCollection<HealthSample> samples)
    {
        // Average and Max throw on an empty sequence, hence null when no samples cover the
        // session.
        return samples.Count == 0
            ? null
            : new GameSessionSummary(
                samples.Average(sample => sample.Cpu),
                samples.Max(sample => sample.Cpu),
                samples.Average(sample => sample.Memory));
    }
}
