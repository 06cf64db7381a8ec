using UnityEngine;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// When a watcher reacts, something in the saloon is seen to move on its own, with a sound.
    ///
    /// Visual: the chandelier swings, a bottle on the back bar rattles, the room's lights are snuffed,
    /// or an empty chair rocks as though someone just got up. Sound: creak, glass, a slat of air.
    ///
    /// HEARS: emotes.Haunted, which carries the kind of haunting to play.
    /// </summary>
    public class Poltergeist : MonoBehaviour
    {
        [SerializeField] private EmoteDirector emotes;
        [SerializeField] private TableView table;
        [SerializeField] private SaloonLife saloon;
        [SerializeField] private Transform chandelier;
        [SerializeField] private Transform shelfBottles;
        [SerializeField] private Transform[] chairs;
        [Range(0f, 1f)][SerializeField] private float volume = 0.55f;

        /// <summary>
        /// Every clip is mono at this sample rate and is built once in Awake, so no audio asset is
        /// needed.
        /// </summary>
        private const int Rate = 44100;

        private AudioSource source;
        private AudioClip creak, clink, whoosh;
        private bool swinging;

        private void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // A spatial blend of 0 is fully 2D, so the sound is as loud wherever the listener
            // stands.
            source.spatialBlend = 0f;
            creak = MakeCreak();
            clink = MakeClink();
            whoosh = MakeWhoosh();
        }

        private void OnEnable()
        {
            if (emotes != null) emotes.Haunted += OnHaunted;
        }

        private void OnDisable()
        {
            if (emotes != null) emotes.Haunted -= OnHaunted;
        }

        /// <summary>
        /// Only the kind selects the effect; the ghost argument is ignored.
        /// </summary>
        private void OnHaunted(int ghost, int kind) => Haunt(kind);

        /// <summary>
        /// Do the thing. The kind comes from the watcher (EmoteDirector); an unknown kind does nothing.
        /// </summary>
        public void Haunt(int kind)
        {
            switch (kind)
            {
                case 0: // the chandelier
                    // A second Swing mid-swing would record the swung pose as its rest pose, so
                    // only one runs at a time. The sound plays either way.
                    if (chandelier != null && !swinging) StartCoroutine(Swing());
                    Play(creak, 0.8f);
                    break;
                case 1: // the shelf
                    if (shelfBottles != null && shelfBottles.childCount > 0)
                        StartCoroutine(Rattle(shelfBottles.GetChild(Random.Range(0, shelfBottles.childCount))));
                    Play(clink, 1f);
                    break;
                case 2: // the lights
                    if (saloon != null) saloon.Snuff(1.6f);
                    Play(whoosh, 0.9f);
                    break;
                case 3: // a chair rocks itself
                    var chair = EmptyChair();
                    if (chair != null) StartCoroutine(Rock(chair));
                    Play(creak, 1.15f);
                    break;
            }
        }

        private void Play(AudioClip clip, float pitch)
        {
            if (clip == null) return;
            // ±5% jitter keeps repeats from sounding identical. For example, the creak at 0.8
            // plays between 0.76 and 0.84.
            source.pitch = pitch * Random.Range(0.95f, 1.05f);
            source.PlayOneShot(clip, volume);
        }

        /// <summary>
        /// A seat nobody at the table is using, or null if there is none.
        /// </summary>
        private Transform EmptyChair()
        {
            var empty = new System.Collections.Generic.List<Transform>();
            foreach (var c in chairs)
            {
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                bool occupied = false;
                if (table != null && table.View != null)
                {
                    var name = c.name;
                    // The seat number is the text after the six-character "Chair_" prefix, so
                    // "Chair_3" is seat 3. A chair whose name does not match always counts as
                    // empty.
                    if (name.StartsWith("Chair_") && int.TryParse(name.Substring(6), out int seat))
                        for (int i = 0; i < table.View.Players.Count; i++)
                            if (table.SeatOf(i) == seat) { occupied = true; break; }
                }
                if (!occupied) empty.Add(c);
            }
            // The integer Random.Range excludes its upper bound, so the index stays within the
            // list.
            return empty.Count > 0 ? empty[Random.Range(0, empty.Count)] : null;
        }

        /// <summary>
        /// The fixture swings from a pivot above it rather than about its own origin.
        /// </summary>
        private System.Collections.IEnumerator Swing()
        {
            swinging = true;
            var rest = chandelier.position;
            var restRot = chandelier.rotation;
            // The pivot is the top of its renderers, measured rather than read off the transform.
            float top = rest.y;
            // Starting from rest.y keeps the pivot at or above the origin when there are no
            // renderers.
            foreach (var r in chandelier.GetComponentsInChildren<Renderer>()) top = Mathf.Max(top, r.bounds.max.y);
            var pivot = new Vector3(rest.x, top, rest.z);
            var axis = (Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.right);
            for (float t = 0f; t < 4f; t += Time.deltaTime)
            {
                // The swing peaks near 2.2° and has a period of about 2.4 s. By t = 4 the decay
                // factor is e^-3.6 ≈ 0.027, so the snap back to rest is not seen.
                float angle = 4f * 0.55f * Mathf.Exp(-t * 0.9f) * Mathf.Sin(t * 2.6f);
                var rot = Quaternion.AngleAxis(angle, axis);
                chandelier.SetPositionAndRotation(pivot + rot * (rest - pivot), rot * restRot);
                yield return null;
            }
            // Restoring the saved pose exactly keeps per-frame error from building up over
            // repeated hauntings.
            chandelier.SetPositionAndRotation(rest, restRot);
            swinging = false;
        }

        private static System.Collections.IEnumerator Rattle(Transform bottle)
        {
            var rest = bottle.localRotation;
            for (float t = 0f; t < 1.1f; t += Time.deltaTime)
            {
                // The tilt fades linearly from 9° to 0 over 1.1 s while shaking at about 6 Hz.
                float a = 9f * (1f - t / 1.1f) * Mathf.Sin(t * 38f);
                bottle.localRotation = rest * Quaternion.Euler(a, 0f, a * 0.6f);
                yield return null;
            }
            bottle.localRotation = rest;
        }

        private static System.Collections.IEnumerator Rock(Transform chair)
        {
            var rest = chair.localRotation;
            for (float t = 0f; t < 2.4f; t += Time.deltaTime)
            {
                // Abs keeps the tilt on one side, so the chair tips back and settles rather than
                // swinging through upright.
                float a = 7f * Mathf.Exp(-t * 1.1f) * Mathf.Abs(Mathf.Sin(t * 3.4f));
                chair.localRotation = rest * Quaternion.Euler(-a, 0f, 0f);
                yield return null;
            }
            chair.localRotation = rest;
        }

        private static AudioClip Clip(string name, float seconds, System.Func<float, float> wave)
        {
            // For example, 0.9 s gives 39690 samples.
            int n = Mathf.CeilToInt(seconds * Rate);
            var d = new float[n];
            // Clamping keeps summed partials inside the ±1 range a float clip holds.
            for (int i = 0; i < n; i++) d[i] = Mathf.Clamp(wave(i / (float)Rate), -1f, 1f);
            var c = AudioClip.Create(name, n, 1, Rate, false);
            c.SetData(d, 0);
            return c;
        }

        private static AudioClip MakeCreak()
        {
            // A fixed seed makes the clip the same every run. The phase and generator state carry
            // over between calls, so the wave must be sampled in order from the first sample, as
            // Clip does.
            var rng = new System.Random(11);
            float phase = 0f;
            return Clip("haunt_creak", 0.9f, t =>
            {
                // A wood-creak glide: a wavering saw drone with stick-slip steps and a little noise.
                float f = 140f + 60f * Mathf.Sin(t * 5.5f) + 30f * t;
                // Accumulating phase instead of computing f·t lets the pitch glide without jumps
                // in the waveform.
                phase += f / Rate;
                float drone = phase % 1f * 2f - 1f; // saw, not sine
                float step = Mathf.PerlinNoise(t * 60f, 3f) > 0.45f ? 1f : 0.25f;
                // Fades in over about 83 ms and out over the last 0.25 s, so the clip starts and
                // ends silent.
                float env = Mathf.Clamp01(t * 12f) * Mathf.Clamp01((0.9f - t) * 4f);
                float fric = (float)rng.NextDouble() * 2f - 1f;
                return (drone * 0.35f + fric * 0.05f) * step * env;
            });
        }

        /// <summary>A glass being knocked: two partials, struck five times with fast decay.</summary>
        private static AudioClip MakeClink()
        {
            var hits = new[] { 0f, 0.09f, 0.21f, 0.36f, 0.55f };
            return Clip("haunt_clink", 0.9f, t =>
            {
                float s = 0f;
                for (int h = 0; h < hits.Length; h++)
                {
                    float dt = t - hits[h];
                    if (dt < 0f) continue;
                    // Each knock is 15% quieter than the first: from 0.45 down to 0.18 for the
                    // fifth.
                    float env = 0.45f * (1f - h * 0.15f) * Mathf.Exp(-dt * 28f);
                    s += env * (Mathf.Sin(14765.486f * dt) + 0.5f * Mathf.Sin(23373.45f * dt));
                }
                return s * 0.6f;
            });
        }

        /// <summary>A slat of air crossing the room, then it is gone.</summary>
        private static AudioClip MakeWhoosh()
        {
            var rng = new System.Random(5);
            float lp = 0f;
            return Clip("haunt_whoosh", 1.3f, t =>
            {
                float w = (float)rng.NextDouble() * 2f - 1f;
                // One-pole low-pass: each sample moves 6% of the way toward the new noise value.
                lp += (w - lp) * 0.06f; // low-passed far enough that it reads as moving air, not hiss
                // The squared sine is zero at both ends and peaks at 0.65 s.
                float env = Mathf.Sin(Mathf.Clamp01(t / 1.3f) * Mathf.PI);
                return lp * 2.2f * env * env;
            });
        }
    }
}
