/*
 * Builds the game's catalogue of unlockable appearance items and answers queries against it. On
 * first access through All or Get, Build merges the hand-placed Fixed table with generated titles:
 * one per rank tier, plain named titles on levels nothing else claims, and achievement-linked
 * titles. The merged list is sorted into unlock order and indexed by id in two shared static
 * fields, and every later query reads from those. Unlock checks compare an item's level with the
 * player's level, and achievement-gated items are resolved through a lookup the caller supplies.
 */
using System;
using System.Collections.Generic;

namespace QuaviVex.Core
{
    /// <summary>
    /// Earned appearance options.
    /// The body slots and the outfit are drawn on the figure; the revolver skin and
    /// titles apply globally. Ids are stable forever - never renumber them.
    /// </summary>
    public enum CosmeticSlot
    {
        /// <summary>
        /// Each slot name, lowercased, is the prefix of its item ids, so DefaultId turns Hat into
        /// "hat.own" and FacialHair into "facialhair.own".
        /// </summary>
        Hat,
        FacialHair,
        Eyewear,
        Plume,     // feather in the hat band
        Neck,      // bandana
        Belt,      // gun belt style
        Revolver,  // gun skin
        Outfit,    // shirt colours
        Title      // displayed in profile
    }

    /// <summary>One unlockable item: a hat, a moustache, a finish, an outfit.</summary>
    public sealed class CosmeticItem
    {
        public CosmeticItem(string id, CosmeticSlot slot, string name, int level, string asset,
                            string achievement)
        {
            Id = id;
            Slot = slot;
            Name = name;
            Level = level;
            Asset = asset;
            Achievement = achievement;
        }

        public string Id { get; private set; }
        public CosmeticSlot Slot { get; private set; }
        public string Name { get; private set; }
        /// <summary>Level that grants it. Level 1 = built-in.</summary>
        public int Level { get; private set; }
        /// <summary>Suffix of the art frame; "" for the plain/none variant.</summary>
        public string Asset { get; private set; }
        /// <summary>Optional achievement id that grants it (e.g. a seasonal one-off).</summary>
        public string Achievement { get; private set; }

        /// <summary>True for the built-in items the player always starts with.</summary>
        public bool IsOwn { get { return Id.EndsWith(".own", StringComparison.Ordinal); } }
        /// <summary>
        /// Covers the explicit "wear nothing" variants such as hat.none and title.none. neck.own
        /// has the display name "None" but is built-in by its suffix, so it counts as IsOwn, not
        /// IsNone.
        /// </summary>
        public bool IsNone { get { return Id.EndsWith(".none", StringComparison.Ordinal) || Id == "title.none"; } }
    }

    /// <summary>The cosmetic catalogue - every unlockable in the game, in unlock order.</summary>
    public static class Cosmetics
    {
        /// <summary>Body/face slots shown on the in-game figure.</summary>
        public static readonly IReadOnlyList<CosmeticSlot> BodySlots = new[]
        {
            CosmeticSlot.Hat, CosmeticSlot.FacialHair, CosmeticSlot.Eyewear,
            CosmeticSlot.Plume, CosmeticSlot.Neck, CosmeticSlot.Belt, CosmeticSlot.Outfit
        };

        /// <summary>
        /// Together with BodySlots this lists each of the nine slots exactly once.
        /// </summary>
        public static readonly IReadOnlyList<CosmeticSlot> GlobalSlots = new[]
        {
            CosmeticSlot.Revolver, CosmeticSlot.Title
        };

        /// <summary>
        /// Only a few slots get a custom label; the rest fall back to the enum name, so Plume shows
        /// as "Plume" and Eyewear as "Spectacles".
        /// </summary>
        public static string SlotName(CosmeticSlot s)
        {
            switch (s)
            {
                case CosmeticSlot.FacialHair: return "Facial hair";
                case CosmeticSlot.Eyewear: return "Spectacles";
                case CosmeticSlot.Neck: return "Bandana";
                case CosmeticSlot.Belt: return "Belt";
                default: return s.ToString();
            }
        }

