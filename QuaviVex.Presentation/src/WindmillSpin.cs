using UnityEngine;

namespace QuaviVex.Presentation
{
    /// <summary>A windmill head: turns its wheel with the wind and gusts.</summary>
    ///
    /// The wind: a steady component with a slow Perlin gust laid over it, so the speed swells
    /// between about half and one and a half of its rating, and the head follows a slower
    /// wander a few degrees either side. Every windmill carries its own phase, so no two are
    /// in step.
    public sealed class WindmillSpin : MonoBehaviour
    {
        [Tooltip("Degrees a second in a steady wind; the gusts go from about half to one and a half of it.")]
        [SerializeField] float speed = 90f;

        [Tooltip("How far the head swings to follow the wind (degrees either way).")]
        [SerializeField] float headSwing = 6f;

        [SerializeField] Transform head;   // the whole rose (the scene's child of the body)
        [SerializeField] Transform wheel;  // its blade assembly (the child of that)

        Quaternion headRest, wheelRest;
        float angle;
        float seed;

        void Awake()
        {
            // Left unset, these find the pack's own children by name; the authored inspector
            // references win over the guess.
            if (head == null) head = transform.Find("SM_Bld_Windmill_Spin_01");
            if (wheel == null && head != null) wheel = head.Find("SM_Bld_WindmillTop_01");
            if (head != null) headRest = head.localRotation;
            if (wheel != null) wheelRest = wheel.localRotation;
            seed = Random.value * 100f;
        }

        void Update()
        {
            if (wheel == null) return;
            // The seed shifts each windmill along the noise, so neighbouring windmills gust out of
            // step.
            float t = Time.time * 0.12f + seed;
            // A steady wind with the gusts laid over it.
            float wind = 0.5f + Mathf.PerlinNoise(t, 0.37f);
            // Wrapping at 360 keeps the angle small, so float precision holds over a long session.
            angle = (angle + speed * wind * Time.deltaTime) % 360f;
            wheel.localRotation = wheelRest * Quaternion.AngleAxis(angle, Vector3.forward);
            // The noise maps to -1..1 times headSwing. Half the time rate and a different noise
            // row make the head wander slower than the gusts and apart from them.
            if (head != null)
                head.localRotation = headRest
                    * Quaternion.Euler(0f, (Mathf.PerlinNoise(t * 0.5f, 5.1f) * 2f - 1f) * headSwing, 0f);
        }
    }
}
