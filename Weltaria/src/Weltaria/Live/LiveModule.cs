/*
 * Reads another process's memory through a Win32 handle and interprets HashLink runtime objects
 * found there to report damage hits tied to the local hero. RemoteMemory opens the process, lists
 * usable regions and scans them in 1 MiB chunks for byte patterns. HashLink turns raw reads into
 * pointers, strings, type names and named field offsets, caching per type. GameAnchor searches for
 * the "GameApp" name string, then for pointers to it, to reach the App globals and the running
 * instance, from which the hero and layer are read. Failed reads become sentinels (0, NaN,
 * int.MinValue, 255, empty string) rather than exceptions, so a chain of lookups degrades to "not
 * found".
 */
namespace Weltaria.Live;

using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using Weltaria.Core;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Base and Size are byte counts in the target's address space; Scan reads exactly Size bytes from
/// Base.
/// </summary>
internal sealed record Region(ulong Base, ulong Size, bool Writable = true);

internal sealed class RemoteMemory : IMemory, IDisposable
{
    /// <summary>
    /// Owned by this instance and closed by Dispose; every read and query goes through it.
    /// </summary>
    private readonly SafeProcessHandle handle;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(SafeProcessHandle process, ulong address, byte[] buffer, nuint size, out nuint read);

    [DllImport("kernel32.dll")]
    private static extern nuint VirtualQueryEx(SafeProcessHandle process, ulong address,
        out MemoryInfo info, nuint size);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryInfo
    {
        public ulong Base, AllocationBase;
        public uint AllocationProtect, Partition;
        public ulong Size;
        public uint State, Protect, Type;
    }

    internal RemoteMemory(int pid)
    {
        // A failed open yields an invalid handle, turned here into an IOException so no instance
        // exists without a usable handle.
        handle = OpenProcess(0x410, false, pid);
        if (handle.IsInvalid)
            throw new IOException("Lecture du jeu indisponible. Lance Weltaria avec le même compte Windows.");
    }

    public byte[]? Read(ulong address, int size)
    {
        // Addresses outside the range accepted by HashLink.Pointer and sizes outside 1 byte to 1
        // MiB give null, as does a partial read, so callers never see a short buffer.
        if (!HashLink.Pointer(address) || size is < 1 or > 1 << 20) return null;
        var buffer = new byte[size];
        if (!ReadProcessMemory(handle, address, buffer, (nuint)size, out var read) || (nint)read != size) return null;
        return buffer;
    }

    internal Region[] Regions()
    {
        var result = new List<Region>();
        // Each query moves address to the end of the reported region; the loop stops when a query
        // fails or would not move forward, and after 20000 kept regions.
        ulong address = 0x10000, end = 0x7fff_ffff_0000;
        while (address < end && result.Count < 20000)
        {
            var got = VirtualQueryEx(handle, address, out var info, (nuint)Marshal.SizeOf<MemoryInfo>());
            if (got == 0 || info.Size == 0 || info.Base + info.Size <= address) break;
            address = info.Base + info.Size;
            const uint accessible = 0xee, writable = 0xcc;
            // Keeps committed regions whose protection matches the accessible mask, excludes those
            // with bits 0x101 and those over 1 GiB; Writable comes from a second mask.
            if (info.State is 0x1000 && (info.Protect & 0x101) == 0 && (info.Protect & accessible) != 0 && info.Size <= 1u << 30)
                result.Add(new(info.Base, info.Size, (info.Protect & writable) != 0));
        }
        return result.ToArray();
    }