        /// <summary>
        /// Gives the lowercase id prefix for a slot, e.g. FacialHair becomes "facialhair".
        /// </summary>
        private static string Prefix(CosmeticSlot s) { return s.ToString().ToLowerInvariant(); }

        /// <summary>The built-in item a player wears when they haven't picked one.</summary>
        public static string DefaultId(CosmeticSlot s)
        {
            // Title and Revolver have no ".own" entry in Fixed, so they map to their own level-1
            // items, "title.none" and "revolver.blued". Every other slot maps to its ".own"
            // built-in.
            switch (s)
            {
                case CosmeticSlot.Title: return "title.none";
                case CosmeticSlot.Revolver: return "revolver.blued";
                default: return Prefix(s) + ".own";
            }
        }

        /// <summary>
        /// The hand-placed items, starting with the plain built-ins every slot has at level 1.
        /// </summary>
        private static readonly CosmeticItem[] Fixed = new[]
        {
            new CosmeticItem("hat.own",        CosmeticSlot.Hat,        "Original hat",   1, "", null),
            new CosmeticItem("hat.none",       CosmeticSlot.Hat,        "Bareheaded",     1, "", null),
            new CosmeticItem("facialhair.own",  CosmeticSlot.FacialHair, "Original",       1, "", null),
            new CosmeticItem("facialhair.none", CosmeticSlot.FacialHair, "Clean-shaven",   1, "", null),
            new CosmeticItem("eyewear.own",    CosmeticSlot.Eyewear,    "Original",        1, "", null),
            new CosmeticItem("eyewear.none",   CosmeticSlot.Eyewear,    "None",           1, "", null),
            new CosmeticItem("plume.own",      CosmeticSlot.Plume,      "Original",        1, "", null),
            new CosmeticItem("plume.none",     CosmeticSlot.Plume,      "None",           1, "", null),
            new CosmeticItem("neck.own",       CosmeticSlot.Neck,       "None",           1, "", null),
            new CosmeticItem("belt.own",       CosmeticSlot.Belt,       "Plain belt",     1, "", null),
            new CosmeticItem("outfit.own",     CosmeticSlot.Outfit,     "Original colours",1, "", null),
            new CosmeticItem("revolver.blued", CosmeticSlot.Revolver,   "Blued Steel",    1, "blued", null),
            new CosmeticItem("title.none",     CosmeticSlot.Title,      "No title",       1, "", null),

            new CosmeticItem("outfit.p02a",    CosmeticSlot.Outfit,     "Prairie Dust",   2, "02_A", null),
            new CosmeticItem("hat.ranch",      CosmeticSlot.Hat,        "Ranch Hand's Hat", 3, "ranch", null),
            new CosmeticItem("belt.holster",   CosmeticSlot.Belt,       "Hip Holster",    4, "holster", null),
            new CosmeticItem("revolver.nickel",CosmeticSlot.Revolver,   "Nickel Plate",   5, "nickel", null),
            new CosmeticItem("facialhair.trim",CosmeticSlot.FacialHair, "Lawman's Trim",  6, "trim", null),
            new CosmeticItem("outfit.p03a",    CosmeticSlot.Outfit,     "Riverbend",      7, "03_A", null),
            new CosmeticItem("hat.bowler",     CosmeticSlot.Hat,        "Banker's Bowler",8, "bowler", null),
            new CosmeticItem("neck.bandana",   CosmeticSlot.Neck,       "Outlaw's Bandana", 9, "bandana", null),
            new CosmeticItem("hat.cattleman",  CosmeticSlot.Hat,        "Cattleman",     10, "cattleman", null),
            new CosmeticItem("outfit.p04a",    CosmeticSlot.Outfit,     "Red Mesa",       12, "04_A", null),
            new CosmeticItem("eyewear.specs",  CosmeticSlot.Eyewear,    "Wire Spectacles",14, "specs", null),
            new CosmeticItem("facialhair.walrus", CosmeticSlot.FacialHair, "Walrus Moustache", 16, "walrus", null),
            new CosmeticItem("outfit.p01a",    CosmeticSlot.Outfit,     "Trail Dust",     17, "01_A", null),
            new CosmeticItem("belt.pouch",     CosmeticSlot.Belt,       "Possibles Pouch",18, "pouch", null),
            new CosmeticItem("revolver.gunmetal", CosmeticSlot.Revolver,"Gunmetal",      19, "gunmetal", null),
            new CosmeticItem("hat.sun",        CosmeticSlot.Hat,        "Prairie Sun Hat",20, "sun", null),
            new CosmeticItem("outfit.p01b",    CosmeticSlot.Outfit,     "Sun-bleached",   22, "01_B", null),
            new CosmeticItem("plume.feathers", CosmeticSlot.Plume,      "Saloon Plume",   24, "feathers", null),
            new CosmeticItem("hat.plainsman",  CosmeticSlot.Hat,        "Feathered Plainsman",26,"plainsman", null),
            new CosmeticItem("facialhair.horseshoe", CosmeticSlot.FacialHair, "Horseshoe Beard", 28, "horseshoe", null),
            new CosmeticItem("revolver.brass", CosmeticSlot.Revolver,   "Brass Frame",   30, "brass", null),
            new CosmeticItem("outfit.p02b",    CosmeticSlot.Outfit,     "Tumbleweed",     32, "02_B", null),
            new CosmeticItem("belt.both",      CosmeticSlot.Belt,       "Holster & Pouch",34, "holster+pouch", null),
            new CosmeticItem("hat.outlaw",     CosmeticSlot.Hat,        "Outlaw's Wide Brim",36,"outlaw", null),
            new CosmeticItem("outfit.p03b",    CosmeticSlot.Outfit,     "Creek Moss",     39, "03_B", null),
            new CosmeticItem("revolver.copper",CosmeticSlot.Revolver,   "Copper Wash",    42, "copper", null),
            new CosmeticItem("outfit.p04b",    CosmeticSlot.Outfit,     "Canyon Rust",    45, "04_B", null),
            new CosmeticItem("hat.lawman",     CosmeticSlot.Hat,        "Lawman's Black", 48, "lawman", null),
            new CosmeticItem("outfit.p01c",    CosmeticSlot.Outfit,     "Midnight Ride",  52, "01_C", null),
            new CosmeticItem("revolver.blackened", CosmeticSlot.Revolver, "Blackened",    56, "blackened", null),
            new CosmeticItem("outfit.p02c",    CosmeticSlot.Outfit,     "Ghost Town",     62, "02_C", null),
            new CosmeticItem("revolver.silver",CosmeticSlot.Revolver,   "Engraved Silver",68, "silver", null),
            new CosmeticItem("outfit.p03c",    CosmeticSlot.Outfit,     "Thunderhead",    74, "03_C", null),
            new CosmeticItem("revolver.gold",  CosmeticSlot.Revolver,   "Gold Inlay",    80, "gold", null),
            new CosmeticItem("outfit.p04c",    CosmeticSlot.Outfit,     "Blood Moon",     86, "04_C", null),
            new CosmeticItem("revolver.sunset",CosmeticSlot.Revolver,   "Sunset Gold",  100, "sunset", null),
        };

