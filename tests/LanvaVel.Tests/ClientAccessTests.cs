using Xunit;

public class ClientAccessTests
{
    [Fact]
    public void GateRefusesWithoutCheck()
    {
        Assert.Throws<System.InvalidOperationException>(() => LanvaVel.Contracts.ClientAccess.Demand(Fonts.StringTable.CachedText9()));
    }
}