    internal List<ulong> Scan(Region[] regions, byte[] needle, bool aligned, CancellationToken token)
    {
        var result = new List<ulong>();
        ulong read = 0;
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            foreach (var region in regions)
                for (ulong offset = 0; offset < region.Size; offset += (1 << 20) - 64)
                {
                    token.ThrowIfCancellationRequested();
                    // Counts bytes requested across the whole call; past 32 GiB the scan aborts
                    // with an IOException.
                    if (read > 32UL << 30)
                        throw new IOException("Le jeu nécessite une nouvelle validation du moteur.");
                    var count = (int)Math.Min(1UL << 20, region.Size - offset);
                    read += (ulong)count;
                    // A chunk that cannot be read in full is skipped, not retried.
                    if (!ReadProcessMemory(handle, region.Base + offset, buffer, (nuint)count, out var done) || (nint)done != count) continue;
                    for (var at = 0; at <= count - needle.Length;)
                    {
                        var found = buffer.AsSpan(at, count - at).IndexOf(needle);
                        if (found < 0) break;
                        at += found;
                        var address = region.Base + offset + (ulong)at;
                        if (!aligned || (address & 7) == 0)
                        {
                            result.Add(address);
                            if (result.Count >= 8192) return result.Distinct().ToList();
                        }
                        // After a hit the search resumes 8 bytes further in aligned mode, 1 byte
                        // otherwise.
                        at += Math.Max(1, aligned ? 8 : 1);
                    }
                    // Pauses 5 ms roughly once per 64 MiB: after exactly 64 MiB, read modulo 64
                    // MiB is 0, below 1 MiB, so it sleeps.
                    if (read % (64UL << 20) < (1 << 20)) Thread.Sleep(5);
                }
            return result.Distinct().ToList();
        }
        finally
        {
            // Runs on cancellation and exceptions too, so the rented buffer always goes back to
            // the pool.
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public void Dispose() => handle.Dispose();
}

// Minimal reader for HashLink objects, types and fields.
internal sealed class HashLink
{
    private IMemory memory;
    /// <summary>
    /// Per type pointer, maps field name to offset and kind. Both caches stop growing at 4096
    /// entries; later lookups still work but are recomputed.
    /// </summary>
    private readonly Dictionary<ulong, Dictionary<string, (int Offset, int Kind)>> fields = new();
    private readonly Dictionary<ulong, string> names = new();
    public HashLink(IMemory memory) => this.memory = memory;

    internal static bool Pointer(ulong p) => p is >= 0x10000 and < 0x7fff_ffff_0000;
    internal ulong Ptr(ulong a) => memory.Read(a, 8) is { } b ? BinaryPrimitives.ReadUInt64LittleEndian(b) : 0;
    internal int Int(ulong a) => memory.Read(a, 4) is { } b ? BinaryPrimitives.ReadInt32LittleEndian(b) : int.MinValue;
    internal byte Byte(ulong a) => memory.Read(a, 1) is { } b ? b[0] : byte.MaxValue;
    internal double Double(ulong a) => memory.Read(a, 8) is { } b ? BitConverter.ToDouble(b) : double.NaN;

    internal string Utf16(ulong address)
    {
        var bytes = new List<byte>();
        // Reads one UTF-16 unit at a time up to 128; a failed read or no zero unit within 128
        // gives an empty string.
        for (var i = 0; i < 128; i++)
        {
            var pair = memory.Read(address + (ulong)i * 2, 2);
            if (pair is null) return "";
            if (pair[0] == 0 && pair[1] == 0) return System.Text.Encoding.Unicode.GetString([.. bytes]);
            bytes.AddRange(pair);
        }
        return "";
    }
    internal string String(ulong obj)
    {
        // Length sits at +16 and the character data pointer at +8; lengths outside 1 to 128 give
        // an empty string.
        var length = Int(obj + 16);
        if (length is < 1 or > 128) return "";
        return memory.Read(Ptr(obj + 8), length * 2) is { } raw
            ? System.Text.Encoding.Unicode.GetString(raw) : "";
    }

