/*
 * Holds the fixed character roster and the display texts for roles. CharacterDef stores a
 * character's id, name, life count, ability and text exactly as given, with no checks.
 * CharacterCatalog.Default lists fifteen characters, and both lookups scan it in order by id.
 * RoleNames turns a Role into its name, plural and goal text through switch expressions. Any role
 * not listed falls to a default arm that gives the Outlaw wording.
 */
using System.Collections.Generic;

namespace QuaviVex.Core
{
    /// <summary>
    /// Unlike CardDef, this constructor accepts any values, including a null id or a non-positive
    /// life.
    /// </summary>
    public sealed class CharacterDef
    {
        public string Id { get; }
        public string Name { get; }
        /// <summary>
        /// The number of lives the character has: 3 for Doc Whitaker, 5 for Big Gus, and 4 for
        /// every other character in the catalog.
        /// </summary>
        public int Life { get; }
        public Ability Ability { get; }
        public string Text { get; }

        public CharacterDef(string id, string name, int life, Ability ability, string text)
        {
            Id = id; Name = name; Life = life; Ability = ability; Text = text;
        }

        public override string ToString() => Name;
    }

    /// <summary>The QuaviVex character deck. Abilities reference card and rule effects only.</summary>
    public static class CharacterCatalog
    {
        /// <summary>
        /// The order fixes the indexes that IndexOf returns, from "hank" at 0 to "nell" at 14. Ids
        /// must stay unique, because both lookups stop at the first match. BotNames.IsFemale checks
        /// the ids "belle", "rosa", "juanita", "cora", "evelyn" and "nell", so renaming one of
        /// those ids changes which bot names that character receives.
        /// </summary>
        public static readonly IReadOnlyList<CharacterDef> Default = new[]
        {
            new CharacterDef("hank",      "Hank Doyle",        4, Ability.Gunsmith,    "Gunsmith: Bullets load 3 chambers for him instead of 2."),
            new CharacterDef("belle",     "Ma Belle",          4, Ability.Bartender,   "Runs the bar: Whiskey never makes her tipsy and also loads 1 chamber."),
            new CharacterDef("doc",       "Doc Whitaker",      3, Ability.Doctor,      "If not at full life, heals 1 at turn start and draws only 1 item."),
            new CharacterDef("silas",     "Silas Crow",        4, Ability.Undertaker,  "Undertaker: heals 1 life whenever anyone is taken down."),
            new CharacterDef("juanita",   "Juanita Reyes",     4, Ability.SlickSleeve, "Card sharp: nobody ever catches her sleeve – accusing her always fails."),
            new CharacterDef("billy",     "Billy Quickhand",   4, Ability.FreeShot,    "Quick hands: his first shot each turn spends no chamber."),
            new CharacterDef("evelyn",    "Lady Evelyn Hart",  4, Ability.LuckyStar,   "Born lucky: every spin of the cylinder has one more lucky chamber for her."),
            new CharacterDef("tom",       "Tom Avery",         4, Ability.SteadyAim,   "Steady hand: at High Noon he draws 0.2 s faster."),
            new CharacterDef("cora",      "Cora Lynch",        4, Ability.ImmuneToMass,"The Gatling Gun and Bar Brawl don't touch her."),
            new CharacterDef("gus",       "Big Gus",           5, Ability.Giant,       "Has 5 lives, but Whiskey and Round on the House don't heal him."),
            new CharacterDef("pemberton", "Mr. Pemberton",     4, Ability.Detective,   "Detective: a wrong accusation costs him nothing."),
            new CharacterDef("rosa",      "Rosa Delgado",      4, Ability.DrawOnMiss,  "When someone dodges her shot, she reloads that chamber."),
            new CharacterDef("jack",      "Jack Ransom",       4, Ability.IgnoresBarrel,"His shots go straight through an Iron Cover."),
            new CharacterDef("eli",       "Eli Barnes",        4, Ability.PackMule,    "Pack mule: keeps up to 7 items at the end of his turn."),
            new CharacterDef("nell",      "Nell Carter",       4, Ability.Untouchable, "No rope holds her (Hogtied); Russian Roulette takes only 1 life."),
        };

        /// <summary>
        /// Linear scan with ordinal, case-sensitive string equality. "Hank" does not match "hank".
        /// An id that matches no entry returns null.
        /// </summary>
        public static CharacterDef ById(string id)
        {
            foreach (var c in Default) if (c.Id == id) return c;
            return null;
        }

        /// <summary>
        /// Gives the position in Default, or -1 when no entry matches. For example, "doc" returns 2
        /// and "Doc" returns -1.
        /// </summary>
        public static int IndexOf(string id)
        {
            for (int i = 0; i < Default.Count; i++) if (Default[i].Id == id) return i;
            return -1;
        }
    }

    /// <summary>
    /// Maps roles to player-facing words. Each switch has a discard arm, so a role missing from the
    /// list never throws and reads as the Outlaw.
    /// </summary>
    public static class RoleNames
    {
        /// <summary>
        /// Any role not listed explicitly, including the Outlaw itself, yields "Outlaw".
        /// </summary>
        public static string Name(Role r) => r switch
        {
            Role.Marshal => "Marshal",
            Role.Ranger => "Ranger",
            Role.Bandit => "Bandit",
            Role.Gunslinger => "Gunslinger",
            Role.Red => "Red",
            Role.Blue => "Blue",
            _ => "Outlaw",
        };

        /// <summary>The word for more than one of a role.</summary>
        public static string Plural(Role r) => r switch
        {
            Role.Marshal or Role.Ranger => "Marshal and Rangers",
            Role.Bandit => "Bandits",
            Role.Gunslinger => "Gunslingers",
            Role.Red => "Reds",
            Role.Blue => "Blues",
            _ => "Outlaw",
        };

        /// <summary>
        /// Marshal and Ranger share the same targets, and the Ranger additionally protects the
        /// Marshal. The default arm gives the Outlaw's goal of outlasting everyone, with the
        /// Marshal last.
        /// </summary>
        public static string Goal(Role r) => r switch
        {
            Role.Marshal => "Eliminate all Bandits and the Outlaw.",
            Role.Ranger => "Protect the Marshal. Eliminate all Bandits and the Outlaw.",
            Role.Bandit => "Shoot the Marshal.",
            Role.Gunslinger => "Everyone for themselves: be the last one standing. Hits on the leader pay an item.",
            Role.Red => "Team duel: take down the Blues. Two more Reds sit at the table – nobody knows who.",
            Role.Blue => "Team duel: take down the Reds. Two more Blues sit at the table – nobody knows who.",
            _ => "Be the last one standing: the others first, the Marshal last.",
        };
    }
}
