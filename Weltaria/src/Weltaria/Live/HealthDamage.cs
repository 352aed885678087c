namespace Weltaria.Live;

/// <summary>
/// Turns each drop of an enemy's health between two samples into one hit.
/// </summary>
internal sealed class HealthDamage
{
    Dictionary<(ulong Address, ulong Attributes), double> last = new();
    // Counts every drop of the process, so two equal drops never share a key.
    static long drops;

    internal Hit[] Update(SceneSample sample)
    {
        var hits = new List<Hit>();
        var now = new Dictionary<(ulong, ulong), double>();
        // An unreadable sample forgets every enemy, so a loading pass cannot become one huge drop.
        foreach (var enemy in sample.Readable ? sample.Enemies : [])
        {
            var key = (enemy.Address, enemy.Attributes);
            if (last.TryGetValue(key, out var before) && enemy.Health < before)
                hits.Add(new($"hp:{enemy.Address:X}:{enemy.Attributes:X}:{Interlocked.Increment(ref drops)}", enemy.Identity, before - enemy.Health, false, enemy.Identity));
            now[key] = enemy.Health;
        }
        // Enemies missing from the sample are forgotten.
        last = now;
        return hits.ToArray();
    }
}