    internal string TypeName(ulong type)
    {
        if (names.TryGetValue(type, out var name)) return name;
        var kind = Int(type);
        // Only types whose first int is 11 or 21 have a name, read through the pointer at +8 then
        // +16; empty names are not cached, so they are retried.
        var value = kind is 11 or 21 ? Utf16(Ptr(Ptr(type + 8) + 16)) : "";
        if (value.Length > 0 && names.Count < 4096) names[type] = value;
        return value;
    }

    internal string Class(ulong obj) => TypeName(Ptr(obj));

    // Inherited fields come first; each HashLink type only stores the fields it defines.
    internal (int Offset, int Kind)? Field(ulong obj, string name)
    {
        var type = Ptr(obj);
        if (!fields.TryGetValue(type, out var found))
        {
            var levels = new List<(string Name, int Kind)[]>();
            var seen = new HashSet<ulong>();
            var steps = 0;
            // Walks from the object's type to its parents through the pointer at +24 of the
            // structure at +8, collecting each level's field table of 24-byte entries (name
            // pointer at 0, type pointer at 8). The 32-step limit and seen set stop cycles.
            for (var owner = type; Pointer(owner); owner = Ptr(Ptr(owner + 8) + 24), steps++)
            {
                if (steps >= 32 || !seen.Add(owner) || Int(owner) is not (11 or 21)) return null;
                var intern = Ptr(owner + 8);
                var count = Int(intern);
                var table = Ptr(intern + 32);
                if (count is < 0 or > 2048) return null;
                var level = new List<(string, int)>();
                for (var i = 0; i < count; i++)
                {
                    var entry = table + (ulong)i * 24;
                    var fieldName = Utf16(Ptr(entry));
                    var kind = Int(Ptr(entry + 8));
                    if (fieldName.Length == 0 || kind is < 0 or > 23)
                        return null;
                    level.Add((fieldName, kind));
                }
                levels.Add(level.ToArray());
            }
            var data = levels.AsEnumerable().Reverse().SelectMany(x => x).ToArray();
            var runtime = Ptr(Ptr(type + 8) + 72);
            var size = Int(runtime + 16);
            // The flattened field count must match the int at runtime+8, and the object size at
            // runtime+16 must be 8 to 65536.
            if (data.Length == 0 || data.Length != Int(runtime + 8) || size is < 8 or > 65536) return null;
            int[]? offsets = null;
            // Tries pointer slots in this order and keeps the first array whose offsets lie in [8,
            // size) and strictly increase; with size 40, [8,16,24] passes while [8,8,16] fails.
            foreach (var slot in new[] { 40, 32, 48, 24, 56 })
            {
                var at = Ptr(runtime + (ulong)slot);
                if (memory.Read(at, data.Length * 4) is not { } raw) continue;
                var candidate = Enumerable.Range(0, data.Length)
                    .Select(i => BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(i * 4, 4))).ToArray();
                if (candidate.All(value => value >= 8 && value < size)
                    && candidate.Zip(candidate.Skip(1), (a, b) => a < b).All(x => x)) { offsets = candidate; break; }
            }
            if (offsets is null) return null;
            found = new();
            for (var i = 0; i < data.Length; i++) found[data[i].Name] = (offsets[i], data[i].Kind);
            // Only successful layouts are cached; any null return above is recomputed on the next
            // call.
            if (fields.Count < 4096) fields[type] = found;
        }
        return found.TryGetValue(name, out var value) ? value : null;
    }
    internal bool Is(ulong obj, string ancestor)
    {
        var ownerPtr = Ptr(obj); var seen = new HashSet<ulong>();
        // Follows the same parent chain as Field, with the same 32-step and cycle guards,
        // comparing type names exactly.
        for (var step = 0; step < 32 && Pointer(ownerPtr) && seen.Add(ownerPtr); step++, ownerPtr = Ptr(Ptr(ownerPtr + 8) + 24))
            if (TypeName(ownerPtr) == ancestor) return true;
        return false;
    }
    internal bool Attributes(ulong obj)
    {
        var ownerPtr = Ptr(obj); var seen = new HashSet<ulong>();
        for (var step = 0; step < 32 && Pointer(ownerPtr) && seen.Add(ownerPtr); step++, ownerPtr = Ptr(Ptr(ownerPtr + 8) + 24))
        {
            var name = TypeName(ownerPtr);
            // Accepts the bare name or any name ending in ".UnitAttributes".
            if (name == "UnitAttributes" || name.EndsWith(".UnitAttributes", StringComparison.Ordinal)) return true;
        }
        return false;
    }
    internal ulong AttributeObject(ulong obj)
    {
        // Treats each 8-byte slot from +8 below +1280 as a possible pointer and returns the first
        // whose type chain includes UnitAttributes, or 0.
        for (ulong offset = 8; offset < 1280; offset += 8)
        {
            var child = Ptr(obj + offset);
            if (Pointer(child) && Attributes(child)) return child;
        }
        return 0;
    }
    internal ulong ByClass(ulong obj, string ancestor, int bytes = 1024)
    {
        for (ulong offset = 8; offset < (ulong)bytes; offset += 8)
        {
            var child = Ptr(obj + offset);
            if (Pointer(child) && Is(child, ancestor)) return child;
        }
        return 0;
    }
    internal ulong Address(ulong obj, string name, int kind)
        => Field(obj, name) is { } found && found.Kind == kind ? obj + (uint)found.Offset : 0;
    internal ulong Object(ulong obj, string name)
        => Field(obj, name) is { } found && found.Kind is 11 or 21 ? Ptr(obj + (uint)found.Offset) : 0;
    internal ulong ArrayObject(ulong obj, string name) => Ptr(Address(obj, name, 12));
    internal double Number(ulong obj, string name) => Double(Address(obj, name, 6));
    internal string Text(ulong obj, string name) => String(Object(obj, name));

