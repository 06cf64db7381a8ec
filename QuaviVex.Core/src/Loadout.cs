/*
 * Keeps the player's chosen item id for each cosmetic slot and stores only the choices that differ
 * from the slot default. The indexer checks ids against the Cosmetics catalogue on every write,
 * and Effective turns a stored choice into the item actually drawn at a given level. Choices
 * round-trip through a "slot=id;slot=id" string, which Clone also uses.
 */
using System.Collections.Generic;
using System;

namespace QuaviVex.Core
{
    /// <summary>
    /// Which item of each slot is actually on display. The level passed to Effective
    /// caps what it will return, so no item can be shown before it is unlocked.
    /// </summary>
    public sealed class Loadout
    {
        /// <summary>
        /// Holds only non-default choices. Any slot missing from this map reads as
        /// Cosmetics.DefaultId.
        /// </summary>
        private readonly Dictionary<CosmeticSlot, string> items = new Dictionary<CosmeticSlot, string>();

        public string this[CosmeticSlot slot]
        {
            get
            {
                string id;
                return items.TryGetValue(slot, out id) ? id : Cosmetics.DefaultId(slot);
            }
            set
            {
                // An unknown id, an item from another slot, or the slot's default id clears the
                // entry. For example, setting Hat to "revolver.gold" reverts the hat to "hat.own".
                // This keeps IsDefault true for a loadout that only ever held defaults.
                var item = Cosmetics.Get(value);
                if (item == null || item.Slot != slot || value == Cosmetics.DefaultId(slot))
                    items.Remove(slot);
                else
                    items[slot] = value;
            }
        }

        /// <summary>The item that will actually be drawn.</summary>
        public CosmeticItem Effective(CosmeticSlot slot, int level)
        {
            // This uses the level-only IsUnlocked, so achievement-gated items, such as achievement
            // titles, are always replaced by the slot default here.
            var item = Cosmetics.Get(this[slot]);
            return Cosmetics.IsUnlocked(item, level) ? item : Cosmetics.Get(Cosmetics.DefaultId(slot));
        }

        public bool IsDefault { get { return items.Count == 0; } }

        public string Serialize()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in items)
            {
                if (sb.Length > 0) sb.Append(';');
                // Writes the lowercase slot name, e.g. "hat=hat.bowler;outfit=outfit.p03a", with
                // pairs in dictionary enumeration order.
                sb.Append(kv.Key.ToString().ToLowerInvariant()).Append('=').Append(kv.Value);
            }
            return sb.ToString();
        }

        public static Loadout Parse(string text)
        {
            var loadout = new Loadout();
            if (string.IsNullOrEmpty(text)) return loadout;
            foreach (var pair in text.Split(';'))
            {
                var eq = pair.IndexOf('=');
                CosmeticSlot slot;
                // Slot names parse case-insensitively, so the lowercase keys from Serialize read
                // back. Pairs without '=' or with an empty key are skipped, and each value passes
                // through the indexer's checks.
                if (eq > 0 && Enum.TryParse(pair.Substring(0, eq), true, out slot))
                    loadout[slot] = pair.Substring(eq + 1);
            }
            return loadout;
        }

        public Loadout Clone() { return Parse(Serialize()); }
    }
}
