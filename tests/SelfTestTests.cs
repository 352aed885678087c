/*
 * Checks what the HashLink reader gets back from a GameImage: the scene from SelfTest.Build for
 * the field, decode and attach tests, or a bare image for the string and array tests. Each case
 * starts from a fresh scene or image. Some cases then change values through the image's setters
 * and check that Decode or Attach now refuses the data.
 */
using System.Text.Json;

namespace Weltaria.Tests;

public class SelfTestTests
{
    [Fact]
    public void SelfTestReturnsWhatItsImageHolds()
    {
        // The result goes through a JSON round trip, so the test checks that it serializes and
        // that its record comes back equal by value.
        var json = JsonSerializer.Serialize(SelfTest.Run());
        Assert.Equal(new SelfTestResult("Aelis", 2, 2, 1460, "Mage_Fireball", 1234.5, true), JsonSerializer.Deserialize<SelfTestResult>(json));
    }

    [Fact]
    public void FieldPutsInheritedFieldsFirst()
    {
        var scene = SelfTest.Build();
        var hl = new HashLink(scene.Image);
        // "kind" comes from ent.Unit, "name" from ent.Hero after the two inherited fields.
        Assert.Equal((8, 11), hl.Field(scene.Hero, "kind"));
        Assert.Equal((24, 11), hl.Field(scene.Hero, "name"));
        Assert.Equal("Hero", hl.Text(scene.Hero, "kind"));
    }

    [Fact]
    public void DecodeRejectsSelfDamageAnotherPlayersHeroAndOutOfRangeHitCounts()
    {
        // The two hit-count changes sit just outside the accepted range, with 0 below it and 10001
        // above it.
        foreach (var change in new Action<GameScene>[]
        {
            s => s.Image.Set(s.Result, "target", s.Hero),
            s => s.Image.Set(s.Player, "isMe", false),
            s => s.Image.Set(s.Result, "_hitCount", 0),
            s => s.Image.Set(s.Result, "_hitCount", 10001)
        })
        {
            // A fresh scene is built for each change, and Decode must first succeed on it, so the
            // null that follows comes from that one change alone.
            var scene = SelfTest.Build();
            var hl = new HashLink(scene.Image);
            Assert.NotNull(hl.Decode(scene.Display, scene.Hero));
            change(scene);
            Assert.Null(hl.Decode(scene.Display, scene.Hero));
        }
    }

    [Fact]
    public void StringRefusesALengthOverOneHundredTwentyEight()
    {
        var image = new GameImage();
        var hl = new HashLink(image);
        Assert.Equal(new string('a', 128), hl.String(image.String(new string('a', 128))));
        // At 129 characters the whole string is refused and comes back empty, not cut to 128.
        Assert.Equal("", hl.String(image.String(new string('a', 129))));
    }

    [Fact]
    public void ArrayDropsEntriesThatAreNotPointers()
    {
        var image = new GameImage();
        // The 5 is dropped, and the two addresses keep their order.
        Assert.Equal([0x2000_0000UL, 0x3000_0000UL], new HashLink(image).Array(image.Array(0x2000_0000, 5, 0x3000_0000)));
    }

    [Fact]
    public void AttachRefusesANameThatIsNotGameApp()
    {
        var scene = SelfTest.Build();
        var hl = new HashLink(scene.Image);
        var anchor = new GameAnchor(hl);
        // The name passed here is built from the hero object, so it is not GameApp.
        Assert.False(anchor.Attach(scene.Image.Intern(hl.Ptr(scene.Hero))));
        Assert.False(anchor.Reachable);
    }
}
