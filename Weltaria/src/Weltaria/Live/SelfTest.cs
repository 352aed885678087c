using System.Text;
using Weltaria.Core;

namespace Weltaria.Live;

internal sealed record SelfTestResult(string Character, int Enemies, int Hits, double Damage, string Skill, double Amount, bool Critical);

/// <summary>
/// The addresses of the self-test's image that the engine is checked against.
/// </summary>
internal sealed record GameScene(GameImage Image, ulong Meta, ulong Game, ulong Hero, ulong Player, ulong Layer,
    ulong Display, ulong Result, ulong HeroAttributes, ulong[] EnemyAttributes);

/// <summary>
/// The game cannot run here, so the reading engine is checked against a synthetic image of a
/// running game, the game's stand-in.
/// </summary>
internal static class SelfTest
{
    internal const string Character = "Aelis", Skill = "Mage_Fireball";
    internal const double HeroHealth = 500, Amount = 1234.5;
    internal static readonly string[] Enemies = ["Wolf", "Goblin"];
    internal static readonly double[] EnemyHealth = [1000, 800], Drops = [150, 75.5];

    internal static GameScene Build(ulong start = 0x1000_0000)
    {
        var image = new GameImage(start);
        const int I32 = GameImage.I32, F64 = GameImage.F64, Bool = GameImage.Bool, Obj = GameImage.Obj, Arr = GameImage.Arr;
        var attributesType = image.Type("ent.UnitAttributes", 0, ("health", F64));
        var unitType = image.Type("ent.Unit", 0, ("kind", Obj), ("attributes", Obj));
        var heroType = image.Type("ent.Hero", unitType, ("name", Obj), ("skills", Arr), ("ownerPlayer", Obj));
        var mobType = image.Type("ent.Mob", unitType);
        var skillType = image.Type("st.skill.Skill", 0, ("kind", Obj));
        var playerType = image.Type("ent.Player", 0, ("isMe", Bool), ("hero", Obj));
        var appType = image.Type("App", 0);
        var gameType = image.Type("GameApp", appType, ("hero", Obj), ("layer", Obj));
        var resultType = image.Type("st.skill.DamageResult", 0, ("_amount", F64), ("target", Obj), ("baseSkill", Obj), ("_hitCount", I32), ("_critical", Bool));
        (ulong Unit, ulong Attributes) Unit(ulong type, string kind, double health)
        {
            var unit = image.Object(type);
            var attributes = image.Object(attributesType);
            image.Set(attributes, "health", health);
            image.Set(unit, "kind", image.String(kind));
            image.Set(unit, "attributes", attributes);
            return (unit, attributes);
        }
        ulong Object(ulong type, string field, ulong value)
        {
            var obj = image.Object(type);
            image.Set(obj, field, value);
            return obj;
        }
        var hero = Unit(heroType, "Hero", HeroHealth);
        var skills = new[] { Skill, "Mage_IceLance" }.Select(kind => Object(skillType, "kind", image.String(kind))).ToArray();
        var player = Object(playerType, "hero", hero.Unit);
        image.Set(player, "isMe", true);
        image.Set(hero.Unit, "name", image.String(Character));
        image.Set(hero.Unit, "skills", image.Array(skills));
        image.Set(hero.Unit, "ownerPlayer", player);
        var enemies = Enemies.Select((kind, i) => Unit(mobType, kind, EnemyHealth[i])).ToArray();
        var layer = Object(image.Type("st.GameLayer", 0, ("units", Arr)), "units", image.Array([hero.Unit, .. enemies.Select(e => e.Unit)]));
        var game = Object(gameType, "layer", layer);
        image.Set(game, "hero", hero.Unit);
        // The App globals hold the running GameApp in "inst".
        image.Global(appType, Object(image.Type("$App", 0, ("inst", Obj)), "inst", game));
        var result = Object(resultType, "target", enemies[0].Unit);
        image.Set(result, "_amount", Amount);
        image.Set(result, "baseSkill", skills[0]);
        image.Set(result, "_hitCount", 1);
        image.Set(result, "_critical", true);
        var display = Object(image.Type("ui.comp.DamageDisplay", 0, ("dmg", Obj)), "dmg", result);
        return new(image, image.Intern(gameType), game, hero.Unit, player, layer, display, result, hero.Attributes,
            enemies.Select(e => e.Attributes).ToArray());
    }

