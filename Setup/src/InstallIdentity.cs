/// <summary>
/// Holds the fixed names the installer reuses: brand, process name, executable and shortcut file
/// names, registry key name, URL scheme, and the notes shown in the window.
/// </summary>
internal static class InstallIdentity
{
    internal const string Brand = "Weltaria Live";
    internal const string InternalName = "Weltaria Live";
    internal const string Exe = "Weltaria Live.exe";
    internal const string Shortcut = "Weltaria Live.lnk";
    internal const string RegistryName = "WeltariaLive";
    internal const string Protocol = "weltaria-live";
    internal const string Notes = "Suivi des dégâts expérimental à vérifier en jeu.\nAucun Npcap nécessaire.\nLicence GPLv3 et sources incluses.";
}
