using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.Tests.Services;

public sealed class SingleInstanceGateTests
{
    [Fact]
    public void OnlyTheFirstGateOfANameIsPrimaryUntilItCloses()
    {
        var name = "Local\\Zenrevio.Tests." + Guid.NewGuid().ToString("N");
        bool second;
        using (var first = new SingleInstanceGate(name))
        using (var other = new SingleInstanceGate(name))
        {
            Assert.True(first.IsPrimary);
            second = other.IsPrimary;
        }

        using var next = new SingleInstanceGate(name);
        Assert.False(second);
        Assert.True(next.IsPrimary);
    }
}
