/*
 * Adds up per-skill damage from deduplicated hits into one encounter. Active time counts only up
 * to three seconds past the latest hit. Callers pass a non-decreasing game time to Add, SetPaused
 * and Disconnect, and each of these runs Advance first so elapsed time and the running flag are
 * settled before anything changes. Snapshot copies the totals into an Encounter.
 */
namespace Weltaria.Live;

internal sealed record SkillTotal(string Name, double Damage, int Hits, int Crits);
internal sealed record Encounter(DateTimeOffset Started, string Character, string Class, double Seconds, double Damage, SkillTotal[] Skills);

internal sealed class Combat
{
    readonly Dictionary<string, SkillTotal> skills = new();
    readonly Dictionary<string, double> seen = new();
    /// <summary>
    /// lastHit starts at negative infinity, so the first Advance sees more than three seconds since
    /// a hit and the encounter stays not running.
    /// </summary>
    double lastHit = double.NegativeInfinity, lastTime, elapsed;
    DateTimeOffset started = DateTimeOffset.UtcNow;
    bool running, manualPause;
    internal bool Paused => manualPause || !running;
    internal double Seconds => elapsed;
    internal double Damage => skills.Values.Sum(s => s.Damage);
    internal double Dps => !Paused && elapsed > 0 ? Damage / elapsed : 0;
    internal SkillTotal[] Skills => skills.Values.OrderByDescending(s => s.Damage).ToArray();
    internal bool ManualPause => manualPause;

    internal void Advance(double time)
    {
        if (!double.IsFinite(time) || time < lastTime) return;
        // Example: lastHit 10, lastTime 11, time 15 gives min(15, 13) − 11 = 2 seconds added; then
        // running turns off because 15 − 10 ≥ 3.
        if (running && !manualPause) elapsed += Math.Max(0, Math.Min(time, lastHit + 3) - lastTime);
        lastTime = time;
        if (time - lastHit >= 3) running = false;
        // Hit keys are dropped 30 seconds after they were seen, so a repeated key within that
        // window is ignored by Add.
        foreach (var key in seen.Where(s => time - s.Value > 30).Select(s => s.Key).ToArray()) seen.Remove(key);
    }

    internal void Add(Hit hit, double time)
    {
        Advance(time);
        if (!double.IsFinite(hit.Amount) || hit.Amount <= 0 || hit.Amount >= 100_000_000 || string.IsNullOrWhiteSpace(hit.Key) || seen.ContainsKey(hit.Key)) return;
        // The key is recorded before the pause check, so a hit that arrives during a manual pause
        // is never counted later.
        seen[hit.Key] = time;
        if (manualPause) return;
        if (skills.Count == 0) started = DateTimeOffset.UtcNow;
        lastHit = time;
        running = true;
        var old = skills.GetValueOrDefault(hit.Skill, new(hit.Skill, 0, 0, 0));
        skills[hit.Skill] = old with { Damage = old.Damage + hit.Amount, Hits = old.Hits + 1, Crits = old.Crits + (hit.Critical ? 1 : 0) };
    }

    internal void SetPaused(bool pause, double time)
    {
        Advance(time);
        manualPause = pause;
        if (pause) running = false;
    }

    internal void Disconnect(double time)
    {
        Advance(time);
        running = false;
    }

    internal Encounter Snapshot(string character, string className) => new(started, character, className, elapsed, Damage, Skills);

    /// <summary>
    /// seen and manualPause are kept, so hits already recorded stay deduplicated across the reset.
    /// </summary>
    internal void Reset(double time)
    {
        skills.Clear();
        elapsed = 0;
        lastTime = time;
        running = false;
        lastHit = double.NegativeInfinity;
        started = DateTimeOffset.UtcNow;
    }
}
