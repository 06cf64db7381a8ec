using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using QuaviVex.Core;
using QuaviVex.Core.Net;

namespace QuaviVex.Presentation
{
    /// <summary>Rank, history, and unlocks — rebuilt from local facts on every match.</summary>
    public sealed class PlayerProfile
    {
        const string FileName  = "profile.dat";
        /// <summary>
        /// Save copies the current file here before each overwrite.
        /// </summary>
        const string BackupName = "profile.bak";

        /// <summary>
        /// The signed record: progression facts and rewards already won.
        /// </summary>
        [Serializable]
        sealed class Data
        {
            public long   xp;
            public int    games, wins, takedowns, highNoonWins, survived;
            public bool   creator;
            public int    version = 3;
            public List<Earned>        achievements = new List<Earned>();
            public List<Counter>       counters     = new List<Counter>(); // how often each ACTION happened
            public List<string>        seen         = new List<string>();  // distinct things met, once each
            public string              lastWinDay   = "";                  // yyyyMMdd, for the first win of the day
            public List<Tally>         characters = new List<Tally>();
            public List<Tally>         roles      = new List<Tally>();
            public List<Look>          looks      = new List<Look>();
            // Which one of each thing this gunman wears. The catalogue — what exists, and what was won —
            // lives in code, so a faked save can only ever fail to find any of these.
            public string              revolver = "";   // a cosmetic id
            public string              title    = "";   // a cosmetic id, or "none"
            public string              figure   = "";   // the chosen character, or empty for the most played
        }

        [Serializable] sealed class Look    { public string character; public string items; }   // an Id="..." string
        [Serializable] sealed class Earned  { public string id; public long at; }               // one proof, and when
        [Serializable] sealed class Counter { public string id; public int value; }             // one tally

        /// <summary>A character or role and how often this gunman has played it.</summary>
        [Serializable]
        public sealed class Tally
        {
            public string id;
            public int games, wins;
        }

        Data data = new Data();

        public long Xp            => data.xp;
        /// <summary>
        /// Derived from xp every time it is read, so rank is never stored.
        /// </summary>
        public int  Level         => Progression.LevelFor(data.xp);
        public RankTier Tier      => Progression.TierFor(Level);
        public int  Games         => data.games;
        public int  Wins          => data.wins;
        public int  Takedowns     => data.takedowns;
        public int  HighNoonWins  => data.highNoonWins;
        public int  Survived      => data.survived;

        public List<Tally> CharacterStats => Sorted(data.characters);
        public List<Tally> RoleStats      => Sorted(data.roles);

        /// <summary>Most played first, then most won.</summary>
        static List<Tally> Sorted(List<Tally> src)
        {
            // Sorts a copy so the stored order is untouched. A null list gives an empty result.
            var c = new List<Tally>(src ?? new List<Tally>());
            // Games descending, with ties broken by wins descending.
            c.Sort((a, b) => a.games != b.games ? b.games.CompareTo(a.games) : b.wins.CompareTo(a.wins));
            return c;
        }

        public static event Action LooksChanged;     // a look, a global cosmetic, or the figure changed

        public QuaviVex.Core.Loadout LookOf(string characterId)
        {
            var l = data.looks?.Find(x => x.character == characterId);
            return QuaviVex.Core.Loadout.Parse(l?.items);
        }

        public void SetLook(string characterId, QuaviVex.Core.Loadout look)
        {
            if (string.IsNullOrEmpty(characterId)) return;
            // Keeps at most one entry per character. A default look is stored as no entry at all.
            data.looks.RemoveAll(x => x.character == characterId);
            if (!look.IsDefault) data.looks.Add(new Look { character = characterId, items = look.Serialize() });
            // Runs before Save so anything newly earned is written in the same save.
            UnlockReached();              // a look worth earning may be the one just put on
            Save();
            LooksChanged?.Invoke();
        }

        /// <summary>A trophy worth wearing. It counts only if the gunman actually won it.</summary>
        string GlobalId(CosmeticSlot slot, string stored)
        {
            var item = Cosmetics.Get(stored);
            // The slot check stops an id from another slot being worn here. An item that isn't
            // owned falls back to the slot default.
            return item != null && item.Slot == slot && Owns(item)
                 ? item.Id
                 : QuaviVex.Core.Cosmetics.DefaultId(slot);
        }