    /// <summary>
    /// The second frame: each enemy loses its drop, and the hero loses health too, which is no hit.
    /// </summary>
    internal static void Lower(GameScene scene)
    {
        for (var i = 0; i < scene.EnemyAttributes.Length; i++) scene.Image.Set(scene.EnemyAttributes[i], "health", EnemyHealth[i] - Drops[i]);
        scene.Image.Set(scene.HeroAttributes, "health", HeroHealth - 40);
    }

    static void Check(bool passed, string step)
    {
        if (!passed) throw new InvalidOperationException($"Auto-test : {step} ne rend pas ce que contient l’image du jeu.");
    }

    internal static SelfTestResult Run()
    {
        var scene = Build();
        var hl = new HashLink(scene.Image);
        var anchor = new GameAnchor(hl);
        Check(anchor.Attach(scene.Meta), "GameAnchor.Attach");
        Check(anchor.Current == scene.Game, "GameAnchor.Current");
        Check(anchor.Hero == scene.Hero, "GameAnchor.Hero");
        Check(anchor.Layer == scene.Layer, "GameAnchor.Layer");
        var character = hl.Text(anchor.Hero, "name");
        Check(character == Character, "HashLink.Text");
        var reader = new SceneReader(hl);
        var damage = new HealthDamage();
        var first = reader.Sample(anchor.Hero, anchor.Layer);
        Check(first.Readable && first.Enemies.Select(e => e.Health).SequenceEqual(EnemyHealth), "SceneReader.Sample");
        Check(damage.Update(first).Length == 0, "HealthDamage.Update");
        Lower(scene);
        var hits = damage.Update(reader.Sample(anchor.Hero, anchor.Layer));
        Check(hits.Select(h => h.Amount).SequenceEqual(Drops), "HealthDamage.Update");
        var decoded = hl.Decode(scene.Display, anchor.Hero);
        Check(decoded is { Skill: Skill, Amount: Amount, Critical: true }, "HashLink.Decode");
        var combat = new Combat();
        foreach (var hit in hits.Append(decoded!)) combat.Add(hit, 1);
        Check(combat.Damage == Drops.Sum() + Amount, "Combat.Add");
        return new(character, first.Enemies.Length, hits.Length, combat.Damage, decoded!.Skill, decoded.Amount, decoded.Critical);
    }
}

/// <summary>
/// A synthetic game image: byte blocks at addresses inside HashLink.Pointer's range, each with an
/// unreadable gap after it, laid out as HashLink reads types, objects, strings and arrays. Fields
/// are 8 bytes apart from offset 8, inherited ones first.
/// </summary>
internal sealed class GameImage : IMemory
{
    internal const int I32 = 3, F64 = 6, Bool = 7, Obj = 11, Arr = 12;
    readonly List<(ulong Start, byte[] Data)> blocks = [];
    readonly Dictionary<ulong, (string Name, int Kind)[]> layouts = [];
    readonly Dictionary<int, ulong> kinds = [];
    readonly ulong stringType, arrayType;
    ulong next;

    internal GameImage(ulong start = 0x1000_0000)
    {
        next = start;
        stringType = Type("String", 0, ("bytes", Obj), ("length", I32));
        arrayType = Type("hl.types.ArrayObj", 0, ("length", I32), ("array", Obj));
    }

    /// <summary>
    /// The blocks at their addresses, which the game's stand-in copies into its own memory.
    /// </summary>
    internal IReadOnlyList<(ulong Start, byte[] Data)> Blocks => blocks;

    (byte[] Data, int At) Find(ulong address, int size)
    {
        foreach (var (start, data) in blocks)
            if (address >= start && address - start + (ulong)size <= (ulong)data.Length) return (data, (int)(address - start));
        return ([], -1);
    }

    public byte[]? Read(ulong address, int size)
    {
        var (data, at) = Find(address, size);
        return at < 0 ? null : data[at..(at + size)];
    }

    internal ulong Block(int size)
    {
        var start = next;
        blocks.Add((start, new byte[size]));
        // The next block starts at least one page past this one's end.
        next += ((ulong)size + 0x1fff) & ~0xfffUL;
        return start;
    }

