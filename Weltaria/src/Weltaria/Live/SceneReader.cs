namespace Weltaria.Live;

// The game's names: st.GameLayer lists its units in "units", and UnitAttributes holds "health".
internal sealed record SceneSample(bool Readable, EnemyHealth[] Enemies);

internal sealed class SceneReader
{
    readonly HashLink hl;
    public SceneReader(HashLink hl) => this.hl = hl;

    /// <summary>
    /// Readable only while the hero's own health reads as a number; the enemies are the layer's
    /// other units whose health reads.
    /// </summary>
    internal SceneSample Sample(ulong hero, ulong layer)
    {
        if (hero == 0 || layer == 0 || !double.IsFinite(hl.Number(hl.AttributeObject(hero), "health"))) return new(false, []);
        var units = hl.ArrayObject(layer, "units");
        // Falls back to reading the units as a plain object, as the reader does for skills.
        if (units == 0) units = hl.Object(layer, "units");
        var enemies = new List<EnemyHealth>();
        foreach (var unit in hl.Array(units).Where(unit => unit != hero))
        {
            var attributes = hl.AttributeObject(unit);
            var health = hl.Number(attributes, "health");
            if (double.IsFinite(health)) enemies.Add(new(unit, attributes, hl.Text(unit, "kind"), health));
        }
        return new(true, enemies.ToArray());
    }
}