    // The owner player's isMe flag and its hero back-reference identify the local character.
    internal bool LocalHero(ulong hero) => Class(hero) == "ent.Hero"
        && Object(hero, "ownerPlayer") is var player && Address(player, "isMe", 7) is var me
        && Pointer(player) && me != 0 && Byte(me) == 1 && Object(player, "hero") == hero;
    internal ulong[] Array(ulong array)
    {
        // Length is at +8 and the data block at +16, whose capacity is at +16 and elements start
        // at +24.
        var length = Int(array + 8); var data = Ptr(array + 16);
        if (length is < 0 or > 4096 || Int(data + 16) is var capacity && (capacity < length || capacity > 65536) || !Pointer(data)) return [];
        if (length == 0) return [];
        // Entries failing Pointer are dropped, so the result can be shorter than length.
        return memory.Read(data + 24, length * 8) is { } raw
            ? Enumerable.Range(0, length).Select(i => BinaryPrimitives.ReadUInt64LittleEndian(raw.AsSpan(i * 8, 8))).Where(Pointer).ToArray()
            : [];
    }
    internal Hit? Decode(ulong display, ulong hero)
    {
        // Requires the given hero to pass LocalHero and the display to be a DamageDisplay holding
        // a DamageResult; any failed check returns null.
        if (!LocalHero(hero) || Class(display) != "ui.comp.DamageDisplay") return null;
        var result = Object(display, "dmg");
        if (Class(result) != "st.skill.DamageResult") return null;
        var total = Number(result, "_amount");
        var target = Object(result, "target");
        var skill = Object(result, "baseSkill");
        var count = Int(Address(result, "_hitCount", 3));
        var criticalFlag = Byte(Address(result, "_critical", 7));
        var kind = Text(skill, "kind");
        if (target == hero || !Pointer(target) || !Pointer(skill) || !double.IsFinite(total) || total <= 0 || total >= 100_000_000
            || count is < 1 or > 10000 || criticalFlag > 1 || kind.Length == 0) return null;
        // The key joins result, skill and target pointers in hex with count, round-trip total and
        // flag, so the same display read twice gives the same key, e.g. ending ":2:150.5:1" for
        // two hits totalling 150.5 with a critical.
        return new($"{result:X}:{skill:X}:{target:X}:{count}:{total:R}:{criticalFlag}", kind, total, criticalFlag == 1, Text(target, "kind"));
    }
}

