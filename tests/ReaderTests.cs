namespace Weltaria.Tests;

public class ReaderTests
{
    [Fact]
    public void ClusterRegionsClipsAOneMegabyteWindowToEachRegion()
    {
        Assert.Equal([new Region(0x5000, 0xB000)], WeltariaReader.ClusterRegions([0x5000], [new(0, 0x10000)]));
    }

    [Fact]
    public void ClusterRegionsUsesOnlyTheSixtyFourLowestAnchors()
    {
        var anchors = Enumerable.Range(0, 65).Select(i => (ulong)(64 - i) * 0x200000);
        var spans = WeltariaReader.ClusterRegions(anchors, [new(0, 0x10000000)]);
        Assert.Equal(64, spans.Length);
        Assert.Equal(63UL * 0x200000, spans.Max(s => s.Base));
    }

    [Fact]
    public void NearbyClipsRegionsToSixteenMegabytesEitherSide()
    {
        Region[] regions = [new(0, 0x10000000), new(0x20000000, 0x1000)];
        Assert.Equal([new Region(0x4000000, 0x2000000)], GameAnchor.Nearby(0x5000000, regions));
        // The low bound is clamped at 0 rather than wrapping.
        Assert.Equal([new Region(0, 0x1800000)], GameAnchor.Nearby(0x800000, regions));
    }

    [Fact]
    public void EnemyHealthDropsBecomeHitsAndTheHerosOwnLossDoesNot()
    {
        var scene = SelfTest.Build();
        var reader = new SceneReader(new HashLink(scene.Image));
        var damage = new HealthDamage();
        Assert.Empty(damage.Update(reader.Sample(scene.Hero, scene.Layer)));
        SelfTest.Lower(scene);
        var hits = damage.Update(reader.Sample(scene.Hero, scene.Layer));
        Assert.Equal([("Wolf", "Wolf", 150, false), ("Goblin", "Goblin", 75.5, false)], hits.Select(h => (h.Skill, h.Target, h.Amount, h.Critical)));
        // The same drop again is another hit, with a key of its own.
        scene.Image.Set(scene.EnemyAttributes[0], "health", SelfTest.EnemyHealth[0] - 2 * SelfTest.Drops[0]);
        var again = Assert.Single(damage.Update(reader.Sample(scene.Hero, scene.Layer)));
        Assert.Equal(150, again.Amount);
        Assert.DoesNotContain(again.Key, hits.Select(h => h.Key));
    }

    [Fact]
    public void AnUnreadableHeroOrALoadingPassGivesNoHits()
    {
        var scene = SelfTest.Build();
        var reader = new SceneReader(new HashLink(scene.Image));
        var damage = new HealthDamage();
        damage.Update(reader.Sample(scene.Hero, scene.Layer));
        var loading = reader.Sample(0, scene.Layer);
        Assert.Equal((false, 0), (loading.Readable, loading.Enemies.Length));
        Assert.Empty(damage.Update(loading));
        // The enemies were forgotten in the loading pass, so the drop across it is no hit.
        SelfTest.Lower(scene);
        Assert.Empty(damage.Update(reader.Sample(scene.Hero, scene.Layer)));
        scene.Image.Set(scene.HeroAttributes, "health", double.NaN);
        var unreadable = reader.Sample(scene.Hero, scene.Layer);
        Assert.False(unreadable.Readable);
        Assert.Empty(damage.Update(unreadable));
    }

    [Fact]
    public async Task WithoutTheGameTheReaderAsksForIt()
    {
        using var reader = new WeltariaReader();
        reader.Start();
        CaptureMessage[] messages = [];
        for (var i = 0; i < 100 && messages.Length == 0; i++)
        {
            await Task.Delay(50);
            messages = reader.Drain();
        }
        var message = Assert.Single(messages);
        Assert.StartsWith("Lance Weltaria", message.Status);
        Assert.True(message.Disconnected);
    }
}