        public CosmeticItem Revolver => QuaviVex.Core.Cosmetics.Get(GlobalId(CosmeticSlot.Revolver, data.revolver));
        public CosmeticItem Title    => QuaviVex.Core.Cosmetics.Get(GlobalId(CosmeticSlot.Title,    data.title));

        public void SetGlobal(CosmeticSlot slot, string id)
        {
            // Any other slot returns without saving or raising LooksChanged.
            if      (slot == CosmeticSlot.Revolver) data.revolver = id ?? "";
            else if (slot == CosmeticSlot.Title)    data.title    = id ?? "";
            else return;
            UnlockReached();
            Save();
            LooksChanged?.Invoke();
        }

        /// <summary>
        /// This device's fixed appearance, for testing. Normally null — the real profile.
        /// </summary>
        public static QuaviVex.Core.Net.PublicProfile DevOverride { get; set; }

        /// <summary>
        /// Parse a DevOverride spec: <c>level|titleId|revolverId|default=eyes_scarred_down</c> (or
        /// <c>*=...</c>). Appearance only — nothing here is re-signed, so it can't graft onto a save.
        /// </summary>
        public static QuaviVex.Core.Net.PublicProfile ParseDev(string spec)
        {
            var p   = (spec ?? "").Split('|');
            // An unparsable level leaves lv at 0. For example, "5|t|r|*=x" gives level 5, title t
            // and revolver r.
            int.TryParse(p.Length > 0 ? p[0] : "1", out int lv);
            var loadouts = new Dictionary<string, QuaviVex.Core.Loadout>();
            if (p.Length > 3)
            {
                // Requires at least one character before '=', so a spec like "=x" is ignored.
                int eq = p[3].IndexOf('=');
                if (eq > 0)
                {
                    string who = p[3].Substring(0, eq);
                    var look = QuaviVex.Core.Loadout.Parse(p[3].Substring(eq + 1));
                    foreach (var d in QuaviVex.Core.CharacterCatalog.Default)
                        if (who == "*" || who == d.Id) loadouts[d.Id] = look;
                }
            }
            return new QuaviVex.Core.Net.PublicProfile(lv, p.Length > 1 ? p[1] : null,
                p.Length > 2 ? p[2] : null, loadouts, false, false);
        }

        /// <summary>Built once and kept until the next save.</summary>
        PublicProfile publicCache;

        /// <summary>What crosses the wire — never the signed save.</summary>
        public PublicProfile ToPublic()
        {
            // The override is checked before the cache, so setting it takes effect without a save.
            if (DevOverride != null) return DevOverride;
            // Every change to xp, looks or cosmetics goes through Save, which clears this cache.
            if (publicCache != null) return publicCache;
            var looks = new System.Collections.Generic.Dictionary<string, QuaviVex.Core.Loadout>();
            // If a character appears twice, the later entry wins.
            foreach (var l in data.looks) looks[l.character] = QuaviVex.Core.Loadout.Parse(l.items);
            return publicCache = new PublicProfile(Level, Title.Id, Revolver.Id, looks,
                data.creator, HasAchievement("IS_THAT_HIM"));
        }

        public bool IsCreator => data.creator;

        public void SetCreator(bool on)
        {
            data.creator = on;
            Save();
        }

        /// <summary>The chosen character if it still exists, else the most played one, else the first in the catalogue.</summary>
        public string Figure
        {
            get
            {
                // A stale figure id falls through to the most played character.
                if (!string.IsNullOrEmpty(data.figure) && CharacterCatalog.ById(data.figure) != null) return data.figure;
                var most = CharacterStats;
                // The catalogue must hold at least one character.
                return most.Count > 0 && CharacterCatalog.ById(most[0].id) != null
                     ? most[0].id
                     : CharacterCatalog.Default[0].Id;
            }
            set
            {
                data.figure = value ?? "";
                Save();
                LooksChanged?.Invoke();
            }
        }

        /// <summary>Tells the sink about every achievement already on file, then pushes the progress stats.</summary>
        public void SyncSink()
        {
            if (Sink == null) return;
            // The sink is told about every stored id on each sync, including ones it already has.
            foreach (var e in data.achievements) Sink.Unlock(e.id);
            PushStats();
        }

        /// <summary>Every progress stat, each sent once.</summary>
        void PushStats()
        {
            if (Sink == null) return;
            var pushed = new HashSet<string>();
            foreach (var a in Achievements.All)
                if (a.HasProgress && pushed.Add(a.Stat))
                    Sink.SetStat(a.Stat, Stat(a.Stat));
        }