// Finds the GameApp type through its name string and follows the App globals to the running instance.
internal sealed class GameAnchor
{
    /// <summary>
    /// staticApp stays 0 until Attach succeeds; Reachable reports exactly that.
    /// </summary>
    private HashLink hl; private ulong staticApp;
    public GameAnchor(HashLink hl) => this.hl = hl;
    internal bool Reachable => staticApp != 0;
    internal bool Attach(ulong meta)
    {
        // The candidate's name pointer must be at +16 and its globals pointer at +24, matching the
        // 0x10 offset Locate subtracts.
        if (hl.Utf16(hl.Ptr(meta + 16)) != "GameApp") return false;
        var globals = hl.Ptr(meta + 24);
        if (hl.TypeName(globals) != "App") return false;
        // Three dereferences from the globals' structure reach the stored App object, which must
        // lead to a GameApp instance before it is kept.
        var slot = hl.Ptr(hl.Ptr(hl.Ptr(globals + 8) + 56));
        if (!HashLink.Pointer(slot) || Instance(slot) == 0) return false;
        staticApp = slot;
        return true;
    }
    private ulong Instance(ulong app)
    {
        var instance = hl.Object(app, "inst");
        // Prefers the inst field; otherwise scans the first 1024 bytes of the App object for a
        // GameApp pointer.
        return hl.Class(instance) == "GameApp" ? instance : hl.ByClass(app, "GameApp");
    }
    /// <summary>
    /// Evaluated on each access; before Attach, staticApp is 0, so reads fail and Current becomes
    /// 0.
    /// </summary>
    internal ulong Current => Instance(staticApp);
    internal ulong Hero => hl.Object(Current, "hero") is var hero && hl.Class(hero) == "ent.Hero" ? hero : hl.ByClass(Current, "ent.Hero");
    internal ulong Layer => hl.Object(Current, "layer") is var layer && hl.Class(layer) == "st.GameLayer" ? layer : hl.ByClass(Current, "st.GameLayer");

    // Clips the regions to 16 MiB on either side of the address.
    internal static Region[] Nearby(ulong address, Region[] regions)
    {
        // With address 0x3000000, the window is 0x2000000 to 0x4000000, and a region at 0x1800000
        // of size 0x1000000 becomes base 0x2000000, size 0x800000.
        var low = address > 0x1000000 ? address - 0x1000000 : 0; var high = address + 0x1000000;
        return regions.Where(r => r.Base < high && r.Base + r.Size > low)
            .Select(r => new Region(Math.Max(low, r.Base), Math.Min(high, r.Base + r.Size) - Math.Max(low, r.Base), r.Writable)).ToArray();
    }
    internal bool Locate(RemoteMemory memory, Region[] regions, CancellationToken token)
    {
        // Scans writable regions up to 64 MiB in ascending base order; for each "GameApp" string,
        // searches nearby regions for aligned copies of its address and tries each as a type's
        // name field, stopping at the first Attach that succeeds.
        foreach (var region in regions.Where(r => r.Writable && r.Size <= 64UL << 20).OrderBy(r => r.Base))
        {
            var names = memory.Scan([region], System.Text.Encoding.Unicode.GetBytes("GameApp\0"), false, token);
            foreach (var name in names)
                foreach (var anchor in memory.Scan(Nearby(name, regions), BitConverter.GetBytes(name), true, token))
                    if (anchor >= 0x10 && Attach(anchor - 0x10)) return true;
        }
        return false;
    }
}

internal sealed record EnemyHealth(ulong Address, ulong Attributes, string Identity, double Health);
