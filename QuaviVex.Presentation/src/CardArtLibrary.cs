using System.Collections.Generic;
using UnityEngine;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// Art mapping (asset database): card id → texture. Lookup is by stable card id, so the
    /// library is hand-editable.
    /// </summary>
    [CreateAssetMenu(menuName = "QuaviVex/Card Art Library")]
    public class CardArtLibrary : ScriptableObject
    {
        [System.Serializable]
        public struct Entry { public string cardId; public Texture2D art; }

        [SerializeField] List<Entry> entries = new List<Entry>();
        Dictionary<string, Texture2D> lookup;

        public IReadOnlyList<Entry> Entries => entries;

        /// <summary>Art for a card id, or null when none is mapped (caller falls back to the procedural card front).</summary>
        public Texture2D Get(string cardId)
        {
            // The lookup is rebuilt lazily when it is missing or when the entry count no longer
            // matches it.
            if (lookup == null || lookup.Count != entries.Count)
            {
                lookup = new Dictionary<string, Texture2D>();
                // Empty ids are skipped. For duplicate ids, the later entry wins.
                foreach (var e in entries) if (!string.IsNullOrEmpty(e.cardId)) lookup[e.cardId] = e.art;
            }
            // A null id returns null.
            return cardId != null && lookup.TryGetValue(cardId, out var art) ? art : null;
        }

        /// <summary>Maps a card id to art, replacing any earlier entry for that id.</summary>
        public void Set(string cardId, Texture2D art)
        {
            // Removing every earlier entry leaves at most one entry per id.
            entries.RemoveAll(e => e.cardId == cardId);
            entries.Add(new Entry { cardId = cardId, art = art });
            lookup = null;
        }
    }
}