        public bool HasAchievement(string id) => data.achievements.Exists(a => a.id == id);
        /// <summary>How many proofs this gunman holds.</summary>
        public int AchievementCount => data.achievements.Count;

        /// <summary>When this was earned, or null while it hasn't. Quiet backfills carry no time.</summary>
        public DateTime? AchievedAt(string id)
        {
            var e = data.achievements.Find(a => a.id == id);
            // An at of 0 marks a quiet backfill, so these report no time. The stored Unix seconds
            // are shown in local time.
            return e != null && e.at > 0 ? DateTimeOffset.FromUnixTimeSeconds(e.at).LocalDateTime : (DateTime?)null;
        }
        /// <summary>Whether this gunman has unlocked the item.</summary>
        public bool Owns(QuaviVex.Core.CosmeticItem item) =>
            QuaviVex.Core.Cosmetics.IsUnlocked(item, Level, HasAchievement);

        int CounterValue(string id) => data.counters.Find(x => x.id == id)?.value ?? 0;

        void AddCounter(string id, int n)
        {
            var c = data.counters.Find(x => x.id == id);
            // A counter is created on first use, starting at 0.
            if (c == null) data.counters.Add(c = new Counter { id = id });
            c.value += n;
        }

        /// <summary>How many distinct things matching <paramref name="prefix"/> this gunman has met.</summary>
        int SeenCount(string prefix)
        {
            int n = 0;
            foreach (var id in data.seen)
                if (id.StartsWith(prefix, StringComparison.Ordinal)
                    && QuaviVex.Core.CardCatalog.Default.Any(c => c.Id == id.Substring(prefix.Length)))
                    n++;
            return n;
        }

        public int Stat(string key)
        {
            switch (key)
            {
                case "level":        return Level;
                case "games":        return data.games;
                case "wins":         return data.wins;
                case "takedowns":    return data.takedowns;
                case "survived":     return data.survived;
                case "noon_wins":    return data.highNoonWins;

                // Characters that are no longer in the catalogue are not counted.
                case "chars_played": return data.characters.FindAll(t => t.games > 0 && CharacterCatalog.ById(t.id) != null).Count;
                case "chars_won":    return data.characters.FindAll(t => t.wins  > 0 && CharacterCatalog.ById(t.id) != null).Count;
                // Gunslinger wins and ids that don't parse as a Role are excluded.
                case "roles_won":    return data.roles.FindAll(t => t.wins > 0 && Enum.TryParse(t.id, out Role r) && r != Role.Gunslinger).Count;

                case "weapons":      return SeenCount("weapon:");         // distinct guns met, not 12 × times drawn
                case "item_kinds":   return SeenCount("item:");
                case "dressed":      return data.looks.FindAll(l => CharacterCatalog.ById(l.character) != null && !QuaviVex.Core.Loadout.Parse(l.items).IsDefault).Count;
                case "outfit_slots":
                {
                    // the most body slots changed on any one character
                    int best = 0;
                    foreach (var l in data.looks)
                    {
                        var lk = QuaviVex.Core.Loadout.Parse(l.items);
                        int changed = 0;
                        foreach (var s in QuaviVex.Core.Cosmetics.BodySlots)
                            if (lk[s] != QuaviVex.Core.Cosmetics.DefaultId(s)) changed++;
                        best = Math.Max(best, changed);
                    }
                    return best;
                }
                // These go through Title and Revolver, so an unowned stored id counts as the
                // default.
                case "title_worn":    return Title.IsNone    ? 0 : 1;
                case "revolver_finish": return Revolver.Id == QuaviVex.Core.Cosmetics.DefaultId(CosmeticSlot.Revolver) ? 0 : 1;
                // Ranges from 0 up to the "dressed" count plus 2.
                case "styled":       return Stat("dressed") + Stat("title_worn") + Stat("revolver_finish");
                case "wardrobe_items":
                {
                    int held = 0;
                    foreach (var slot in QuaviVex.Core.Cosmetics.BodySlots)
                        held += QuaviVex.Core.Cosmetics.CountUnlocked(slot, Level);
                    foreach (var slot in QuaviVex.Core.Cosmetics.GlobalSlots)
                        held += QuaviVex.Core.Cosmetics.CountUnlocked(slot, Level);
                    return held;
                }
                default:
                    // The prefix lengths are 4 and 8. For example, "win:abc" returns the win count
                    // for character abc.
                    if (key.StartsWith("win:", StringComparison.Ordinal))     return data.characters.Find(t => t.id == key.Substring(4))?.wins ?? 0;
                    if (key.StartsWith("rolewin:", StringComparison.Ordinal)) return data.roles    .Find(t => t.id == key.Substring(8))?.wins ?? 0;
                    // Any other key falls back to counters, and a missing one reads 0.
                    return CounterValue(key);
            }
        }

