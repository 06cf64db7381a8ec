using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// The dealer's lives, as a candle that burns down as lives are lost,
    /// with a notch per life and a wax pool spreading at its foot.
    /// </summary>
    public sealed class LifeCandle : MonoBehaviour
    {
        // Wax sits on a low saucer; the stack above it is exact metres.
        public const float SaucerTop = 0.005f;
        public const float BaseHeight = 0.012f;
        public const float PerLife = 0.017f;
        public const float Radius = 0.013f;
        private const float StubHeight = 0.006f;

        // Burning speed, in lives of wax per second.
        private const float BurnPerSecond = 1.6f;

        private Transform wax;
        private Transform wick;
        private Transform flame;
        private Transform pool;
        private Transform notchTemplate;
        private readonly List<Transform> notches = new List<Transform>();
        /// <summary>
        /// A negative life marks the candle as not yet bound; Set binds on its first call.
        /// </summary>
        private int life = -1, max;
        private float shown;
        private float seed;

        private void Bind()
        {
            wax = transform.Find("Wax");
            wick = transform.Find("Wick");
            flame = wick != null ? wick.Find("Flame") : null;
            pool = transform.Find("Pool");
            notchTemplate = transform.Find("Notch");
            seed = UnityEngine.Random.value * 10f;
        }

        /// <summary>Fires the instant a life actually goes out, at the flame.</summary>
        public event Action<Vector3> Snuffed;

        /// <param name="newLife">The lives left.</param>
        /// <param name="newMax">The starting lives; never less than the lives left.</param>
        public void Set(int newLife, int newMax)
        {
            newLife = Mathf.Max(0, newLife);

            // The first call shows the candle at full size with no burn-down and raises no
            // Snuffed.
            if (life < 0)
            {
                Bind();
                shown = newLife; // first fill: stand up already at size
            }
            else if (newLife < life && flame != null)
            {
                // Fires once per call that lowers the life, however many lives went at once. The
                // point sits 0.02 above the flame, scaled by the candle's world height.
                Snuffed?.Invoke(flame.position + Vector3.up * 0.02f * transform.lossyScale.y);
            }
            life = newLife;
            // Max is never below the lives left, so max - shown is never negative once the
            // burn-down settles.
            max = Mathf.Max(newMax, newLife);
            // There is a notch at each life boundary, so max - 1 of them.
            while (notches.Count < max - 1 && notchTemplate != null)
            {
                Transform n = Instantiate(notchTemplate, transform);
                n.name = "Notch_" + (notches.Count + 1);
                notches.Add(n);
            }
            Refresh();
        }

        /// <summary>Full wax per life from one life up; below one life the
        /// candle shrinks to a stub.</summary>
        private static float Height(float lives)
        {
            if (lives >= 1f)
            {
                return BaseHeight + PerLife * lives;
            }
            // Lerp ends at 0.029, which is Height(1) (0.012 + 0.017), so the height is continuous
            // at one life. Half a life gives 0.0175.
            return Mathf.Lerp(StubHeight, 0.029f, lives);
        }

        private void Update()
        {
            if (life < 0)
            {
                return;
            }
            if (!Mathf.Approximately(shown, life))
            {
                // At 1.6 lives per second, one lost life burns down in about 0.63 s.
                shown = Mathf.MoveTowards(shown, life, Time.deltaTime * BurnPerSecond);
            }
            Refresh();
        }

        private void Refresh()
        {
            if (wax == null)
            {
                return;
            }

            float h = Height(shown);
            wax.localScale = new Vector3(1f, h, 1f);
            if (wick != null)
            {
                wick.localPosition = Vector3.up * (SaucerTop + h);
            }

            for (int i = 1; i <= notches.Count; i++)
            {
                Transform n = notches[i - 1];
                // SaucerTop + BaseHeight equals PerLife, so notch i sits exactly where the wax top
                // is with i lives left. Notch 1 is at 0.034.
                n.localPosition = Vector3.up * (PerLife + PerLife * i);
                // The 0.02 margin hides a notch just before the falling wax top reaches it.
                bool shownNotch = i < max && i < shown - 0.02f;
                if (n.gameObject.activeSelf != shownNotch)
                {
                    n.gameObject.SetActive(shownNotch);
                }
            }

            // The pool at the feet: it runs wide as the lives run out.
            if (pool != null)
            {
                float gone = max - shown;
                // The margin keeps the pool hidden while the candle is full.
                bool wet = gone > 0.05f;
                if (pool.gameObject.activeSelf != wet)
                {
                    pool.gameObject.SetActive(wet);
                }
                // With three lives gone the diameter is 0.017 + 0.0075 = 0.0245.
                float d = PerLife + 0.0025f * gone;
                pool.localScale = new Vector3(d, 1f, d);
            }

            // The flame stays lit while a life is left and flickers.
            if (flame != null)
            {
                // After the last life the flame stays lit until the stub burns below 0.35. From
                // one life that takes about 0.4 s.
                bool lit = life > 0 || shown > 0.35f;
                if (flame.gameObject.activeSelf != lit)
                {
                    flame.gameObject.SetActive(lit);
                }
                if (lit)
                {
                    float t = Time.time;
                    // The per-instance seed keeps several candles from flickering in step.
                    float s = 1f + 0.06f * Mathf.Sin(t * 13f + seed);
                    float tall = 1f + 0.14f * (Mathf.PerlinNoise(t * 5f, seed) - 0.5f);
                    flame.localScale = new Vector3(s, tall, s);
                }
            }
        }
    }
}
