// The game's stand-in, Windows only: Weltaria is a host program that is not rebuilt. This console
// program, whose process is named Weltaria as the game's is, holds the self-test's image of a
// running game (SelfTest.Build) at real addresses of its own memory, where the overlay and
// --capture-probe read it. Once a second each enemy loses its drop (SelfTest.Drops), or comes back
// at its full SelfTest.EnemyHealth where it would reach 0. It runs until it is closed.
using System.ComponentModel;
using System.Runtime.InteropServices;
using Weltaria.Live;

internal static class Program
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint VirtualAlloc(nint address, nuint size, uint type, uint protect);

    private static void Main()
    {
        // One free range that the system chooses, reserved and committed read-write
        // (MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE); the image takes a little over 1 MiB of it.
        var range = VirtualAlloc(0, 4 << 20, 0x3000, 0x04);
        if (range == 0) throw new Win32Exception();
        var scene = SelfTest.Build((ulong)range);
        var health = SelfTest.EnemyHealth.ToArray();
        Console.WriteLine($"Weltaria (doublure du jeu) : {SelfTest.Character} et {string.Join(", ", SelfTest.Enemies)} à 0x{range:X}. Ferme cette fenêtre pour arrêter.");
        while (true)
        {
            foreach (var (start, data) in scene.Image.Blocks) Marshal.Copy(data, 0, (nint)start, data.Length);
            Thread.Sleep(1000);
            for (var i = 0; i < health.Length; i++)
            {
                health[i] = health[i] > SelfTest.Drops[i] ? health[i] - SelfTest.Drops[i] : SelfTest.EnemyHealth[i];
                scene.Image.Set(scene.EnemyAttributes[i], "health", health[i]);
            }
        }
    }
}
