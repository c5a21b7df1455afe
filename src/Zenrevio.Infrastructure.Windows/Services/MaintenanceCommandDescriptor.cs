/*
 * Names the program and the fixed arguments of one maintenance command.
 */
namespace Zenrevio.Infrastructure.Windows.Services;

public sealed record MaintenanceCommandDescriptor(string ExecutableName, IReadOnlyList<string> Arguments);
