/*
 * Watches for a running Weltaria process on a background task. Each 100 ms it reads the hero, its
 * name, a class guess and damage hits from that process's memory. The results go out as
 * CaptureMessage items through a bounded queue that the consumer empties with Drain. Disconnected
 * is set whenever no usable hero or health data was read. A session string ties messages to one
 * process instance and hero address. Dispose cancels the loop.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Weltaria.Live;

internal sealed record CaptureMessage(string Status, string Character, string Class, Hit[] Hits, bool Disconnected = false, string Session = "");

internal sealed class WeltariaReader : IDisposable
{
    readonly CancellationTokenSource stop = new();
    readonly ConcurrentQueue<CaptureMessage> messages = new();

    internal CaptureMessage[] Drain()
    {
        var items = new List<CaptureMessage>();
        while (messages.TryDequeue(out var item)) items.Add(item);
        return items.ToArray();
    }

    /// <summary>
    /// Run starts without being awaited, and the returned task is not kept.
    /// </summary>
    internal void Start() => Task.Run(Run);

    void Send(CaptureMessage message)
    {
        // Once 128 messages are waiting, new ones are dropped until Drain empties the queue.
        if (messages.Count < 128) messages.Enqueue(message);
    }

    internal static Region[] ClusterRegions(IEnumerable<ulong> anchors, Region[] regions)
    {
        var spans = new List<Region>();
        // Only the 64 lowest anchors are used. Each one yields a span for every region it
        // overlaps, clipped to the 1 MiB window starting at the anchor. Example: anchor 0x1000 and
        // a region at 0x800 of size 0x2000 give a span at 0x1000 of length 0x1800.
        foreach (var anchor in anchors.Order().Take(64))
            foreach (var region in regions)
            {
                var start = Math.Max(anchor, region.Base);
                var stop = Math.Min(anchor + 0x100000, region.Base + region.Size);
                if (stop > start) spans.Add(new(start, stop - start, true));
            }
        return spans.ToArray();
    }

    async Task Run()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var processes = Process.GetProcessesByName("Weltaria");
                // Only the first matching process is read, and the other Process objects are
                // disposed at once.
                using var game = processes.FirstOrDefault();
                foreach (var extra in processes.Skip(1)) extra.Dispose();
                if (game == null) { Send(new("Lance Weltaria pour retrouver ton personnage.", "", "", Array.Empty<Hit>(), true)); await Task.Delay(2000, stop.Token); continue; }
                using var mem = new RemoteMemory(game.Id);
                var hl = new HashLink(mem);
                var anchor = new GameAnchor(hl);
                var scene = new SceneReader(hl);
                var damage = new HealthDamage();
                // Process id plus start time keeps sessions apart when the game restarts and
                // reuses an id.
                var session = game.Id + ":" + game.StartTime.ToUniversalTime().Ticks;
                while (!game.HasExited && !stop.IsCancellationRequested)
                {
                    if (!anchor.Reachable)
                    {
                        Send(new("Recherche du personnage…", "", "", Array.Empty<Hit>(), true, session));
                        // The anchor search runs again whenever the hero stops being reachable,
                        // with a 5 second wait after a failed search.
                        if (!anchor.Locate(mem, mem.Regions(), stop.Token)) { await Task.Delay(5000, stop.Token); continue; }
                    }
                    var hero = anchor.Hero;
                    var layer = anchor.Layer;
                    var sample = scene.Sample(hero, layer);
                    var hits = damage.Update(sample);
                    if (hero == 0 || layer == 0) { Send(new("Personnage en cours de chargement…", "", "", Array.Empty<Hit>(), true, session)); await Task.Delay(500, stop.Token); continue; }
                    var name = hl.Text(hero, "name");
                    var skillsArray = hl.ArrayObject(hero, "skills");
                    if (skillsArray == 0) skillsArray = hl.Object(hero, "skills");
                    // The class comes from a majority vote over the skills. Each skill's kind
                    // text, or its class name when kind is empty, is matched against the fragments
                    // below, and the most frequent label wins. If nothing matches, the class is
                    // empty.
                    var className = hl.Array(skillsArray).Select(skill =>
                    {
                        var kind = hl.Text(skill, "kind");
                        return (kind is { Length: > 0 } ? kind : hl.Class(skill)) switch
                        {
                            var s when s.Contains("Mage_") => "Mage", var s when s.Contains("Rogue_") => "Assassin",
                            var s when s.Contains("Priest_") => "Prêtre", var s when s.Contains("Warrior_") => "Guerrier", _ => ""
                        };
                    }).Where(s => s.Length > 0).GroupBy(s => s).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key ?? "";
                    // The hero address is appended so a new character in the same process starts a
                    // new session.
                    Send(new(sample.Readable ? "PV ennemis observés · dégâts de la zone, groupe inclus" : "Personnage trouvé · lecture des PV incompatible avec cette version", name, className, hits, !sample.Readable, session + ":" + hero.ToString("X")));
                    await Task.Delay(100, stop.Token);
                }
                Send(new("Weltaria est fermé.", "", "", Array.Empty<Hit>(), true));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                Send(new(error.Message, "", "", Array.Empty<Hit>(), true));
                try { await Task.Delay(5000, stop.Token); } catch (OperationCanceledException) { break; }
            }
        }
    }

    public void Dispose() => stop.Cancel();
}
