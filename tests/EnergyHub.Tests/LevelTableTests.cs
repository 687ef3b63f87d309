/*
 * Checks the level table: the default HubInfo's capacity and per-tick rates, clamping at and
 * beyond the top level, and the cost totals and energy per item.
 */
using EnergyHub;
using Xunit;

public class LevelTableTests
{
    [Fact]
    public void HubCapacityAndRatesFollowItsLevel()
    {
        var info = new HubInfo();
        Assert.Equal(100000000000L, info.Capacity);
        Assert.Equal(83333333L, C.ExchangePerTickOf(info.level));
        Assert.Equal(16666666L, C.TransferPerTickOf(info.level));
        info.level = C.MaxPoolLevel;
        Assert.Equal(C.PoolMaxCap, info.Capacity);
        // At the top level the pending cap is four times the full pool.
        Assert.Equal(4 * C.PoolMaxCap, C.PendingCapOf(info.level));
        info.level = 99;
        // Level 99 lies past the table and clamps to the top pool size.
        Assert.Equal(C.PoolMaxCap, C.PoolOf(info.level));
    }

    [Fact]
    public void UpgradeCostsStopAtTheTopLevel()
    {
        Assert.Equal(1000, C.PoolTechCostOf(1));
        // A negative level costs the same as level 1, and the top level costs nothing further.
        Assert.Equal(1000, C.PoolTechCostOf(-5));
        Assert.Equal(0, C.PoolTechCostOf(C.MaxPoolLevel));
        Assert.Equal(418000, C.TotalPoolTechCost());
        Assert.Equal(38100, C.TotalUpgradeCost());
        Assert.Equal(108000, C.TotalUpgradeMatCost());
        Assert.Equal((long)1e9, C.EnergyPerItemAt(0));
    }
}
