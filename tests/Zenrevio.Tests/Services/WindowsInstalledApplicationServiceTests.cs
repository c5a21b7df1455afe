using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.Tests.Services;

public sealed class WindowsInstalledApplicationServiceTests
{
    [Theory]
    [InlineData("\"C:\\Program Files\\Foo\\unins000.exe\" /SILENT", "C:\\Program Files\\Foo\\unins000.exe", "/SILENT")]
    [InlineData("C:\\Program Files\\Foo Bar\\uninstall.exe /S", "C:\\Program Files\\Foo Bar\\uninstall.exe", "/S")]
    [InlineData("MsiExec.exe /X{1234}", "MsiExec.exe", "/X{1234}")]
    public void UninstallCommandSplitsIntoProgramAndArguments(string command, string executable, string arguments) =>
        Assert.Equal((executable, arguments), WindowsInstalledApplicationService.SplitCommand(command));
}