        // ---- Achievements: every threshold test reads this gunman's own rebuilt facts -------------

        bool Unlock(AchievementDef a, bool quiet = false)
        {
            // An unknown id reaches here as null from Achievements.Get and is skipped, as is a
            // repeat.
            if (a == null || HasAchievement(a.Id)) return false;
            // A quiet grant stores at = 0, adds no XP and raises no event, but the sink is still
            // told.
            data.achievements.Add(new Earned { id = a.Id, at = quiet ? 0 : DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            if (!quiet)
            {
                data.xp += a.Xp;
                Debug.Log($"[QuaviVex] Achievement unlocked: {a.Id} \"{a.Name}\" (+{a.Xp} XP)");
                AchievementUnlocked?.Invoke(a);
            }
            Sink?.Unlock(a.Id);
            return true;
        }

        /// <summary>
        /// Walks the catalogue until nothing new opens — proving a rung can complete the one beneath it.
        /// </summary>
        List<AchievementDef> UnlockReached(bool quiet = false)
        {
            var granted = new List<AchievementDef>();
            // A non-quiet unlock adds XP, which can raise Level and reach a level-based rung on
            // the next pass. Unlock ignores achievements already held, so a pass that lists them
            // again grants nothing.
            for (int pass = 0; pass < 4; pass++)      // a handful suffice — the catalogue's longest chains are three deep
            {
                var reached = Achievements.Reached(Stat, HasAchievement);
                if (reached.Count == 0) break;
                foreach (var a in reached)
                    if (Unlock(a, quiet)) granted.Add(a);
            }
            return granted;
        }

        /// <summary>Quiet sweep on every load: new rungs are recorded without XP. Returns how many were recorded.</summary>
        int Backfill() => UnlockReached(quiet: true).Count;

        /// <summary>
        /// Counters, sightings, and outright grants gathered during play. Returns what was newly earned.
        /// </summary>
        public List<AchievementDef> ApplyProgress(AchievementProgress progress)
        {
            var granted = new List<AchievementDef>();
            if (progress == null || progress.IsEmpty) return granted;
            // Counters and sightings are recorded before any unlock, so the threshold checks below
            // already see them.
            foreach (var kv in progress.Added) AddCounter(kv.Key, kv.Value);
            foreach (var id in progress.Seen)
                if (!data.seen.Contains(id)) data.seen.Add(id);
            foreach (var id in progress.Earned)
            {
                var a = Achievements.Get(id);
                if (Unlock(a)) granted.Add(a);
            }
            // Runs after the explicit grants, since those can complete a higher rung.
            granted.AddRange(UnlockReached());
            Save();
            PushStats();
            return granted;
        }

        /// <summary>One match's booking, XP lines included, raised for the result screen to show.</summary>
        public static event Action<List<XpLine>, int, int> MatchBooked;      // lines, level before, level after

        public List<XpLine> BookMatch(MatchSummary m)
        {
            // First win of the day is determined BEFORE the match books itself — read it afterwards and
            // every first win would look like the tenth.
            var day = DateTime.Now.ToString("yyyyMMdd");
            // Compares the local calendar day. A win stamps lastWinDay at the booking below, so
            // only the day's first win gets the bonus.
            m.FirstWinOfDay = m.Won && data.lastWinDay != day;
            var lines = Progression.MatchXp(m);
            int before = Level;
            // A negative total is clamped, so a match never removes XP.
            data.xp += Math.Max(0, Progression.Sum(lines));
            data.games++;
            if (m.Won) { data.wins++; data.lastWinDay = day; }
            data.takedowns += m.Takedowns;
            if (m.WonHighNoon) data.highNoonWins++;
            if (m.Survived) data.survived++;
            if (m.Online) AddCounter("online_games", 1);
            Count(data.characters, m.CharacterId, m.Won);
            // A null Role gives a null id, which Count skips.
            Count(data.roles, m.Role?.ToString(), m.Won);

            var earnedAchievements = new List<AchievementDef>();
            if (m.Achievements != null)
                earnedAchievements.AddRange(m.Achievements.Select(Achievements.Get).Where(a => a?.Xp > 0));
            // These do add their XP to data.xp through Unlock, after the match XP, so the level
            // after includes both.
            earnedAchievements.AddRange(UnlockReached(quiet: false).Where(a => a.Xp > 0));

            // Up to three achievements are listed one by one; more are summarized in a single line.
            if (earnedAchievements.Count <= 3)
                foreach (var a in earnedAchievements) lines.Add(new XpLine(Loc.F("Achievement: {0}", Loc.T(a.Name, true)), a.Xp));
            else
            {
                // For example, five achievements of 50 XP each become one line of 250.
                int sum = 0; foreach (var a in earnedAchievements) sum += a.Xp;
                lines.Add(new XpLine($"Achievements ({earnedAchievements.Count})", sum));
            }

            Save();
            PushStats();
            // before was read ahead of any XP change, so the two levels bracket the whole match.
            MatchBooked?.Invoke(lines, before, Level);
            return lines;
        }

        static void Count(List<Tally> list, string id, bool won)
        {
            // Empty ids are never tallied.
            if (string.IsNullOrEmpty(id)) return;
            var t = list.Find(x => x.id == id);
            if (t == null) list.Add(t = new Tally { id = id });
            t.games++; if (won) t.wins++;
        }

        /// <summary>Raised once per newly earned achievement, after XP is applied. Listeners won't see a re-grant.</summary>
        public static event Action<AchievementDef> AchievementUnlocked;

        /// <summary>Where earned proofs are mirrored.</summary>
        public static IAchievementSink Sink { get; set; }

        // ---- Developer helpers ---------------------------------------------------------------------

        public void DevUnlock(params string[] ids)
        {
            foreach (var id in ids) Unlock(Achievements.Get(id));
            Save();
        }

        public void DevSetXp(long xp)
        {
            // Clamped at 0 because a negative xp would make the next load reject the file.
            data.xp = Math.Max(0L, xp);
            Save();
        }

        /// <summary>Books simulated matches straight into the stats, favouring the first characters in the catalogue.</summary>
        public void DevPlayMatches(int games, int seed = 7)
        {
            // A fixed seed replays the same matches on every call.
            var rng   = new System.Random(seed);
            var chars = CharacterCatalog.Default;
            var roles = (Role[])Enum.GetValues(typeof(Role));
            for (int i = 0; i < games; i++)
            {
                bool won = rng.NextDouble() < 0.45;
                var m = new MatchSummary
                {
                    Won         = won,
                    Survived    = won || rng.NextDouble() < 0.2,
                    Takedowns   = rng.Next(0, 3),
                    TurnsPlayed = rng.Next(4, 15),
                    WonHighNoon = won && rng.NextDouble() < 0.2,
                    Online      = rng.NextDouble() < 0.5,
                    CharacterId = chars[Math.Min(chars.Count - 1, (int)(Math.Pow(rng.NextDouble(), 2.2) * chars.Count))].Id,
                    Role        = roles[rng.Next(roles.Length)],
                };
                // Only the stats are booked: no achievements, no first-win day and no online
                // counter.
                data.xp += Math.Max(0, Progression.Sum(Progression.MatchXp(m)));
                data.games++;
                if (m.Won) data.wins++;
                data.takedowns += m.Takedowns;
                if (m.WonHighNoon) data.highNoonWins++;
                if (m.Survived) data.survived++;
                Count(data.characters, m.CharacterId, m.Won);
                Count(data.roles, m.Role?.ToString(), m.Won);
            }
            Save();
            LooksChanged?.Invoke();
        }

        // ---- Load / save ---------------------------------------------------------------------------

        public PlayerProfile() { }

        /// <summary>True when the file on disk failed its signature check or could not be read, until the next save replaces it.</summary>
        public bool WasTampered { get; private set; }

        static PlayerProfile current;

        /// <summary>The live profile, opened on first use. Everything reads it through here.</summary>
        public static PlayerProfile Current => current ?? (current = Load());

        static string Dir => Application.persistentDataPath;

        static byte[] Key()
        {
            var a = new byte[16];   // placeholder key material
            var b = new byte[16];   // placeholder key material
            var k = new byte[32];
            // Changing these bytes or this mixing changes every signature, and every existing save
            // would then fail its check and be set aside.
            for (int i = 0; i < 16; i++)
            {
                k[i]      = (byte)(a[i] ^ 60);
                k[16 + i] = (byte)(b[i] ^ a[15 - i]);
            }
            return k;
        }

        static string Sign(string payload)
        {
            // The signature covers the Base64 body text, not the raw JSON, so the body must be
            // signed and checked exactly as written.
            using (var h = new HMACSHA256(Key()))
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        }

        /// <summary>Base64 of the JSON, a newline, then its signature.</summary>
        static string Pack(Data d)
        {
            string body = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonUtility.ToJson(d)));
            return body + "\n" + Sign(body);
        }