        /// <summary>Plain fallback titles; the rank titles themselves come from the rank ladder.</summary>
        private static readonly string[] TitleNames =
        {
            "Tenderfoot", "Saloon Regular", "Card Counter", "Dust Eater", "Trail Hand",
            "Lucky Spinner", "Whiskey Sipper", "Poker Face", "Night Rider", "Quick Fingers",
            "Stagecoach Guard", "Rattlesnake", "Prospector", "Lone Rider", "Sleeve Artist",
            "Mule Skinner", "Brush Popper", "Ace in the Hole", "Cattle Baron", "Tin Star",
            "Straight Shooter", "River Gambler", "Sagebrush Ghost", "Iron Nerves", "High Roller",
            "Dead Eye", "Coyote", "Smoke Wagon", "Silver Tongue", "Bandit Bane",
            "Lawbringer", "Rope Breaker", "Blue Moon Drifter", "Hangman's Luck", "Mesa Wolf",
            "Bourbon Baron", "Cold Steel", "Thunder Rider", "Rattler King", "Desert Storm",
            "Last Call", "Silver Bullet", "Widow Maker", "Gold Rush", "Six-Shooter Saint",
            "Sundown Kid", "Ghost Rider", "Iron Horse", "Prairie Fire", "Tombstone Poet",
            "Wildcard", "Trail Boss", "QuaviVex Royalty", "The Undertaker's Friend",
            "Sheriff's Nightmare", "Bounty King", "Whispering Gun", "Lord of the Saloon",
            "High Noon Hero", "Faster Than Thought", "Mythic Marksman", "Gunsmoke Legend",
            "The Last Word"
        };