    internal void Write(ulong address, byte[] value)
    {
        var (data, at) = Find(address, value.Length);
        value.CopyTo(data, at);
    }

    void Pointer(ulong address, ulong value) => Write(address, BitConverter.GetBytes(value));
    void Int(ulong address, int value) => Write(address, BitConverter.GetBytes(value));
    ulong Ptr(ulong address) => BitConverter.ToUInt64(Read(address, 8));

    internal ulong Utf16(string text)
    {
        var bytes = Encoding.Unicode.GetBytes(text + "\0");
        var at = Block(bytes.Length);
        Write(at, bytes);
        return at;
    }

    ulong Kind(int kind)
    {
        if (!kinds.TryGetValue(kind, out var type)) Int(kinds[kind] = type = Block(16), kind);
        return type;
    }

    internal ulong Intern(ulong type) => Ptr(type + 8);

    /// <summary>
    /// An object type: the kind 11 record, its type info (field count, name at +16, parent at +24,
    /// field table at +32, global at +56, runtime record at +72) and the runtime record (field
    /// count at +8, size at +16, offsets at +40).
    /// </summary>
    internal ulong Type(string name, ulong parent, params (string Name, int Kind)[] own)
    {
        var all = layouts.GetValueOrDefault(parent, []).Concat(own).ToArray();
        var type = Block(16);
        var intern = Block(80);
        var runtime = Block(48);
        var table = Block(24 * Math.Max(1, own.Length));
        var offsets = Block(4 * Math.Max(1, all.Length));
        Int(type, Obj);
        Pointer(type + 8, intern);
        Int(intern, own.Length);
        Pointer(intern + 16, Utf16(name));
        Pointer(intern + 24, parent);
        Pointer(intern + 32, table);
        Pointer(intern + 72, runtime);
        for (var i = 0; i < own.Length; i++)
        {
            Pointer(table + (ulong)i * 24, Utf16(own[i].Name));
            Pointer(table + (ulong)i * 24 + 8, Kind(own[i].Kind));
        }
        for (var i = 0; i < all.Length; i++) Int(offsets + (ulong)i * 4, 8 + i * 8);
        Int(runtime + 8, all.Length);
        Int(runtime + 16, 8 + all.Length * 8);
        Pointer(runtime + 40, offsets);
        layouts[type] = all;
        return type;
    }

    internal ulong Object(ulong type)
    {
        var obj = Block(8 + layouts[type].Length * 8);
        Pointer(obj, type);
        return obj;
    }

    ulong At(ulong obj, string field) => obj + 8 + 8 * (ulong)System.Array.FindIndex(layouts[Ptr(obj)], f => f.Name == field);
    internal void Set(ulong obj, string field, ulong value) => Pointer(At(obj, field), value);
    internal void Set(ulong obj, string field, int value) => Int(At(obj, field), value);
    internal void Set(ulong obj, string field, double value) => Write(At(obj, field), BitConverter.GetBytes(value));
    internal void Set(ulong obj, string field, bool value) => Write(At(obj, field), [(byte)(value ? 1 : 0)]);

    /// <summary>
    /// The type's global, read by GameAnchor.Attach through the slot at +56 of its type info.
    /// </summary>
    internal void Global(ulong type, ulong value)
    {
        var slot = Block(8);
        Pointer(slot, value);
        Pointer(Intern(type) + 56, slot);
    }

    /// <summary>
    /// A string object: its UTF-16 buffer at +8 and its length in units at +16.
    /// </summary>
    internal ulong String(string text)
    {
        var bytes = Encoding.Unicode.GetBytes(text);
        var raw = Block(bytes.Length);
        Write(raw, bytes);
        var obj = Object(stringType);
        Set(obj, "bytes", raw);
        Set(obj, "length", text.Length);
        return obj;
    }

    /// <summary>
    /// An array object: its length at +8 and its element block at +16, whose capacity is at +16
    /// and elements start at +24.
    /// </summary>
    internal ulong Array(params ulong[] items)
    {
        var data = Block(24 + 8 * items.Length);
        Int(data + 16, items.Length);
        for (var i = 0; i < items.Length; i++) Pointer(data + 24 + (ulong)i * 8, items[i]);
        var array = Object(arrayType);
        Set(array, "length", items.Length);
        Set(array, "array", data);
        return array;
    }
}
