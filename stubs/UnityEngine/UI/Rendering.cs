// Stand-in for Unity's SRP Core and Universal Render Pipeline packages (UnityEngine.Rendering,
// UnityEngine.Rendering.Universal), not the real packages: plain data holders, nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>Index buffer width of a mesh.</summary>
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    /// <summary>How a renderer casts shadows.</summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }

    /// <summary>A post-processing volume; only keeps its settings.</summary>
    public class Volume : MonoBehaviour
    {
        /// <summary>Applies everywhere rather than inside colliders.</summary>
        public bool isGlobal { get; set; } = true;
        /// <summary>Blend order among volumes.</summary>
        public float priority { get; set; }
        /// <summary>Blend weight 0..1.</summary>
        public float weight { get; set; } = 1f;
        /// <summary>The profile this volume applies.</summary>
        public VolumeProfile sharedProfile { get; set; }
    }

    /// <summary>A set of volume components.</summary>
    public class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a component of type T, its parameters made.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            T c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    /// <summary>Base of the volume settings blocks (Bloom, ColorAdjustments ...).</summary>
    public abstract class VolumeComponent : ScriptableObject
    {
    }

    /// <summary>Non-generic base of a volume parameter.</summary>
    public abstract class VolumeParameter
    {
    }

    /// <summary>A value in a volume component.</summary>
    public class VolumeParameter<T> : VolumeParameter
    {
        /// <summary>The kept value.</summary>
        public virtual T value { get; set; }

        internal VolumeParameter(T value) { this.value = value; }

        /// <summary>Sets the value.</summary>
        public void Override(T x) { value = x; }
    }

    /// <summary>A float parameter.</summary>
    public class FloatParameter : VolumeParameter<float>
    {
        internal FloatParameter(float value) : base(value) { }
    }

    /// <summary>A float parameter held between min and max.</summary>
    public class ClampedFloatParameter : VolumeParameter<float>
    {
        readonly float min, max;
        internal ClampedFloatParameter(float value, float min, float max) : base(value) { this.min = min; this.max = max; }
        /// <summary>The kept value, clamped.</summary>
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }

    /// <summary>A colour parameter.</summary>
    public class ColorParameter : VolumeParameter<Color>
    {
        internal ColorParameter(Color value) : base(value) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>Colour grading block of URP post-processing.</summary>
    public sealed class ColorAdjustments : VolumeComponent
    {
        /// <summary>Exposure in EV.</summary>
        public FloatParameter postExposure = new FloatParameter(0f);
        /// <summary>Contrast -100..100.</summary>
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        /// <summary>Multiplied tint.</summary>
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        /// <summary>Saturation -100..100.</summary>
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    /// <summary>URP's per-camera settings component.</summary>
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        /// <summary>Whether this camera runs post-processing.</summary>
        public bool renderPostProcessing { get; set; }
    }

    /// <summary>URP camera helpers.</summary>
    public static class CameraExtensions
    {
        /// <summary>The camera's UniversalAdditionalCameraData, added when missing.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
