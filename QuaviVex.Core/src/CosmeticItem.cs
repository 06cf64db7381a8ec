using System;

namespace QuaviVex.Core
{
    /// <summary>One cosmetic a player may equip in a slot: its level, the asset it shows and the
    /// achievement that unlocks it (<c>null</c> – none needed).</summary>
    public sealed class CosmeticItem
    {
        public string Id { get; }
        public CosmeticSlot Slot { get; }
        public string Name { get; }
        public int Level { get; }
        public string Asset { get; }
        public string Achievement { get; }

        public CosmeticItem(string id, CosmeticSlot slot, string name, int level, string asset = "", string achievement = null)
        {
            // A null asset is stored as an empty string. A null achievement is kept as null,
            // meaning no unlock is needed.
            Id = id; Slot = slot; Name = name; Level = level; Asset = asset ?? ""; Achievement = achievement;
        }

        /// <summary>
        /// The suffix check is ordinal, so the match is exact and culture-independent. A null Id
        /// throws here and in IsNone.
        /// </summary>
        public bool IsOwn => Id.EndsWith(".own", StringComparison.Ordinal);
        public bool IsNone => Id.EndsWith(".none", StringComparison.Ordinal);

        public override string ToString() => Id;
    }
}
