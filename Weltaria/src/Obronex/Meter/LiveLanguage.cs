/*
 * Holds the process-wide display language and turns French interface strings into English ones.
 * Set fixes the language, and Text picks between a French and an English string that the caller
 * supplies. Ui looks a French string up in a fixed table, so callers always pass French text and
 * get it back unchanged in French mode.
 */
namespace Obronex.Meter;

public static class LiveLanguage
{
    public static string Current { get; private set; } = "fr";
    public static bool English => Current == "en";
    /// <summary>
    /// Any value other than exactly "en", null included, falls back to French.
    /// </summary>
    public static void Set(string language) => Current = language == "en" ? "en" : "fr";
    public static string Text(string french, string english) => English ? english : french;
    /// <summary>
    /// Keys are matched ordinally and ignoring case, so "temps de combat" finds the same entry as
    /// "TEMPS DE COMBAT". Both "Valider" and "Enregistrer" map to "Save".
    /// </summary>
    private static readonly Dictionary<string, string> ui = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Compétence à améliorer"] = "Skill to improve",
        ["Prochain rang conseillé"] = "Recommended next rank",
        ["Rang et points renseignés manuellement"] = "Enter ranks and points manually",
        ["En attente d’une recommandation"] = "Waiting for a recommendation",
        ["Rang atteint"] = "Current rank",
        ["Appris"] = "Learned",
        ["PC"] = "Skill points",
        ["Valider les points"] = "Save points",
        ["Valider"] = "Save",
        ["Calibrer les rangs"] = "Calibrate skill ranks",
        ["Calibrer le niveau"] = "Calibrate level",
        ["Daevanion"] = "Daevanion",
        ["Aucun plateau disponible"] = "No board available",
        ["Autres plateaux"] = "Other boards",
        ["Rotation"] = "Rotation",
        ["Rotation/Macro"] = "Rotation/Macro",
        ["Ordre conseillé"] = "Recommended order",
        ["Macro"] = "Macro",
        ["Macro Endgame 45+"] = "Endgame Macro 45+",
        ["Configuration macro"] = "Macro setup",
        ["Configuration macro 45+"] = "Macro setup 45+",
        ["Copier la séquence"] = "Copy sequence",
        ["Copier la configuration"] = "Copy setup",
        ["Aucune rotation définie pour cette classe."] = "No rotation defined for this class.",
        ["Aucun sort disponible à ce niveau avec les choix confirmés."] = "No skills available at this level with confirmed choices.",
        ["Aucune séquence disponible à ce niveau."] = "No sequence available at this level.",
        ["Paramètres"] = "Settings", ["Apparence"] = "Appearance", ["Combat"] = "Combat", ["Capture"] = "Capture",
        ["Connexion"] = "Connection", ["Progression"] = "Progression", ["Annuler"] = "Cancel", ["Enregistrer"] = "Save",
        ["Tes paramètres"] = "Your settings", ["Historique"] = "History", ["Classement"] = "Ranking",
        ["En attente d’un combat"] = "Waiting for combat", ["Dégâts par seconde"] = "Damage per second",
        ["TEMPS DE COMBAT"] = "COMBAT TIME", ["DÉGÂTS DU GROUPE"] = "GROUP DAMAGE", ["DPS DU GROUPE"] = "GROUP DPS",
        ["CIBLE DU COMBAT"] = "COMBAT TARGET"
    };
    /// <summary>
    /// A string that isn't in the table comes back untranslated rather than failing, so new labels
    /// show in French until they are added here.
    /// </summary>
    public static string Ui(string value) => English && ui.TryGetValue(value, out var translated) ? translated : value;
}
