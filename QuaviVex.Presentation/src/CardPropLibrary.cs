using UnityEngine;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// Card-to-prop mapping, like <see cref="CardArtLibrary"/> maps ids to pictures: when a
    /// prefab is assigned to a card id, the table's miniature uses it instead of the default
    /// blocky model. Open-art by design – models can be replaced independently of code.
    /// </summary>
    [CreateAssetMenu(menuName = "QuaviVex/Card Prop Library")]
    public class CardPropLibrary : ScriptableObject
    {
        [System.Serializable]
        public struct Entry
        {
            public string cardId;
            public GameObject prefab;
            /// <summary>Extra rotation of the model (degrees), e.g. to lay a rifle on its side.</summary>
            [Tooltip("Extra rotation of the model (degrees), e.g. to lay a rifle on its side.")]
            public Vector3 euler;
            /// <summary>Multiplier of the common miniature size.</summary>
            [Tooltip("Multiplier of the common miniature size.")]
            public float size;
            /// <summary>Laid out on the table it stays upright instead of lying on its flattest
            /// side (a cover plate, a gun carriage).</summary>
            [Tooltip("Laid out on the table it stays upright instead of lying on its flattest side (a cover plate, a gun carriage).")]
            public bool standsUp;
        }

        /// <summary>
        /// Array.Empty keeps entries non-null for new assets.
        /// </summary>
        [SerializeField] Entry[] entries = System.Array.Empty<Entry>();
        /// <summary>Shown for cards whose face is hidden (opponents' hands, the deck).</summary>
        [Tooltip("Shown for cards whose face is hidden (opponents' hands, the deck).")]
        [SerializeField] GameObject hiddenPrefab;
        [SerializeField] Vector3 hiddenEuler;

        public GameObject HiddenPrefab => hiddenPrefab;
        public Vector3 HiddenEuler => hiddenEuler;

        /// <summary>
        /// This is a linear scan where the first match wins. Entries without a prefab are skipped,
        /// so their card keeps the default model.
        /// </summary>
        public bool TryGet(string cardId, out Entry entry)
        {
            foreach (var e in entries)
                if (e.cardId == cardId && e.prefab != null) { entry = e; return true; }
            // On a miss, entry is default: no prefab, zero rotation, size 0 and standsUp false.
            entry = default;
            return false;
        }
    }
}
