/*
 * Kinds of hardware sensor reading; TransferRate and Usage alias Network and Load.
 */
namespace Zenrevio.Domain.Models;

public enum HardwareSensorKind
{
    Temperature,
    Load,
    Memory,
    Network,
    Fan,
    Clock,
    Power,
    Voltage,
    Storage,
    TransferRate = Network,
    Usage = Load
}
