namespace Weltaria.Tests;

public class CombatTests
{
    static Hit Hit(string key, double amount = 100) => new(key, "Mage_Fireball", amount, false, "Wolf");

    [Fact]
    public void TimeCountsOnlyUpToThreeSecondsAfterTheLastHit()
    {
        var combat = new Combat();
        combat.Add(Hit("a"), 10);
        combat.Advance(11);
        combat.Advance(20);
        // 1 s from the hit to 11, then 2 s from 11 to 13.
        Assert.Equal(3, combat.Seconds);
    }

    [Fact]
    public void AKeySeenWithinThirtySecondsIsIgnoredAndCountsAgainAfter()
    {
        var combat = new Combat();
        combat.Add(Hit("a"), 0);
        combat.Add(Hit("a"), 20);
        Assert.Equal(100, combat.Damage);
        combat.Add(Hit("a"), 31);
        Assert.Equal(200, combat.Damage);
    }

    [Fact]
    public void AManualPauseDropsHitsButRecordsTheirKeys()
    {
        var combat = new Combat();
        combat.SetPaused(true, 0);
        combat.Add(Hit("a"), 1);
        combat.SetPaused(false, 2);
        combat.Add(Hit("a"), 3);
        Assert.Equal(0, combat.Damage);
        combat.Add(Hit("b"), 4);
        Assert.Equal(100, combat.Damage);
    }

    [Theory]
    [InlineData("k", double.NaN)]
    [InlineData("k", double.PositiveInfinity)]
    [InlineData("k", 0)]
    [InlineData("k", -5)]
    [InlineData("k", 100_000_000)]
    [InlineData(" ", 10)]
    public void InvalidHitsAreRejected(string key, double amount)
    {
        var combat = new Combat();
        combat.Add(Hit(key, amount), 1);
        Assert.Empty(combat.Skills);
    }

    [Fact]
    public void ResetClearsTheTotalsButKeepsTheSeenKeys()
    {
        var combat = new Combat();
        combat.Add(Hit("a"), 0);
        combat.Advance(2);
        combat.Reset(2);
        Assert.Equal((0d, 0d), (combat.Damage, combat.Seconds));
        combat.Add(Hit("a"), 3);
        Assert.Equal(0, combat.Damage);
    }

    [Fact]
    public void DpsIsZeroWhilePaused()
    {
        var combat = new Combat();
        combat.Add(Hit("a"), 0);
        combat.Advance(2);
        Assert.Equal(50, combat.Dps);
        combat.SetPaused(true, 2);
        Assert.Equal(0, combat.Dps);
    }
}
