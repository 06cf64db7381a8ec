/*
 * Animates six cartridge pockets on a loading plate. Pockets, their rounds and their mouths are
 * found by child name on first use. Set records which pockets should hold a round and when each
 * may start filling. Update eases each pocket's fill value between 0 and 1. Refresh turns the fill
 * values into the pocket's height, the mouth's visibility, and the round's position and scale.
 */
using UnityEngine;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// Six cartridge pockets on a loading plate, with the rounds in them.
    /// Rounds slide home one after another when loaded.
    /// </summary>
    public sealed class CartridgeBelt : MonoBehaviour
    {
        /// <summary>
        /// Sizes every per-pocket array. Set treats the first ammo indices as the loaded ones.
        /// </summary>
        public const int Pockets = 6;

        public const float Slot = 0.027f;
        public const float Thickness = 0.004f;
        public const float PocketLength = 0.019f;

        public const float RoundScale = 0.032f;
        /// <summary>
        /// Lifts the point returned by PocketPosition above the pocket's origin.
        /// </summary>
        public const float RoundRadius = 0.00544f;
        public const float RoundLength = 0.0368f;
        /// <summary>
        /// A full fill, 0 to 1, takes about 1/6 s.
        /// </summary>
        private const float FillPerSecond = 6f;

        // A loaded round slides home along the pocket by this much.
        private const float SlideIn = 0.030f;

        // Rounds come one after another, not all at once.
        private const float Stagger = 0.08f;

        private readonly Transform[] pockets = new Transform[Pockets];
        private readonly Transform[] rounds = new Transform[Pockets];
        private readonly Transform[] mouths = new Transform[Pockets];
        private readonly Vector3[] roundRest = new Vector3[Pockets];
        /// <summary>
        /// Shown progress per pocket, 0 empty to 1 full. Only Set's first call and Update change
        /// it.
        /// </summary>
        private readonly float[] fill = new float[Pockets];
        /// <summary>
        /// Time at which a newly loaded pocket may begin filling.
        /// </summary>
        private readonly float[] from = new float[Pockets];
        /// <summary>
        /// Target state per pocket, written by Set.
        /// </summary>
        private readonly bool[] want = new bool[Pockets];
        private bool bound;

        private void Bind()
        {
            for (int i = 0; i < Pockets; i += 1)
            {
                pockets[i] = transform.Find($"Pocket_{i + 1}");
                if (pockets[i] == null)
                {
                    // A missing pocket leaves its entries null, and every later step skips it.
                    continue;
                }
                rounds[i] = pockets[i].Find("Round");
                mouths[i] = pockets[i].Find("Mouth");
                if (rounds[i] != null)
                {
                    // The authored position becomes the seated spot that slide offsets are
                    // measured from.
                    roundRest[i] = rounds[i].localPosition;
                }
            }

            bound = true;
        }

        /// <summary>The first pocket without a round, or -1 if all are full.</summary>
        public int FirstEmpty
        {
            get
            {
                for (int i = 0; i < Pockets; i += 1)
                {
                    // Reads want rather than fill, so a round still sliding in already counts as
                    // present.
                    if (!want[i])
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        /// <summary>Where a round sits in the plate, for the dealer's hand to
        /// move one to.</summary>
        public Vector3 PocketPosition(int i)
        {
            if (!bound)
            {
                Bind();
            }
            // The index must be between 0 and 5. Without a pocket, the plate's own position is
            // used.
            return pockets[i] != null
                ? pockets[i].TransformPoint(new Vector3(0f, RoundRadius, 0f))
                : transform.position;
        }

        public void Set(int ammo, float notBefore)
        {
            // The first call snaps fill straight to the result, with no animation.
            bool first = !bound;
            if (!bound)
            {
                Bind();
            }
            for (int i = 0; i < Pockets; i += 1)
            {
                bool has = i < ammo;
                // Only pockets changing from empty to loaded get a start time. For example, going
                // from 2 to 5 rounds at time 10 with notBefore 0 schedules pockets 2, 3 and 4 at
                // 10.16, 10.24 and 10.32.
                if (has && !want[i] && !first)
                {
                    // Rounds come in one after another.
                    from[i] = Mathf.Max(Time.time, notBefore) + Stagger * i;
                }
                want[i] = has;
                if (first)
                {
                    fill[i] = has ? 1f : 0f;
                }
            }
            // Shows the new state at once instead of waiting for the next frame.
            Refresh();
        }

        private void Update()
        {
            // Does nothing until Set or PocketPosition has bound the children.
            if (!bound)
            {
                return;
            }
            float t = Time.time;
            for (int i = 0; i < Pockets; i += 1)
            {
                // An unloaded pocket aims for 0 straight away. A loaded one waits for its start
                // time.
                float target = want[i] && t >= from[i] ? 1f : 0f;
                fill[i] = Mathf.MoveTowards(fill[i], target, Time.deltaTime * FillPerSecond);
            }
            Refresh();
        }

        private void Refresh()
        {
            for (int i = 0; i < Pockets; i += 1)
            {
                Transform pocket = pockets[i];
                if (pocket == null)
                {
                    continue;
                }
                float f = fill[i];
                // The pocket rises as the round is inserted.
                pocket.localScale = new Vector3(1f, Mathf.Lerp(0.82f, 1f, f), 1f);
                // The pocket's mouth shows only while the pocket is mostly empty.
                if (mouths[i] != null && mouths[i].gameObject.activeSelf != f < 0.5f)
                {
                    mouths[i].gameObject.SetActive(f < 0.5f);
                }
                if (rounds[i] == null)
                {
                    continue;
                }
                // Rounds with a fill of 0.01 or less are hidden.
                bool show = f > 0.01f;
                if (rounds[i].gameObject.activeSelf != show)
                {
                    rounds[i].gameObject.SetActive(show);
                }
                if (show)
                {
                    // While loading, the round stays full size and slides forward from SlideIn
                    // behind its rest spot; at a fill of 0.5 it sits 0.015 behind. While
                    // unloading, it stays in place and shrinks.
                    bool seated = want[i];
                    rounds[i].localPosition = roundRest[i]
                                              - Vector3.forward * (seated ? (1f - f) * SlideIn : 0f);
                    rounds[i].localScale = seated
                        ? Vector3.one * RoundScale
                        : Vector3.one * RoundScale * f;
                }
            }
        }
    }
}
