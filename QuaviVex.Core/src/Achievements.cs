/*
 * Defines the badge catalogue. Each AchievementDef carries a group, tier, optional driving stat
 * and target, optional title and an experience reward. The static Achievements class builds the
 * full list lazily, on the first use of All or Get. Build adds one badge per rank from
 * Progression.Tiers, one win badge per entry of CharacterCatalog.Default, and fixed badges for
 * each group, reading some targets from the card and character catalogues at that moment. Lookups
 * go by id through a dictionary filled at the end of Build, or by group and title through scans of
 * the list in insertion order. Reached checks caller-supplied stat values against each counted
 * badge, so badges with no stat never come out of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuaviVex.Core
{
    /// <summary>
    /// Which wall a badge hangs on (the section in the Rank screen).
    /// </summary>
    public enum AchievementGroup
    {
        /// <summary>
        /// GroupName falls back to the enum name for this member and for Roles, Characters, Gunplay
        /// and Wardrobe, so renaming any of them changes the section title shown.
        /// </summary>
        Ranks,       // the rank ladder itself, Cowpoke → Living Legend
        FirstSteps,
        Roles,       // Marshal/Ranger/Bandit/Outlaw
        Characters,  // each one of the 15
        Gunplay,     // revolver and gatling
        HighNoon,
        Cheating,
        Items,
        Hogtied,     // gag and knife
        Online,
        Wardrobe,
        Endurance
    }

    /// <summary>
    /// A badge. <see cref="Hidden"/> ones are shown as mystery tiles until earned.
    /// </summary>
    public sealed class AchievementDef
    {
        /// <summary>
        /// Used as the key for Get and as the base of IconId; nothing here checks it for
        /// uniqueness.
        /// </summary>
        public string Id { get; }
        public AchievementGroup Group { get; }
        public string Name { get; }
        public string Description { get; }
        /// <summary>0 bronze, 1 silver, 2 gold, 3 legend.</summary>
        public int Tier { get; }
        /// <summary>The kept stat that drives it, or null if it is earned from a single moment (flagged in the game).</summary>
        public string Stat { get; }
        /// <summary>How many the stat needs.</summary>
        public int Target { get; }
        /// <summary>
        /// Only carried as a flag; All, InGroup and ForTitle return hidden badges just like visible
        /// ones.
        /// </summary>
        public bool Hidden { get; }
        /// <summary>A title that comes with the badge.</summary>
        public string TitleId { get; }
        /// <summary>What the worn title is called (may differ from the badge's name).</summary>
        public string TitleName { get; }
        /// <summary>Experience for the first earning.</summary>
        public int Xp { get; }

        /// <summary>
        /// With the defaults this describes a one-moment badge: no stat, target 1, visible, no
        /// title, experience from the tier, and a title name equal to the badge name.
        /// </summary>
        public AchievementDef(string id, AchievementGroup group, string name, string description, int tier,
                              string stat = null, int target = 1, bool hidden = false,
                              string titleId = null, int? xp = null, string titleName = null)
        {
            Id = id;
            Group = group;
            Name = name;
            Description = description;
            // Clamps out-of-range tiers, e.g. -2 becomes 0 and 7 becomes 3, so everything
            // downstream sees only 0 to 3.
            Tier = Math.Max(0, Math.Min(3, tier));
            Stat = stat;
            // A target of 0 or less becomes 1, so a counted badge always needs its stat to be at
            // least 1 before Reached returns it.
            Target = Math.Max(1, target);
            Hidden = hidden;
            TitleId = titleId;
            // Falls back to the badge name, so TAKEDOWNS_500 wears the title "Boot Hill Builder",
            // while WINS_500 passes its own titleName.
            TitleName = titleName ?? name;
            // Runs after the clamp, so XpForTier sees the clamped tier. An explicit xp, including
            // the 0 that rank badges pass, is kept because ?? only replaces null.
            Xp = xp ?? Achievements.XpForTier(Tier);
        }

        /// <summary>True when a counted stat drives the badge towards a target above one.</summary>
        public bool HasProgress { get { return Stat != null && Target > 1; } }

        /// <summary>
        /// Lower-cases the whole id, e.g. FIRST_WIN gives ach_first_win.
        /// </summary>
        public string IconId { get { return "ach_" + Id.ToLowerInvariant(); } }
        public override string ToString() { return Id; }
    }

    /// <summary>
    /// The badge wall.
    /// </summary>
    public static class Achievements
    {
        // ---- Stat keys ----------------------------------------------------
        public const string StatLevel = "level";
        /// <summary>
        /// These strings are the keys Reached passes to the caller's stat function; changing a
        /// value changes the key that every badge built with it asks for.
        /// </summary>
        public const string StatGames = "games";
        public const string StatWins = "wins";
        public const string StatTakedowns = "takedowns";
        public const string StatSurvived = "survived";
        public const string StatNoonWins = "noon_wins";
        public const string StatOnlineGames = "online_games";
        public const string StatCharactersPlayed = "chars_played";
        public const string StatCharactersWon = "chars_won";
        public const string StatRolesWon = "roles_won";
        public const string StatDucks = "ducks";
        public const string StatCaughtCheats = "caught_cheats";
        public const string StatSleeved = "sleeved";
        public const string StatQuips = "quips";
        public const string StatHaunts = "haunts";
        public const string StatWeapons = "weapons";           // different weapon kinds laid out
        public const string StatItemKinds = "item_kinds";      // different item kinds used
        public const string StatStyled = "styled";             // changed the look at all
        public const string StatDressed = "dressed";           // characters given a look of their own
        public const string StatOutfitSlots = "outfit_slots";  // slots changed on one character
        public const string StatTitleWorn = "title_worn";      // 1 once any title is worn
        public const string StatRevolverFinish = "revolver_finish";
        public const string StatWardrobeItems = "wardrobe_items";

        /// <summary>Per-character wins are reported as "win:&lt;charId&gt;".</summary>
        public static string StatCharacterWins(string characterId) { return "win:" + characterId; }
        public static string StatRoleWins(Role role) { return "rolewin:" + role; }  // "rolewin:Marshal"

        /// <summary>Draws faster than this read as "Lightning Hands".</summary>
        public const int FastDrawMs = 300;

        /// <summary>How many different items the game has.</summary>
        public static int ItemKinds { get { return CardCatalog.Default.Count; } }
        /// <summary>How many of those are weapons.</summary>
        public static int WeaponKinds
        {
            get
            {
                // Recounted by a full scan on every read. Build reads it once, so ALL_WEAPONS
                // keeps the count from build time.
                int n = 0;
                foreach (var c in CardCatalog.Default) if (c.Color == CardColor.Weapon) n++;
                return n;
            }
        }

        // ---- Xp per tier --------------------------------------------------
        public static int XpForTier(int tier)
        {
            // Negative tiers also get the bronze amount. The switch maps 1 to 25 and 2 to 50, and
            // anything above 2 falls to the default of 100.
            if (tier <= 0) return 10;
            switch (tier) { case 1: return 25; case 2: return 50; default: return 100; }
        }

        public static string GroupName(AchievementGroup g)
        {
            switch (g)
            {
                case AchievementGroup.FirstSteps: return "First Steps";
                case AchievementGroup.HighNoon: return "High Noon";
                case AchievementGroup.Cheating: return "Sleight of Hand";
                case AchievementGroup.Items: return "Items & Luck";
                case AchievementGroup.Hogtied: return "Ropes & Knives";
                case AchievementGroup.Online: return "Online";
                case AchievementGroup.Endurance: return "Saloon Life";
                default: return g.ToString();   // Ranks, Roles, Characters, Gunplay, Wardrobe
            }
        }

        /// <summary>
        /// Stays null until Build runs; All and Get test it so the list is built on first use.
        /// </summary>
        private static List<AchievementDef> all;
        /// <summary>
        /// Filled only once Build has added every badge, so it is never partly built when Get reads
        /// it.
        /// </summary>
        private static Dictionary<string, AchievementDef> byId;

        /// <summary>
        /// Build is triggered here as well as in Get, so whichever is touched first creates both
        /// collections.
        /// </summary>
        public static IReadOnlyList<AchievementDef> All { get { if (all == null) Build(); return all; } }

        public static AchievementDef Get(string id)
        {
            if (all == null) Build();
            AchievementDef a;
            // A null id or an unknown one gives null instead of throwing.
            return id != null && byId.TryGetValue(id, out a) ? a : null;
        }

        public static IEnumerable<AchievementDef> InGroup(AchievementGroup g)
        {
            // Lazy iterator: nothing runs until enumeration, and badges come out in the order
            // Build added them.
            foreach (var a in All) if (a.Group == g) yield return a;
        }

        /// <summary>The badge that comes with a title, or null.</summary>
        public static AchievementDef ForTitle(string titleId)
        {
            // A null or empty title id never matches, even though most badges have a null TitleId.
            if (string.IsNullOrEmpty(titleId)) return null;
            // The first badge in list order with this TitleId wins if more than one carries it.
            foreach (var a in All) if (a.TitleId == titleId) return a;
            return null;
        }

        /// <summary>Every badge the stats have reached that is not already earned. Badges
        /// that need a single moment (<see cref="AchievementDef.Stat"/> null) never show up here.</summary>
        public static List<AchievementDef> Reached(Func<string, int> stat, Func<string, bool> earned)
        {
            var r = new List<AchievementDef>();
            foreach (var a in All)
                if (a.Stat != null && !earned(a.Id) && stat(a.Stat) >= a.Target) r.Add(a);
            return r;
        }

        /// <summary>
        /// Appends to all, so Build must create the list before the first call.
        /// </summary>
        private static void Add(AchievementDef a) { all.Add(a); }

        private static void Build()
        {
            // Starts a fresh list, so building again would replace every earlier definition.
            all = new List<AchievementDef>();

            // ============= Ranks =================================================
            // One badge per rank, Cowpoke → Living Legend, in level order.
            string[] rankIds = { null, "RANK_COWPOKE", "RANK_WRANGLER", "RANK_TRAILBLAZER", "RANK_SHARPSHOOTER",
                                 "RANK_BOUNTY_HUNTER", "RANK_DESPERADO", "RANK_QUICKDRAW", "RANK_GUNSLINGER",
                                 "RANK_LEGEND", "RANK_LIVING_LEGEND" };
            // rankIds is indexed by r.Index, so the tiers from Progression and this array must
            // line up; an Index above 10 would throw.
            foreach (var r in Progression.Tiers)
            {
                if (r.Index == 0) continue;   // 0 is the level a rank begins at, not a rank
                // Example: Index 2 gives tier 0, Index 5 gives 1, Index 8 gives 2, and Index 9 or
                // 10 gives 3.
                int tier = r.Index <= 3 ? 0
                         : r.Index <= 6 ? 1
                         : r.Index <= 8 ? 2
                         : 3;                 // the top two are the legend tier
                // With StatLevel as the stat and MinLevel as the target, Reached returns this
                // badge once the level stat reaches the rank's starting level. xp 0 overrides the
                // tier amount, so rank badges grant no experience of their own.
                Add(new AchievementDef(rankIds[r.Index], AchievementGroup.Ranks, r.Name,
                    string.Format("Reach level {0}.", r.MinLevel),
                    tier, StatLevel, r.MinLevel, xp: 0));
            }

            // ============= First steps ============================================
            Add(new AchievementDef("FIRST_GAME", AchievementGroup.FirstSteps, "Fresh off the Stagecoach", "Finish your first game.", 0, StatGames));
            // No target is passed, so each of these is reached at the first count of its stat, and
            // HasProgress is false for all of them.
            Add(new AchievementDef("FIRST_WIN", AchievementGroup.FirstSteps, "Beginner's Luck", "Win a game.", 0, StatWins));
            Add(new AchievementDef("FIRST_TAKEDOWN", AchievementGroup.FirstSteps, "First Notch", "Take down an opponent.", 0, StatTakedowns));
            Add(new AchievementDef("FIRST_SURVIVE", AchievementGroup.FirstSteps, "Still Breathing", "Walk out of a game alive.", 0, StatSurvived));
            Add(new AchievementDef("FIRST_ONLINE", AchievementGroup.FirstSteps, "Pardners", "Finish a game online with other people.", 0, StatOnlineGames));
            Add(new AchievementDef("FIRST_LOOK", AchievementGroup.FirstSteps, "Dressed to Kill", "Change your look in the wardrobe.", 0, StatStyled));

            // ============= Roles =================================================
            Add(new AchievementDef("WIN_MARSHAL", AchievementGroup.Roles, "Law and Order", "Win as the Marshal.", 0, StatRoleWins(Role.Marshal)));
            Add(new AchievementDef("WIN_RANGER", AchievementGroup.Roles, "Loyal Deputy", "Win as a Ranger.", 0, StatRoleWins(Role.Ranger)));
            Add(new AchievementDef("WIN_BANDIT", AchievementGroup.Roles, "Gang's All Here", "Win as a Bandit.", 0, StatRoleWins(Role.Bandit)));
            // Keyed to Role.Drifter, so it counts the rolewin:Drifter stat. It is tier 1, while
            // the three role wins above are tier 0.
            Add(new AchievementDef("WIN_DRIFTER", AchievementGroup.Roles, "Last One Standing", "Win as the Outlaw.", 1, StatRoleWins(Role.Drifter)));

            // Passing stat null and target 1 spells out the constructor defaults: a one-moment
            // badge that Reached never returns.
            Add(new AchievementDef("MARSHAL_FULL_LIFE", AchievementGroup.Roles, "Untouchable Badge", "Win as the Marshal without losing a single life.", 2, stat: null, target: 1));
            Add(new AchievementDef("DRIFTER_BIG_TABLE", AchievementGroup.Roles, "Lone Wolf", "Win as the Outlaw at a table of 6 or more.", 2));
            // Reached compares StatRolesWon with 4, the number of role-win badges above.
            Add(new AchievementDef("ROLE_ALL", AchievementGroup.Roles, "Wore Every Hat", "Win at least once in every role.", 1, StatRolesWon, 4));
            Add(new AchievementDef("BANDIT_MARSHAL", AchievementGroup.Roles, "Tin Star Down", "As a Bandit, take down the Marshal yourself.", 1));

            // ============= Characters ============================================
            foreach (var c in CharacterCatalog.Default)
            {
                // Upper-cases only the first character, leaving the rest of the id as it is. A
                // character with an empty Id would throw at c.Id[0].
                string capitalisedId = char.ToUpperInvariant(c.Id[0]) + c.Id.Substring(1);
                // The badge id is WIN_ plus the whole id upper-cased, and its stat is that
                // character's win:<id> key from StatCharacterWins.
                Add(new AchievementDef("WIN_" + c.Id.ToUpperInvariant(), AchievementGroup.Characters,
                    capitalisedId + " Rides Again", "Win a game as " + c.Name + ".", 0, StatCharacterWins(c.Id)));
            }
            // The target comes from CharacterCatalog.Default.Count when Build runs, not from the
            // number in the text.
            Add(new AchievementDef("PLAY_ALL_CHARACTERS", AchievementGroup.Characters, "Many Faces",
                "Play a game as each of the 15 characters.", 1, StatCharactersPlayed, CharacterCatalog.Default.Count));
            // The separate titleName makes the worn title differ from the badge name.
            Add(new AchievementDef("WIN_ALL_CHARACTERS", AchievementGroup.Characters, "Master of Disguise",
                "Win a game with each of the 15 characters.", 3, StatCharactersWon, CharacterCatalog.Default.Count,
                titleId: "title.ach.manyfaced", titleName: "Many-Faced"));

            // ============= Gunplay ===============================================
            Add(new AchievementDef("TAKEDOWNS_10", AchievementGroup.Gunplay, "Notched Grip", "Take down 10 opponents.", 0, StatTakedowns, 10));
            Add(new AchievementDef("TAKEDOWNS_100", AchievementGroup.Gunplay, "Undertaker's Friend", "Take down 100 opponents.", 2, StatTakedowns, 100));
            Add(new AchievementDef("TAKEDOWNS_500", AchievementGroup.Gunplay, "Boot Hill Builder", "Take down 500 opponents.", 3, StatTakedowns, 500, titleId: "title.ach.boothill"));
            // From here on, badges without a stat are one-moment badges: HasProgress is false for
            // them and Reached skips them.
            Add(new AchievementDef("TWO_IN_ONE_TURN", AchievementGroup.Gunplay, "Double Trouble", "Take down two opponents in one turn.", 2));
            Add(new AchievementDef("FAN_THREE", AchievementGroup.Gunplay, "Lead Rain", "Hit three players with one Gatling Gun.", 1));
            Add(new AchievementDef("DERRINGER_KILL", AchievementGroup.Gunplay, "Pocket Pistol", "Take someone down while holding the Derringer.", 1));
            Add(new AchievementDef("NO_SHOT_WIN", AchievementGroup.Gunplay, "Peacemaker", "Win and walk out alive without firing your revolver once.", 1));
            Add(new AchievementDef("LAST_BULLET", AchievementGroup.Gunplay, "Last Bullet", "Take someone down with your last loaded chamber.", 1));

            // ============= High Noon =============================================
            Add(new AchievementDef("NOON_WIN", AchievementGroup.HighNoon, "High Noon", "Win the High Noon finale.", 0, StatNoonWins));
            Add(new AchievementDef("NOON_WIN_10", AchievementGroup.HighNoon, "Clock Strikes Twelve", "Win 10 High Noon finales.", 1, StatNoonWins, 10));
            Add(new AchievementDef("NOON_WIN_50", AchievementGroup.HighNoon, "Quickest in the West", "Win 50 High Noon finales.", 3, StatNoonWins, 50, titleId: "title.ach.quickest"));
            // 300 ms becomes 0.3 in the text. The float division keeps the fraction, and the
            // invariant culture keeps a dot as the decimal separator on any locale.
            Add(new AchievementDef("NOON_FAST", AchievementGroup.HighNoon, "Lightning Hands",
                "Draw within " + (FastDrawMs / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " seconds of the signal.", 2));
            Add(new AchievementDef("NOON_ONE_LIFE", AchievementGroup.HighNoon, "By a Hair", "Win the finale with your last life.", 1));
            // Hidden until earned.
            Add(new AchievementDef("NOON_FALSE_START", AchievementGroup.HighNoon, "Itchy Finger", "Draw before the signal.", 0, hidden: true));
            // hidden only sets the flag; like the badge above, it has no stat, so Reached never
            // returns it.
            Add(new AchievementDef("NOON_THEIR_FALSE_START", AchievementGroup.HighNoon, "Patience Pays", "Win a draw because your opponent drew too early.", 1, hidden: true));

            // ============= Cheating ==============================================
            Add(new AchievementDef("SLEEVE_FIRST", AchievementGroup.Cheating, "Ace Up the Sleeve", "Hide something up your sleeve.", 0, StatSleeved, 1));
            Add(new AchievementDef("SLEEVE_WIN", AchievementGroup.Cheating, "Card Sharp", "Win a game in which you hid something up your sleeve.", 0));
            Add(new AchievementDef("SLEEVE_NEVER_CAUGHT", AchievementGroup.Cheating, "Clean Hands", "Use your sleeve 3 times in one game without getting caught.", 1));
            Add(new AchievementDef("ACCUSE_RIGHT", AchievementGroup.Cheating, "Caught Red-Handed", "Catch a cheat.", 0, StatCaughtCheats));
            Add(new AchievementDef("ACCUSE_RIGHT_10", AchievementGroup.Cheating, "Eagle Eye", "Catch 10 cheats.", 2, StatCaughtCheats, 10, titleId: "title.ach.eagleeye"));
            Add(new AchievementDef("ACCUSE_WRONG", AchievementGroup.Cheating, "Slander", "Accuse someone with an empty sleeve.", 0, hidden: true));
            Add(new AchievementDef("CAUGHT", AchievementGroup.Cheating, "Busted", "Get caught with something up your sleeve.", 0, hidden: true));
            Add(new AchievementDef("ACCUSE_TAKEDOWN", AchievementGroup.Cheating, "Justice Served", "Take a cheat's last life with an accusation.", 2));

            // ============= Items & luck ==========================================
            Add(new AchievementDef("ROULETTE_SURVIVE", AchievementGroup.Items, "Spin and Grin", "Survive a pull of Russian Roulette.", 0));
            Add(new AchievementDef("LUCKY_COIN", AchievementGroup.Items, "Heads I Win", "Let the Lucky Coin turn a bad spin into a good one.", 1));
            Add(new AchievementDef("TABLE_COVER", AchievementGroup.Items, "Take Cover", "Let an Iron Cover take every hit it can.", 0));
            Add(new AchievementDef("DUCK_10", AchievementGroup.Items, "Artful Dodger", "Dodge 10 shots.", 0, StatDucks, 10));
            Add(new AchievementDef("LASSO_WEAPON", AchievementGroup.Items, "Rope a Gun", "Lasso a weapon off an opponent.", 0));
            Add(new AchievementDef("WANTED_COLLECT", AchievementGroup.Items, "Bounty Paid", "Take down a player with a Wanted Poster on them.", 1));
            Add(new AchievementDef("WHISKEY_WIN", AchievementGroup.Items, "One for the Road", "Win while tipsy.", 1));
            Add(new AchievementDef("BAR_BRAWL_TWO", AchievementGroup.Items, "Saloon Smash", "Make one Bar Brawl cost two players a life.", 1));
            Add(new AchievementDef("BUFFALO_GUN", AchievementGroup.Items, "Heavy Artillery", "Win with the Buffalo Gun laid out in front of you.", 1));
            // The target is WeaponKinds read at build time, whatever number the description names.
            Add(new AchievementDef("ALL_WEAPONS", AchievementGroup.Items, "Gunsmith's Dream", "Lay out every one of the 5 weapons.",
                1, StatWeapons, WeaponKinds));
            // ItemKinds is the full card catalogue count at build time, so every card counts as a
            // kind here.
            Add(new AchievementDef("ALL_ITEMS", AchievementGroup.Items, "Seen It All", "Use every kind of item at least once.", 2, StatItemKinds,
                ItemKinds, titleId: "title.ach.seenitall"));

            // ============= Hogtied ===============================================
            Add(new AchievementDef("CUT_SELF", AchievementGroup.Hogtied, "Slippery Customer", "Cut yourself free with a Bowie Knife.", 1));
            Add(new AchievementDef("CUT_FRIEND", AchievementGroup.Hogtied, "Helping Hand", "Free a hogtied player.", 0));
            Add(new AchievementDef("WRIGGLE_FREE", AchievementGroup.Hogtied, "Loose Knots", "Wriggle out of Hogtied with a lucky spin.", 0));
            Add(new AchievementDef("HOGTIED_WIN", AchievementGroup.Hogtied, "Tied but Not Beaten", "Win a game in which you were hogtied.", 1));
            Add(new AchievementDef("HOGTIED_TWICE", AchievementGroup.Hogtied, "Rope Burn", "Get hogtied twice in one game.", 1, hidden: true));
            Add(new AchievementDef("GAGGED_QUIP", AchievementGroup.Hogtied, "Mmmph!", "Say something while gagged.", 0, hidden: true,
                titleId: "title.ach.mmmph"));

            // ============= Online ================================================
            Add(new AchievementDef("ONLINE_10", AchievementGroup.Online, "Regular", "Finish 10 online games with other people.", 1, StatOnlineGames, 10));
            Add(new AchievementDef("ONLINE_FULL_TABLE", AchievementGroup.Online, "Full House", "Finish an online game with 4 or more people.", 1));
            Add(new AchievementDef("HOST_GAME", AchievementGroup.Online, "Saloon Owner", "Host an online game to the end.", 0));
            Add(new AchievementDef("REMATCH", AchievementGroup.Online, "Again!", "Finish an online rematch at the same table.", 0));
            Add(new AchievementDef("QUIPS_100", AchievementGroup.Online, "Talk of the Town", "Send 100 quips.", 1, StatQuips, 100));
            Add(new AchievementDef("ONLINE_WIN_HUMANS", AchievementGroup.Online, "King of the Table", "Win an online game with 3 or more people.", 1));

            // ============= Wardrobe ==============================================
            Add(new AchievementDef("UNLOCK_10", AchievementGroup.Wardrobe, "Starting Wardrobe", "Unlock 10 wardrobe items.", 0, StatWardrobeItems, 10));
            // Reached returns this once the caller reports 5 or more for outfit_slots.
            Add(new AchievementDef("FULL_OUTFIT", AchievementGroup.Wardrobe, "Dressed to the Nines", "Change 5 or more slots on one character.", 1, StatOutfitSlots, 5));
            Add(new AchievementDef("TITLE_EQUIP", AchievementGroup.Wardrobe, "Name in Lights", "Wear a title.", 0, StatTitleWorn, 1));
            Add(new AchievementDef("REVOLVER_FINISH", AchievementGroup.Wardrobe, "Polished Iron", "Give your revolver a new finish.", 0, StatRevolverFinish, 1));
            Add(new AchievementDef("DRESS_ALL", AchievementGroup.Wardrobe, "Tailor's Favourite",
                "Give all 15 characters a look of their own.", 2, StatDressed, CharacterCatalog.Default.Count));

            // ============= Endurance ==============================================
            Add(new AchievementDef("GAMES_10", AchievementGroup.Endurance, "Saddle Sore", "Finish 10 games.", 0, StatGames, 10));
            Add(new AchievementDef("GAMES_50", AchievementGroup.Endurance, "Barfly", "Finish 50 games.", 1, StatGames, 50));
            Add(new AchievementDef("GAMES_250", AchievementGroup.Endurance, "Furniture", "Finish 250 games.", 2, StatGames, 250));
            Add(new AchievementDef("GAMES_1000", AchievementGroup.Endurance, "Part of the Building", "Finish 1,000 games.", 3, StatGames, 1000, titleId: "title.ach.building"));
            Add(new AchievementDef("WINS_10", AchievementGroup.Endurance, "Hot Hand", "Win 10 games.", 0, StatWins, 10));
            Add(new AchievementDef("WINS_50", AchievementGroup.Endurance, "Veteran", "Win 50 games.", 1, StatWins, 50));
            Add(new AchievementDef("WINS_250", AchievementGroup.Endurance, "Champion", "Win 250 games.", 2, StatWins, 250));
            // The only badge in this group with its own titleName, so the worn title differs from
            // the badge name.
            Add(new AchievementDef("WINS_500", AchievementGroup.Endurance, "Myth", "Win 500 games.", 3, StatWins, 500, titleId: "title.ach.myth", titleName: "Myth of QuaviVex"));
            // Its Group is Online even though it sits among the Endurance badges; InGroup and the
            // wall go by Group, so it shows under Online.
            Add(new AchievementDef("IS_THAT_HIM", AchievementGroup.Online, "Is That Him?", "Finish an online game with the game's maker – or with anyone who already has this.", 1));
            // Boot Hill.
            Add(new AchievementDef("CALLED_IT", AchievementGroup.Endurance, "Called It", "From Boot Hill, call who wins the game.", 1));
            Add(new AchievementDef("ORACLE", AchievementGroup.Endurance, "Oracle", "From Boot Hill, call both who falls next and who wins – in the same game.", 2));
            // One of the few Endurance badges driven by a counted stat besides games and wins; the
            // caller's haunts value must reach 50.
            Add(new AchievementDef("RESTLESS_SPIRIT", AchievementGroup.Endurance, "Restless Spirit", "Haunt the saloon 50 times from Boot Hill.", 1, StatHaunts, 50));

            // Created only after the list is complete, so Get never sees a partly built
            // dictionary.
            byId = new Dictionary<string, AchievementDef>();
            // The indexer overwrites instead of throwing, so a repeated Id would leave the later
            // badge in byId while both stay in all.
            foreach (var a in all) byId[a.Id] = a;
        }
    }
}
