/*
 * Chooses between two strings by the game's selected language.
 */
namespace BallisticLock
{
    // English, or Spanish when the game runs in Spanish.
    internal static class Lang
    {
        internal static string T(string en, string es)
        {
            // With no Localization instance the comparison is false, so English is returned.
            return Localization.instance?.GetSelectedLanguage() == "Spanish" ? es : en;
        }
    }
}
