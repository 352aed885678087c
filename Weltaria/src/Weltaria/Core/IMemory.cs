namespace Weltaria.Core;

/// <summary>
/// Reads the game's memory; null means the range could not be read whole.
/// </summary>
internal interface IMemory
{
    byte[]? Read(ulong address, int size);
}