        /// <summary>
        /// Null until Build runs. Once set, it holds the full catalogue sorted into unlock order.
        /// </summary>
        private static List<CosmeticItem> all;
        /// <summary>
        /// Id lookup filled by Build at the same moment as all, so Get can rely on it once all is
        /// non-null.
        /// </summary>
        private static Dictionary<string, CosmeticItem> byId;

        public static IReadOnlyList<CosmeticItem> All
        {
            // The catalogue is built lazily on first read, so Progression.Tiers and
            // Achievements.All must be usable by then.
            get { if (all == null) Build(); return all; }
        }

        private static void Build()
        {
            // Build starts from a copy of Fixed, so sorting the merged list never reorders the
            // Fixed array itself.
            var items = new List<CosmeticItem>(Fixed);
            // Holds the levels that already grant something. Level 1 is left out because the
            // built-ins share it, and the plain-title loop starts at level 2 anyway.
            var taken = new HashSet<int>();
            // Levels already claimed by a fixed item are skipped when placing plain titles.
            foreach (var it in Fixed)
                if (it.Level > 1) taken.Add(it.Level);

            // Titles ride the rank ladder: a new rank, a new title.
            foreach (var tier in Progression.Tiers)
            {
                // Each rank tier becomes a title that unlocks at the tier's minimum level, with an
                // id built from the tier index, such as "title.rank3".
                items.Add(new CosmeticItem("title.rank" + tier.Index, CosmeticSlot.Title,
                    tier.Name, tier.MinLevel, "", null));
                if (tier.MinLevel > 1) taken.Add(tier.MinLevel);
            }

            // Plain titles fill the free levels up to 100, in order, until the names run out.
            var nameIndex = 0;
            // The loop walks levels 2 through Progression.MaxLevel and stops early once the names
            // run out. The levels Fixed claims run 2–10 and then 12, 14 and so on, so unless a
            // tier claims level 11, "Tenderfoot" lands there as the first plain title.
            for (var level = 2; level <= Progression.MaxLevel && nameIndex < TitleNames.Length; level++)
            {
                if (taken.Contains(level)) continue;
                // The "00" format keeps the index to at least two digits, giving "title.t00",
                // "title.t09", "title.t10", and so on.
                items.Add(new CosmeticItem("title.t" + nameIndex.ToString("00"), CosmeticSlot.Title,
                    TitleNames[nameIndex], level, "", null));
                taken.Add(level);
                nameIndex++;
            }

            // And any achievement can carry a show-off title alongside its own cosmetic.
            foreach (var def in Achievements.All)
                if (def.TitleId != null)
                    items.Add(new CosmeticItem(def.TitleId, CosmeticSlot.Title, def.TitleName, 1, "", def.Id));

            // Items without an achievement all come first, ordered by level. Ties on level are
            // broken by ordinal id, which keeps the order fixed for equal levels. Achievement
            // titles, which carry level 1, therefore still sort after the level-100
            // "revolver.sunset".
            items.Sort(delegate(CosmeticItem a, CosmeticItem b)
            {
                bool aAch = a.Achievement != null, bAch = b.Achievement != null;
                if (aAch != bAch) return aAch ? 1 : -1; // achievement-locked sort after level ones
                return a.Level == b.Level ? string.CompareOrdinal(a.Id, b.Id) : a.Level.CompareTo(b.Level);
            });
            all = items;
            byId = new Dictionary<string, CosmeticItem>();
            // The indexer overwrites on a repeated id, so if two items share an id, the one later
            // in sorted order wins.
            foreach (var it in items) byId[it.Id] = it;
        }

