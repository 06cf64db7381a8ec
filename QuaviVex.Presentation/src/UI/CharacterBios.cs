using System.Collections.Generic;
using QuaviVex.Core;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// A short bio for each fighter on the pick-your-character overlay. Each is a hook – just
    /// enough to make a name feel like a person rather than a row in a table, still easy to
    /// fathom when time is short.
    /// </summary>
    internal static class CharacterBios
    {
        /// <summary>
        /// Keys are lowercase character ids and lookups are case-sensitive. A fighter without an
        /// entry gets an empty bio rather than an error.
        /// </summary>
        private static readonly Dictionary<string, string> Bios = new Dictionary<string, string>
        {
            ["hank"] = "The town gunsmith. He hand-packs his own cartridges and squeezes one more into every load than anybody else.",
            ["belle"] = "Owner of the Golden Barrel saloon. She pours the whiskey herself, never touches a drop – and keeps a box of shells under the bar.",
            ["doc"] = "A country doctor with a bag full of bandages and whiskey. Before he reaches for anything else, he patches himself up.",
            ["silas"] = "The QuaviVex undertaker. Business is good when folks fall, and a good day's business puts colour in his cheeks.",
            ["juanita"] = "A riverboat card sharp. Everyone knows she cheats; nobody has ever caught her at it.",
            ["billy"] = "The fastest hand in the territory. His first shot leaves the holster before the hammer seems to move.",
            ["evelyn"] = "A lady from the East Coast who came looking for her missing brother. Fortune smiles on her every time the cylinder spins.",
            ["tom"] = "A former army sharpshooter. Give him a moment to steady his aim and no corner of the saloon is too far.",
            ["cora"] = "A rancher's daughter raised among the herds. When the bullets fly or the fists swing, she knows exactly where to hide.",
            ["gus"] = "A blacksmith built like a mountain. He can take more than anyone – but to the barkeepers' dismay, whiskey does nothing for him.",
            ["pemberton"] = "A private detective in a bowler hat. He calls out cheats for a living – and a wrong hunch never costs him a thing.",
            ["rosa"] = "A singer and card sharp. When someone dodges her shot, she just slips the round back in.",
            ["jack"] = "A wanted bandit with a price on his head. The tables others hide behind are paper to him.",
            ["eli"] = "A travelling peddler with a coat full of pockets. Whatever you need, he's carrying two of it.",
            ["nell"] = "A former rodeo rider who knows every knot in the territory. No rope can hold her."
        };

        /// <summary>The bio for a character, or empty where there's none on file.</summary>
        public static string Bio(string characterId)
            => characterId != null && Bios.TryGetValue(characterId, out var b) ? b : "";
    }
}
