/*
 * Two fixed English shapes are recognised. Names ending in " Rides Again" and descriptions of the
 * form "Win a game as …." or "Reach level …." have their variable part cut out and dropped into a
 * translated pattern. Any other text is translated whole, and the cut-out part itself is never
 * translated.
 */
using QuaviVex.Core;

namespace QuaviVex.Presentation.UI
{
    /// <summary>An achievement's name and description in the player's language; the ones
    /// built from a pattern are translated by their pattern.</summary>
    internal static class AchievementText
    {
        const string RidesAgain = " Rides Again";
        const string WinAs = "Win a game as ";
        const string ReachLevel = "Reach level ";

        public static string Name(AchievementDef a)
        {
            // The Substring drops the 12-character suffix, so "X Rides Again" passes "X" to the
            // pattern.
            if (a.Name.EndsWith(RidesAgain))
                return Loc.F("{0} Rides Again", a.Name.Substring(0, a.Name.Length - RidesAgain.Length));
            return Loc.T(a.Name);
        }

        public static string Description(AchievementDef a)
        {
            string description = a.Description;
            // The Substring skips the prefix and the final period, so "Reach level 10." yields
            // "10". Text without the trailing period falls through to a whole-string lookup.
            if (description.StartsWith(WinAs) && description.EndsWith("."))
                return Loc.F("Win a game as {0}.",
                    description.Substring(WinAs.Length, description.Length - WinAs.Length - 1));
            if (description.StartsWith(ReachLevel) && description.EndsWith("."))
                return Loc.F("Reach level {0}.",
                    description.Substring(ReachLevel.Length, description.Length - ReachLevel.Length - 1));
            return Loc.T(description);
        }
    }
}