        static bool TryUnpack(string text, out Data d)
        {
            d = null;
            if (string.IsNullOrEmpty(text)) return false;
            // Trim drops a trailing newline, and the file must then be exactly two lines: body and
            // signature.
            var parts = text.Trim().Split('\n');
            if (parts.Length != 2) return false;
            string body = parts[0].Trim(), sig = parts[1].Trim();
            // The signature is checked before anything is decoded, so an unsigned body is never
            // parsed.
            if (!FixedTimeEquals(Sign(body), sig)) return false;
            try
            {
                d = JsonUtility.FromJson<Data>(Encoding.UTF8.GetString(Convert.FromBase64String(body)));
                // A negative xp is rejected even when the signature matches.
                return d != null && d.xp >= 0;
            }
            catch { return false; }
        }

        static bool FixedTimeEquals(string a, string b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// Reads the signed save. A file that fails its check is kept aside as profile.rejected and the
        /// backup is tried instead; with neither, the gunman starts fresh.
        /// </summary>
        public static PlayerProfile Load()
        {
            var p = new PlayerProfile();
            string path = Path.Combine(Dir, FileName), backup = Path.Combine(Dir, BackupName);
            try
            {
                if (File.Exists(path))
                {
                    if (TryUnpack(File.ReadAllText(path), out var d)) p.data = d;
                    else
                    {
                        // Stays true until a save succeeds, so Save will not copy the rejected
                        // file over the good backup.
                        p.WasTampered = true;
                        // Any earlier rejected copy is overwritten, so only the latest failed file
                        // is kept aside.
                        File.Copy(path, Path.Combine(Dir, "profile.rejected"), true);
                        // If the backup is missing or also fails its check, p.data stays the fresh
                        // empty Data from the constructor.
                        if (File.Exists(backup) && TryUnpack(File.ReadAllText(backup), out var b)) p.data = b;
                        Debug.LogWarning("[QuaviVex] The profile file failed its signature check and was not loaded.");
                    }
                }
            }
            catch (Exception e)
            {
                // A file that could not be read is kept out of the backup, and the backup is tried
                // instead.
                p.WasTampered = true;
                try { if (File.Exists(backup) && TryUnpack(File.ReadAllText(backup), out var bk)) p.data = bk; }
                catch { }
                Debug.LogWarning("[QuaviVex] Profile load failed: " + e.Message);
            }

            // Older saves lack the newer lists and strings.
            var g = p.data;
            if (g.characters   == null) g.characters   = new List<Tally>();
            if (g.roles        == null) g.roles        = new List<Tally>();
            if (g.looks        == null) g.looks        = new List<Look>();
            if (g.revolver     == null) g.revolver     = "";
            if (g.title        == null) g.title        = "";
            if (g.figure       == null) g.figure       = "";
            if (g.achievements == null) g.achievements = new List<Earned>();
            if (g.counters     == null) g.counters     = new List<Counter>();
            if (g.seen         == null) g.seen         = new List<string>();

            // Rungs reached on load are recorded quietly, with no XP and no event, and the file is
            // rewritten only when at least one was new.
            if (p.Backfill() > 0) p.Save();
            return p;
        }

        void Save()
        {
            // Cleared before the write, so even a failed save rebuilds the public profile from the
            // in-memory data.
            publicCache = null;
            try
            {
                string path = Path.Combine(Dir, FileName);
                // A rejected file is never made the backup.
                if (File.Exists(path) && !WasTampered) File.Copy(path, Path.Combine(Dir, BackupName), true);
                File.WriteAllText(path, Pack(data));
                // Only cleared after a successful write, so later saves resume copying the current
                // file to the backup.
                WasTampered = false;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QuaviVex] Profile save failed: " + e.Message);
            }
        }
    }
}
