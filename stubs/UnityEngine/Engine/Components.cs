// Stand-in for Unity's engine API (not the real engine): cameras, lights, renderers, colliders and physics queries.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>A camera; ScreenPointToRay/WorldToViewportPoint use a real perspective projection.</summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        /// <summary>First enabled camera tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in Runtime.FindAll<Camera>(FindObjectsInactive.Exclude))
                {
                    if (!c.enabled) continue;
                    if (c.gameObject.CompareTag("MainCamera")) return c;
                    if (first == null) first = c;
                }
                // When no enabled camera is tagged MainCamera, this stub falls back to the first
                // enabled camera, unlike Unity, which returns null.
                return first;
            }
        }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; depth = other.depth;
            targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Ray from the near plane through a pixel (x right, y up from the bottom-left corner).</summary>
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / pixelWidth, p.y / pixelHeight, 0f));

        public Ray ViewportPointToRay(Vector3 v)
        {
            Transform t = transform;
            float nx = v.x * 2f - 1f, ny = v.y * 2f - 1f;
            Vector3 local = new Vector3(nx * TanHalf * aspect, ny * TanHalf, 1f);
            Vector3 dir = (t.rotation * local).normalized;
            return new Ray(t.position + t.rotation * (local * nearClipPlane), dir);
        }

        /// <summary>Viewport point (0..1 across the view) of a world point; z is the distance along the view axis.</summary>
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (world - t.position);
            float z = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(local.x / (z * TanHalf * aspect) * 0.5f + 0.5f, local.y / (z * TanHalf) * 0.5f + 0.5f, local.z);
        }
    }

    /// <summary>Kind of light.</summary>
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    /// <summary>Shadow mode of a light.</summary>
    public enum LightShadows { None = 0 }

    /// <summary>A light (values kept, nothing lit).</summary>
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
    }

    /// <summary>Base of renderers; bounds is the world box of the mesh.</summary>
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }

        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (dest == null) return; dest.bag = block != null ? block.bag.Copy() : new PropertyBag(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties == null ? null : new MaterialPropertyBlock { bag = properties.bag.Copy() }; }

        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh;
                return m == null ? new Bounds(transform.position, Vector3.zero) : Physics.WorldBox(transform, m.bounds.center, m.bounds.size);
            }
        }
    }

    /// <summary>Draws the MeshFilter's mesh (not really).</summary>
    public class MeshRenderer : Renderer { }

    /// <summary>Holds the mesh of a MeshRenderer.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A skinned mesh with bones; BakeMesh copies the mesh as it stands.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];

        internal override Mesh BoundsMesh => sharedMesh;

        /// <summary>
        /// The useScale argument and the bones are ignored, so this stub copies the shared mesh as
        /// authored, unlike Unity, which bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || sharedMesh == null) return;
            var copy = (Mesh)sharedMesh.CloneObject();
            mesh.Clear();
            mesh.vertices = copy.vertices;
            mesh.normals = copy.normals;
            mesh.tangents = copy.tangents;
            mesh.uv = copy.uv;
            mesh.subMeshCount = copy.subMeshCount;
            for (int i = 0; i < copy.subMeshCount; i++) mesh.SetTriangles(copy.GetTriangles(i), i);
            mesh.bounds = copy.bounds;
        }
    }

    /// <summary>Base of colliders; Physics queries test their world boxes.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// With Oriented false, as on sphere and capsule colliders, this stub hit-tests the
        /// axis-aligned world box around the shape, unlike Unity, which tests the actual sphere or
        /// capsule.
        /// </summary>
        internal virtual bool Oriented => false;
        public Bounds bounds => Physics.WorldBox(transform, LocalBox.center, LocalBox.size);
    }

    /// <summary>Box collider (center, size in local space).</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
        internal override bool Oriented => true;
    }

    /// <summary>Sphere collider.</summary>
    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * (radius * 2f));
    }

    /// <summary>Capsule collider (direction 0=x, 1=y, 2=z).</summary>
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBox
        {
            get
            {
                Vector3 s = Vector3.one * (radius * 2f);
                s[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, s);
            }
        }
    }

    /// <summary>Mesh collider (its mesh's box).</summary>
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// This stub tests the mesh's bounding box rather than its triangles, unlike a Unity
        /// MeshCollider.
        /// </summary>
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        internal override bool Oriented => true;
    }

    /// <summary>Whether queries hit triggers.</summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    /// <summary>Result of a raycast.</summary>
    public struct RaycastHit
    {
        internal Collider hitCollider;

        public Collider collider => hitCollider;
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    /// <summary>Physics queries against the colliders of active objects (boxes; other shapes by their bounds).</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3 e = size * 0.5f;
            Bounds b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                b.Encapsulate(m.MultiplyPoint3x4(corner));
            }
            return b;
        }

        static bool Usable(Collider c, int mask)
        {
            if (!c.enabled || c.destroyed || !c.gameObject.activeInHierarchy) return false;
            if ((mask & (1 << c.gameObject.layer)) == 0) return false;
            return true;
        }

        internal static bool HitCollider(Collider c, Ray ray, float maxDistance, ref RaycastHit hit)
        {
            float dist;
            Vector3 point;
            if (c.Oriented)
            {
                Matrix4x4 inv = c.transform.worldToLocalMatrix;
                Vector3 lo = inv.MultiplyPoint3x4(ray.origin), ld = inv.MultiplyVector(ray.direction);
                if (ld.sqrMagnitude < 1e-20f) return false;
                Bounds lb = c.LocalBox;
                // slab test in the collider's local space, then the hit point back to world space
                Ray local = new Ray(lo, ld);
                if (lb.Contains(lo) || !lb.IntersectRay(local, out float localDist)) return false;
                Vector3 localPoint = lo + ld.normalized * localDist;
                point = c.transform.localToWorldMatrix.MultiplyPoint3x4(localPoint);
                dist = Vector3.Distance(ray.origin, point);
            }
            else
            {
                if (c.bounds.Contains(ray.origin) || !c.bounds.IntersectRay(ray, out dist)) return false;
                point = ray.GetPoint(dist);
            }
            if (dist > maxDistance) return false;
            hit.hitCollider = c;
            hit.point = point;
            hit.distance = dist;
            return true;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        /// <summary>Nearest hit along the ray.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-20f) return false;
            RaycastHit[] all = RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
            if (all.Length == 0) return false;
            hitInfo = all[0];
            return true;
        }

        /// <summary>All hits along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            // The queryTriggerInteraction argument is never read here and colliders carry no
            // trigger flag, unlike Unity, where that argument decides whether triggers are hit.
            foreach (Collider c in Runtime.FindAll<Collider>(FindObjectsInactive.Exclude))
            {
                if (!Usable(c, layerMask)) continue;
                RaycastHit h = default;
                if (HitCollider(c, ray, maxDistance, ref h)) hits.Add(h);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        /// <summary>Whether a capsule (segment start-end, of the given radius) touches any collider box.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Runtime.FindAll<Collider>(FindObjectsInactive.Exclude))
            {
                if (!Usable(c, layerMask)) continue;
                Bounds b = c.bounds;
                // This stub samples 17 evenly spaced points on the segment against each collider's
                // world box, unlike Unity, which tests the exact capsule against the collider's
                // real shape.
                for (int i = 0; i <= 16; i++)
                {
                    if (b.SqrDistance(Vector3.Lerp(start, end, i / 16f)) <= radius * radius) return true;
                }
            }
            return false;
        }
    }

    /// <summary>Builds CreatePrimitive objects.</summary>
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;

        static Mesh MeshFor(PrimitiveType type)
        {
            lock (meshes)
            {
                if (meshes.TryGetValue(type, out Mesh m) && !m.destroyed) return m;
                // Every primitive gets an eight-corner box mesh sized per type here, unlike Unity,
                // whose sphere, capsule and cylinder meshes are rounded.
                Vector3 size = type switch
                {
                    PrimitiveType.Cube => Vector3.one,
                    PrimitiveType.Sphere => Vector3.one,
                    PrimitiveType.Capsule => new Vector3(1f, 2f, 1f),
                    PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                    PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                    _ => new Vector3(1f, 1f, 0f)
                };
                Vector3 e = size * 0.5f;
                var verts = new List<Vector3>();
                for (int i = 0; i < 8; i++) verts.Add(new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                m = new Mesh { name = type.ToString() };
                m.SetVertices(verts);
                m.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
                meshes[type] = m;
                return m;
            }
        }

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = MeshFor(type); break;
            }
            return go;
        }
    }
}
