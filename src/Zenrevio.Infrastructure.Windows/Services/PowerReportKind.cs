namespace Zenrevio.Infrastructure.Windows.Services;

public enum PowerReportKind
{
    Battery,
    Energy
}