        public static CosmeticItem Get(string id)
        {
            if (all == null) Build();
            CosmeticItem it;
            // A null id is checked first and returns null without reaching the dictionary, as does
            // an id that is not in the catalogue.
            return id != null && byId.TryGetValue(id, out it) ? it : null;
        }

        /// <summary>The catalogue entries for one slot, in unlock order.</summary>
        public static IEnumerable<CosmeticItem> InSlot(CosmeticSlot slot)
        {
            // Filters All lazily, so results come in unlock order and the catalogue is built on
            // the first enumeration.
            foreach (var it in All) if (it.Slot == slot) yield return it;
        }

        /// <summary>True when this item is unlocked at that level and not gated on an achievement.</summary>
        public static bool IsUnlocked(CosmeticItem item, int level)
        {
            // Items gated on an achievement are never unlocked through this overload, whatever the
            // level. Built-ins at level 1 need a level of at least 1.
            return item != null && item.Achievement == null && level >= item.Level;
        }

        /// <summary>True when unlocked by level, or by its gating achievement being held.</summary>
        public static bool IsUnlocked(CosmeticItem item, int level, Func<string, bool> hasAchievement)
        {
            // Null items are never unlocked. An achievement gate replaces the level check
            // entirely, and a null lookup treats every gated item as locked.
            if (item == null) return false;
            if (item.Achievement != null)
                return hasAchievement != null && hasAchievement(item.Achievement);
            return level >= item.Level;
        }

        /// <summary>Everything unlocked exactly at this level, for the level-up announcement.</summary>
        public static List<CosmeticItem> UnlockedAt(int level)
        {
            // Returns an empty list for levels 1 and below. Achievement titles carry level 1, so
            // they never appear here. For level 5 the list holds "revolver.nickel" plus any rank
            // or plain title placed at 5.
            var found = new List<CosmeticItem>();
            foreach (var it in All)
                if (it.Level == level && level > 1) found.Add(it);
            return found;
        }

        /// <summary>Earned cosmetics of one slot, excluding the built-ins.</summary>
        public static int CountUnlocked(CosmeticSlot slot, int level)
        {
            // Counts only items earned at levels 2 through the given level. For Hat at level 10
            // that is hat.ranch (3), hat.bowler (8) and hat.cattleman (10), so 3. Achievement
            // titles are at level 1 and are never counted.
            var n = 0;
            foreach (var it in All)
                if (it.Slot == slot && it.Level <= level && !it.IsOwn && !it.IsNone && it.Level > 1) n++;
            return n;
        }

        /// <summary>
        /// Because level items come first in ascending order, the first match is the lowest level
        /// above the given one, with ties going to the smaller id. NextUnlock(4) returns
        /// "revolver.nickel", since it orders before any "title." id at level 5. Returns null when
        /// nothing lies above the level.
        /// </summary>
        public static CosmeticItem NextUnlock(int level)
        {
            foreach (var it in All) if (it.Level > level) return it;
            return null;
        }
    }
}
