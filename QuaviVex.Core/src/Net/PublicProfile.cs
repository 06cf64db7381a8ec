/*
 * Holds the cosmetic data other players may see and normalises it in the constructor. The level is
 * clamped to its range, and the title and revolver fall back to their slot defaults unless they
 * are valid and unlocked at that level. Looks are kept only for known characters with non-default
 * loadouts, capped at MaxLooks, and each is rebuilt from its effective body slots. Read truncates
 * incoming strings and then goes through the same constructor, so received profiles pass the same
 * checks. Fingerprint gives an order-independent string that can be compared to detect changes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuaviVex.Core.Net
{
    /// <summary>
    /// What the other players at a netted table may see of you.
    /// 
    /// Only cosmetics travel: rank, title, the revolver you are seen waving, and
    /// which costume you are wearing as each character.  Nothing that affects
    /// play, and nothing tradeable, so there is nothing to smuggle.
    /// </summary>
    public sealed class PublicProfile
    {
        /// <summary>
        /// This cap applies both when building a profile and when reading one, and it keeps the
        /// looks count within the single byte that Write uses for it.
        /// </summary>
        public const int MaxLooks = 32;
        private const int MaxText = 400;

        public int Level { get; private set; } = 1;
        public string TitleId { get; private set; } = Cosmetics.DefaultId(CosmeticSlot.Title);
        public string RevolverId { get; private set; } = Cosmetics.DefaultId(CosmeticSlot.Revolver);
        public bool Creator { get; private set; }
        public bool Carrier { get; private set; }
        private readonly Dictionary<string, Loadout> looks = new Dictionary<string, Loadout>();

        public PublicProfile(int level, string titleId, string revolverId,
                             IDictionary<string, Loadout> looksByCharacter = null,
                             bool creator = false, bool carrier = false)
        {
            Creator = creator;
            // Creator implies Carrier.
            Carrier = carrier || Creator;

            // Clamped to the range 1 to MaxLevel: for example, 0 becomes 1. Title, revolver and
            // looks are all checked against this value, so it must be set before them.
            Level = Math.Max(1, Math.Min(Progression.MaxLevel, level));

            // Only a cosmetic the SENDER could legitimately wear survives the
            // wire: anything else falls back to the slot's default.
            TitleId = Global(CosmeticSlot.Title, titleId);
            RevolverId = Global(CosmeticSlot.Revolver, revolverId);

            if (looksByCharacter == null) return;
            foreach (var kv in looksByCharacter)
            {
                // Once 32 looks are kept, later entries are dropped, so which ones survive depends
                // on the input dictionary's enumeration order.
                if (looks.Count >= MaxLooks) break;
                // Only looks for characters that exist, and only non-default ones.
                if (CharacterCatalog.ById(kv.Key) != null
                    && kv.Value != null && !kv.Value.IsDefault)
                    looks[kv.Key] = Clean(kv.Value);
            }
        }

        /// <summary>
        /// An ID is kept only if the item exists, belongs to this slot and is unlocked at the
        /// current Level; otherwise the slot default is returned.
        /// </summary>
        private string Global(CosmeticSlot slot, string id)
        {
            var item = Cosmetics.Get(id);
            bool owned = item != null && item.Slot == slot
                && Cosmetics.IsUnlocked(item, Level, _ => true);
            return owned ? item.Id : Cosmetics.DefaultId(slot);
        }

        private Loadout Clean(Loadout l)
        {
            var clean = new Loadout();
            foreach (var slot in Cosmetics.BodySlots)
                clean[slot] = l.Effective(slot, Level).Id;
            return clean;
        }

        public RankTier Tier => Progression.TierFor(Level);

        public CosmeticItem Title => Cosmetics.Get(TitleId);
        public CosmeticItem Revolver => Cosmetics.Get(RevolverId);

        public IReadOnlyDictionary<string, Loadout> Looks => looks;

        /// <summary>
        /// A null or unknown character returns a fresh empty Loadout on each call.
        /// </summary>
        public Loadout LookFor(string characterId)
            => characterId != null && looks.TryGetValue(characterId, out var l) ? l : new Loadout();

        public void Write(BinaryWriter w)
        {
            // Level is written as one byte, which holds any clamped level up to 255.
            w.Write((byte)Level);
            w.Write(TitleId);
            w.Write(RevolverId);
            w.Write((byte)looks.Count);
            foreach (var kv in looks)
            {
                w.Write(kv.Key);
                w.Write(kv.Value.Serialize());
            }
            // Bit 1 carries Creator and bit 2 carries Carrier.
            w.Write((byte)((Creator ? 1 : 0) | (Carrier ? 2 : 0)));
        }

        public static PublicProfile Read(BinaryReader r)
        {
            int level = r.ReadByte();
            string title = Limit(r.ReadString());
            string revolver = Limit(r.ReadString());
            int n = r.ReadByte();
            var looksById = new Dictionary<string, Loadout>();
            for (int i = 0; i < n; i++)
            {
                string characterId = Limit(r.ReadString());
                string look = Limit(r.ReadString());
                // Entries past MaxLooks are still read so the stream stays aligned, but they are
                // discarded; a repeated character ID overwrites the earlier entry.
                if (i < MaxLooks) looksById[characterId] = Loadout.Parse(look);
            }
            int flags = r.ReadByte();
            return new PublicProfile(level, title, revolver, looksById,
                (flags & 1) != 0, (flags & 2) != 0);
        }

        /// <summary>
        /// Null becomes an empty string, and anything longer than MaxText characters is cut to
        /// MaxText.
        /// </summary>
        private static string Limit(string s)
            => s == null ? "" : s.Length <= MaxText ? s : s.Substring(0, MaxText);

        public string Fingerprint()
        {
            var keys = new List<string>(looks.Keys);
            // Sorting the keys ordinally makes equal profiles produce identical strings whatever
            // the dictionary order is.
            keys.Sort(StringComparer.Ordinal);
            var parts = new List<string> { Level.ToString(), TitleId, RevolverId,
                (Creator ? "C" : "") + (Carrier ? "K" : "") };
            foreach (var k in keys) parts.Add(k + ":" + looks[k].Serialize());
            return string.Join("|", parts);
        }
    }
}
