using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core
{
    /// <summary>Unnumbered bot names: first names with a man/woman dictionary, one gender per
    /// character (Hank Doyle is a man, Ma Belle a woman), never a name seated at the table.</summary>
    public static class BotNames
    {
        /// <summary>
        /// Each first name appears in only one pool, so a man and a woman never share a name.
        /// </summary>
        static readonly string[] Men = { "Jeb", "Clem", "Buck", "Ezra", "Wyatt", "Amos", "Cole" };
        static readonly string[] Women = { "Martha", "Dolores", "Hattie", "Mabel", "Ada", "Lottie" };
        static readonly HashSet<string> FemaleCharacters = new HashSet<string> { "belle", "rosa", "juanita", "cora", "evelyn", "nell" };

        /// <summary>
        /// A null character reads as a man.
        /// </summary>
        public static bool IsFemale(CharacterDef character) => character != null && FemaleCharacters.Contains(character.Id);
        public static string Placeholder(int number) => "Bot " + number;

        /// <summary>Whether <paramref name="name"/> is one of the names <see cref="Assign"/> hands out.</summary>
        public static bool In(string name) => Array.IndexOf(Men, name) >= 0 || Array.IndexOf(Women, name) >= 0;

        /// <summary>Give every bot in <paramref name="botIds"/> an unnumbered name of his character's
        /// gender that nobody else at the table carries. Deterministic for a given seed; a bot
        /// without a character keeps his placeholder name.</summary>
        public static void Assign(Game game, IEnumerable<int> botIds, int seed, string suffix = "")
        {
            var bots = botIds.ToList();
            // Only players outside the renamed set block a name. Their names are compared with the
            // suffix removed, so "Jeb" plus the suffix blocks "Jeb".
            var taken = new HashSet<string>(game.Players.Where(p => !bots.Contains(p.Id)).Select(p => Strip(p.Name, suffix)));
            // The generator depends only on the seed, so the same seed and table always give the
            // same names.
            var rng = new DeterministicRng(seed ^ 0xB07);
            // Going by ascending id keeps the names the same whatever order botIds comes in.
            foreach (var i in bots.OrderBy(i => i))
            {
                var character = game.Players[i].Character;
                if (character == null) continue;
                var pool = IsFemale(character) ? Women : Men;
                var free = pool.Where(n => !taken.Contains(n)).ToList();
                if (free.Count == 0) continue; // every name of that gender taken: keep the placeholder
                var name = free[rng.Next(free.Count)];
                // Blocking the chosen name keeps two bots from drawing the same one in one call.
                taken.Add(name);
                game.RenamePlayer(i, name + suffix);
            }
        }

        /// <summary>
        /// A null name stays null, and a name without the suffix comes back unchanged.
        /// </summary>
        static string Strip(string name, string suffix) =>
            string.IsNullOrEmpty(suffix) || name == null || !name.EndsWith(suffix) ? name : name.Substring(0, name.Length - suffix.Length);
    }
}
