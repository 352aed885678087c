/// <summary>
/// Holds the product's display, file and registry names; Exe and Shortcut build file names from
/// InternalName, giving "Weltaria Live.exe" and "Weltaria Live.lnk".
/// </summary>
internal static class InstallIdentity
{
    internal const string Brand = "Weltaria Live", InternalName = "Weltaria Live",
        RegistryName = "WeltariaLive", Protocol = "weltaria-live",
        Notes = "Suivi des dégâts expérimental à vérifier en jeu.\nAucun Npcap nécessaire.\nLicence GPLv3 et sources incluses.";
    internal static string Exe => $"{InternalName}.exe";
    internal static string Shortcut => $"{InternalName}.lnk";
}
