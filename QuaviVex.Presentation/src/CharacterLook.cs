using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// Applies a player's cosmetic loadout to a character model at runtime.
    ///
    /// Gear that is part of the body mesh is dropped from it per rig part,
    /// replacement pieces are mounted over the head bone or on other bones,
    /// and the outfit's paint goes on the body and its own loose gear.
    /// </summary>
    public sealed class CharacterLook : MonoBehaviour
    {
        private SkinnedMeshRenderer body;
        private Mesh original;
        private Material originalMaterial;
        private Transform head;
        private Matrix4x4 headBind;

        private readonly List<GameObject> added = new List<GameObject>();
        private readonly List<(GameObject root, CosmeticSlot slot)> ownAttachments =
            new List<(GameObject, CosmeticSlot)>();

        private Loadout lastLook;
        private int lastLevel = 1;
        private List<int> hiddenParts = new List<int>();
        private CosmeticItem shownHat, shownPlume;
        private bool hatOff;

        private static readonly Dictionary<string, Mesh> filteredCache = new Dictionary<string, Mesh>();
        private static MaterialPropertyBlock block;

        public string BaseMesh => original != null ? original.name : null;

        // ---- Attaching -------------------------------------------------------
        public static CharacterLook On(GameObject model)
        {
            // Reuses an existing component so a model never carries two.
            CharacterLook look = model.GetComponent<CharacterLook>();
            return look != null ? look : model.AddComponent<CharacterLook>();
        }

        /// <summary>
        /// Adopt the character SkinnedMeshRenderer, locate its head bone, and
        /// pick up the model's own loose gear.  Returns false for a model with
        /// no character mesh.
        /// </summary>
        private bool Init()
        {
            // Setup runs once per component, and the body found first is kept for later calls.
            if (body != null) return true;

            // Inactive renderers are skipped, and the first mesh named "Character_..." wins.
            foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (smr.sharedMesh != null && smr.sharedMesh.name.StartsWith("Character_"))
                {
                    body = smr;
                    break;
                }
            }
            if (body == null) return false;
            original = body.sharedMesh;
            originalMaterial = body.sharedMaterial;

            Transform[] bones = body.bones;
            Matrix4x4[] binds = original.bindposes;
            for (int i = 0; i < bones.Length && i < binds.Length; i++)
            {
                if (bones[i] != null && bones[i].name == "Head")
                {
                    head = bones[i];
                    headBind = binds[i];
                    break;
                }
            }

            // The model's own loose meshes, matched by name.
            foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>(true))
            {
                string n = mf.name;
                if (!n.Contains("Attach_")) continue;
                // Bandana is checked first, so a name containing both words counts as a bandana.
                if (n.Contains("Bandana"))
                    ownAttachments.Add((mf.gameObject, CosmeticSlot.Neck));
                else if (n.Contains("Holster") || n.Contains("Pouch"))
                    ownAttachments.Add((mf.gameObject, CosmeticSlot.Belt));
            }
            return true;
        }

        // ---- Applying --------------------------------------------------------
        public void Apply(Loadout look, int level)
        {
            CosmeticLibrary lib = CosmeticLibrary.Instance;
            if (lib == null || !Init()) return;
            // Earlier pieces are destroyed first so that reapplying does not stack them.
            foreach (GameObject go in added)
                if (go != null) Destroy(go);
            added.Clear();

            CosmeticLibrary.Rig rig = lib.RigFor(original.name);
            Dictionary<CosmeticSlot, CosmeticItem> shown = new Dictionary<CosmeticSlot, CosmeticItem>();
            foreach (CosmeticSlot slot in Cosmetics.BodySlots)
            {
                // A null loadout counts as a default Loadout.
                CosmeticItem item = (look ?? new Loadout()).Effective(slot, level);
                if (!lib.Supports(original.name, item)) item = Cosmetics.Get(Cosmetics.DefaultId(slot));
                shown[slot] = item;
            }

            // A catalogue hat replaces the model's own one, and the model's own
            // plume goes with it.
            if (!shown[CosmeticSlot.Hat].IsOwn && !shown[CosmeticSlot.Hat].IsNone
                && shown[CosmeticSlot.Plume].IsOwn)
                shown[CosmeticSlot.Plume] = Cosmetics.Get("plume.none");

            // ---- Head gear off the body mesh -----------------------------
            List<int> hidden = new List<int>();
            if (rig != null)
                for (int i = 0; i < rig.parts.Count; i++)
                    if (!shown[rig.parts[i].slot].IsOwn) hidden.Add(i);
            // hidden is ascending, which keeps the cache key stable.
            body.sharedMesh = hidden.Count == 0 ? original : Filtered(rig, hidden);
            lastLook = look;
            lastLevel = level;
            hiddenParts = hidden;
            shownHat = shown[CosmeticSlot.Hat];
            shownPlume = shown[CosmeticSlot.Plume];
            hatOff = false;

            // One material for the body and everything mounted on it.
            CosmeticItem outfitItem = shown[CosmeticSlot.Outfit];
            // ?? binds tighter than ?:, so a missing palette falls back to the original material
            // only on the catalogue branch.
            Material outfit = outfitItem.IsOwn ? originalMaterial : lib.PaletteFor(outfitItem.Asset) ?? originalMaterial;
            body.sharedMaterial = outfit;
            foreach (var own in ownAttachments)
                foreach (MeshRenderer r in own.root.GetComponentsInChildren<MeshRenderer>(true))
                    r.sharedMaterial = outfit;

            // ---- Over the head -------------------------------------------
            foreach (CosmeticSlot slot in new[] { CosmeticSlot.Hat, CosmeticSlot.FacialHair,
                         CosmeticSlot.Eyewear, CosmeticSlot.Plume })
            {
                CosmeticItem item = shown[slot];
                if (item.IsOwn || item.IsNone || head == null) continue;
                CosmeticLibrary.Accessory acc = lib.AccessoryFor(item.Asset);
                if (acc == null || acc.mesh == null) continue;
                // If the accessory's source mesh has no rig, the piece is mounted without crown
                // fitting.
                AddHeadPiece(acc, rig, lib.RigFor(acc.sourceMesh), outfit);
            }

            // ---- Loose gear ------------------------------------------------
            foreach (var own in ownAttachments) own.root.SetActive(shown[own.slot].IsOwn);
            foreach (CosmeticSlot slot in new[] { CosmeticSlot.Neck, CosmeticSlot.Belt })
            {
                CosmeticItem item = shown[slot];
                if (item.IsOwn || item.IsNone) continue;
                // An item may mount two pieces ("prefab+prefab").
                foreach (string key in item.Asset.Split('+'))
                {
                    CosmeticLibrary.Attachment att = lib.AttachmentFor(key);
                    if (att?.prefab != null) Mount(att, outfit);
                }
            }
        }

        // ---- Knocking a hat off ----------------------------------------------
        public bool HatOff => hatOff;

        /// <summary>
        /// Hand the headgear over as its own object, resting at the head.  Gear
        /// that is part of the body mesh is filtered out of it and rebuilt as
        /// loose pieces; mounted catalogue gear is detached.  Returns null when
        /// the player wears no headgear to lose.
        /// </summary>
        public GameObject KnockHatOff()
        {
            CosmeticLibrary lib = CosmeticLibrary.Instance;
            if (lib == null || !Init() || hatOff || head == null) return null;
            CosmeticLibrary.Rig rig = lib.RigFor(original.name);
            // A null shown hat, as before any Apply, counts as gear that is part of the body mesh.
            bool partsGear = shownHat == null || shownHat.IsOwn;
            bool plumeGear = shownPlume == null || shownPlume.IsOwn;
            if (shownHat != null && shownHat.IsNone) return null;

            List<GameObject> pieces = new List<GameObject>();
            if (partsGear)
            {
                if (rig == null) return null;
                List<int> lift = new List<int>();
                for (int i = 0; i < rig.parts.Count; i++)
                {
                    CosmeticSlot s = rig.parts[i].slot;
                    // A plume is lifted with the hat only when it is the model's own, and parts
                    // that are already hidden are skipped.
                    if ((s == CosmeticSlot.Hat || (s == CosmeticSlot.Plume && plumeGear))
                        && !hiddenParts.Contains(i)) lift.Add(i);
                }
                if (!lift.Exists(i => rig.parts[i].slot == CosmeticSlot.Hat)) return null;
                foreach (int i in lift)
                {
                    // The source mesh is this body, so target and source rig are the same and the
                    // fit comes out as the identity.
                    CosmeticLibrary.Accessory acc = lib.accessories.Find(a =>
                        a.slot == rig.parts[i].slot && a.sourceMesh == original.name);
                    if (acc == null || acc.mesh == null) continue;
                    AddHeadPiece(acc, rig, rig, body.sharedMaterial);
                    // AddHeadPiece appends to added. The piece is taken back out so a later Apply
                    // does not destroy it and it belongs to the returned object.
                    pieces.Add(added[added.Count - 1]);
                    added.RemoveAt(added.Count - 1);
                }
                // With no pieces, the body mesh is left as it was.
                if (pieces.Count == 0) return null;
                List<int> hide = new List<int>(hiddenParts);
                hide.AddRange(lift);
                // Sorted so the cache key matches one Apply would build for the same parts.
                hide.Sort();
                body.sharedMesh = Filtered(rig, hide);
            }
            else
            {
                foreach (CosmeticItem item in new[] { shownHat, shownPlume })
                {
                    if (item == null || item.IsOwn || item.IsNone) continue;
                    CosmeticLibrary.Accessory acc = lib.AccessoryFor(item.Asset);
                    GameObject go = acc == null ? null : added.Find(g =>
                        g != null && g.name == "Look_" + acc.key);
                    if (go == null) continue;
                    added.Remove(go);
                    pieces.Add(go);
                }
                if (pieces.Count == 0) return null;
            }

            Bounds b = default;
            bool any = false;
            foreach (GameObject go in pieces)
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                {
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }

            GameObject hat = new GameObject("KnockedHat");
            hat.layer = body.gameObject.layer;
            // The pivot is the centre of all the pieces' renderer bounds, or the head when they
            // have no renderers.
            hat.transform.position = any ? b.center : head.position;
            // World poses are kept, and the pieces stop following the head bone.
            foreach (GameObject go in pieces) go.transform.SetParent(hat.transform, true);
            // A second knock returns null until Apply runs again.
            hatOff = true;
            return hat;
        }

        /// <summary>
        /// Put the headgear back on by applying the last look again.
        /// </summary>
        public void RestoreHat()
        {
            if (!hatOff) return;
            // Apply rebuilds the body mesh and head pieces. The knocked-off object is not touched
            // and stays with the caller.
            Apply(lastLook, lastLevel);
        }

        private void Mount(CosmeticLibrary.Attachment att, Material material)
        {
            Transform parent;
            Vector3 pos;
            Quaternion rot;
            Transform hips = FindBone("Hips");
            switch (att.mount)
            {
                case CosmeticLibrary.Mount.Face:
                    parent = head;
                    if (parent == null) return;
                    pos = head.position;
                    rot = head.rotation;
                    break;
                case CosmeticLibrary.Mount.Thigh:
                {
                    parent = FindBone("UpperLeg_R");
                    Transform shin = FindBone("LowerLeg_R");
                    if (parent == null || shin == null || hips == null) return;
                    Vector3 along = (shin.position - parent.position).normalized;
                    Vector3 toBody = Vector3.ProjectOnPlane(parent.position - hips.position, along).normalized;
                    // The offsets are in figure scale. With Scale 0.5, the piece sits 0.0425 out
                    // from the thigh bone and 0.01 along it.
                    pos = parent.position + toBody * (0.085f * Scale) + along * (0.02f * Scale);
                    rot = Quaternion.LookRotation(along, Vector3.Cross(along, toBody));
                    break;
                }
                default: // Belt: level with the hips, on the left
                {
                    parent = hips;
                    Transform thigh = FindBone("UpperLeg_L");
                    if (parent == null || thigh == null) return;
                    Vector3 outward = thigh.position - hips.position;
                    // The outward vector is flattened, so a tilted pelvis does not tilt the belt
                    // piece.
                    outward.y = 0;
                    Vector3 fwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
                    pos = hips.position + outward.normalized * (0.16f * Scale) + Vector3.up * (0.04f * Scale);
                    // Upright, facing along the hip toward the figure's front.
                    rot = Quaternion.LookRotation(
                        Vector3.Cross(outward.normalized, Vector3.up) * Mathf.Sign(
                            Vector3.Dot(Vector3.Cross(outward.normalized, Vector3.up), fwd) + 0.0001f),
                        Vector3.up);
                    break;
                }
            }
            if (parent == null) return;

            GameObject go = Instantiate(att.prefab, parent, false);
            go.name = "Look_" + att.key;
            go.transform.SetPositionAndRotation(pos, rot);
            // On the figure's own scale, so gear on a shrunk model shrinks with it.
            go.transform.localScale = Vector3.one;
            Vector3 own = go.transform.lossyScale;
            go.transform.localScale =
                new Vector3(Scale / own.x, Scale / own.y, Scale / own.z);

            // Destroy takes effect at the end of the frame, so the colliders are still present for
            // the rest of this one.
            foreach (Collider c in go.GetComponentsInChildren<Collider>()) Destroy(c);
            foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>())
                mr.sharedMaterial = material;
            SetLayer(go);
            added.Add(go);
        }

        /// <summary>
        /// The figure's scale, read off the head bone; 1 without one.
        /// </summary>
        private float Scale => head != null ? head.lossyScale.x : 1f;

        /// <summary>
        /// Mount one catalogue piece under the head bone at the body's bind
        /// pose.  Hats and plumes are seated on the crown, moved from the
        /// source rig's head top to the target's; hats are also widened to the
        /// target's head within limits.
        /// </summary>
        private void AddHeadPiece(CosmeticLibrary.Accessory acc, CosmeticLibrary.Rig target, CosmeticLibrary.Rig source,
                                  Material material)
        {
            Matrix4x4 fit = Matrix4x4.identity;
            if (target != null && source != null)
            {
                if (acc.slot == CosmeticSlot.Hat || acc.slot == CosmeticSlot.Plume)
                {
                    // For example, 0.18 / 0.15 = 1.2 is clamped to 1.12. A source narrower than
                    // 0.01 is not widened.
                    float widen = acc.slot == CosmeticSlot.Hat && source.headWidth > 0.01f
                        ? Mathf.Clamp(target.headWidth / source.headWidth, 0.92f, 1.12f) : 1f;
                    // The steps apply right to left. The source crown drops to the origin, the
                    // piece is scaled about it, then it is lifted to the target crown. For
                    // example, source top 1.7 and target 1.6 with widen 1 lowers the piece by 0.1.
                    fit = Matrix4x4.Translate(new Vector3(0, target.headTop, 0))
                        * Matrix4x4.Scale(Vector3.one * widen)
                        * Matrix4x4.Translate(new Vector3(0, -source.headTop, 0));
                }
            }
            // The head's bind pose carries the piece from mesh space into head-bone space, so a
            // piece modelled against the body mesh lines up in the bind pose.
            Matrix4x4 m = headBind * fit;

            GameObject go = new GameObject("Look_" + acc.key);
            go.transform.SetParent(head, false);
            go.transform.SetLocalPositionAndRotation(m.GetColumn(3), m.rotation);
            // The matrix is split into position, rotation and scale, so any shear in it is lost.
            go.transform.localScale = m.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = acc.mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = body.shadowCastingMode;
            SetLayer(go);
            added.Add(go);
        }

        private void SetLayer(GameObject go)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = body.gameObject.layer;
        }

        private Transform FindBone(string name)
        {
            foreach (Transform t in body.bones)
                if (t != null && t.name == name) return t;
            return null;
        }

        /// <summary>
        /// The body mesh with the given rig parts removed: every triangle that
        /// starts on one of their vertices goes, each submesh keeping the rest.
        /// Results are cached by mesh name and part list.
        /// </summary>
        private Mesh Filtered(CosmeticLibrary.Rig rig, List<int> hiddenParts)
        {
            // The key lists part indices in the order given, so "1,3" and "3,1" are separate
            // entries. Both callers pass ascending lists.
            string key = original.name + ":" + string.Join(",", hiddenParts);
            // A cached mesh that has since been destroyed compares equal to null and is rebuilt.
            if (filteredCache.TryGetValue(key, out Mesh cached) && cached != null)
                return cached;

            HashSet<int> dropped = new HashSet<int>();
            foreach (int i in hiddenParts)
                foreach (int v in rig.parts[i].vertices) dropped.Add(v);

            // The copy keeps the original's name.
            Mesh mesh = Object.Instantiate(original);
            // Instantiate adds a suffix to the name. Resetting it keeps the "Character_" prefix
            // that Init matches.
            mesh.name = original.name;
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                int[] tris = mesh.GetTriangles(sub);
                List<int> kept = new List<int>(tris.Length);
                for (int i = 0; i < tris.Length; i += 3)
                {
                    // Only a triangle's first vertex is tested, so a triangle that reaches a
                    // dropped part through its second or third vertex stays.
                    if (dropped.Contains(tris[i])) continue;
                    kept.Add(tris[i]);
                    kept.Add(tris[i + 1]);
                    kept.Add(tris[i + 2]);
                }
                mesh.SetTriangles(kept, sub);
            }
            // A dropped hat leaves the skull open: cap it.
            if (rig.openSkull)
            {
                foreach (int i in hiddenParts)
                {
                    if (rig.parts[i].slot != CosmeticSlot.Hat) continue;
                    CapSkull(mesh, rig.headTop);
                    break;
                }
            }
            filteredCache[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Close the largest opening near the top of the head with a dome
        /// built from its own rim: a wall from the rim toward the centre and
        /// up, then a fan to a raised centre point.  The new vertices take the
        /// rim's bone weights and the UVs of its most shared rim vertex.
        /// Returns false when no opening of sufficient size is found.
        /// </summary>
        public static bool CapSkull(Mesh mesh, float headTop)
        {
            Vector3[] src = mesh.vertices;
            // Only submesh 0 is searched for the rim and receives the cap.
            int[] tris0 = mesh.GetTriangles(0);
            // Only edges with both ends at or above this height, 0.14 below the head top, are
            // examined, so a rim that dips below it never closes into a loop.
            float cut = headTop - 0.14f;
            // Vertices are unified by position: each stored copy of a position
            // maps to one unique index.
            int[] unique = new int[src.Length];
            List<int> rep = new List<int>(); // representative vertex of each unique position
            {
                var pos2rep = new Dictionary<Vector3Int, int>();
                for (int i = 0; i < src.Length; i++)
                {
                    // Positions are rounded to 1/10000 of a unit, so copies split only by UV or
                    // normal seams share one index and the seam is not taken for an opening.
                    Vector3Int key = Vector3Int.RoundToInt(src[i] * 10000f);
                    if (!pos2rep.TryGetValue(key, out int r))
                    {
                        r = pos2rep.Count;
                        pos2rep[key] = r;
                        rep.Add(i);
                    }
                    unique[i] = r;
                }
            }
            // Packs an unordered pair into one long, with the smaller index in the high 32 bits,
            // so (3,7) and (7,3) both give (3 << 32) | 7.
            long Key(int vertA, int vertB) =>
                vertA < vertB ? ((long)vertA << 32) | (uint)vertB : ((long)vertB << 32) | (uint)vertA;

            // Edge use counts above the cut: a boundary edge belongs to exactly
            // one triangle, and its direction gives the next rim vertex.
            var uses = new Dictionary<long, int>();
            var succ = new List<(int a, int b)>();
            for (int t = 0; t < tris0.Length; t += 3)
                for (int j = 0; j < 3; j++)
                {
                    int a = tris0[t + j], b = tris0[t + (j + 1) % 3];
                    if (src[a].y < cut || src[b].y < cut) continue;
                    int va = unique[a], vb = unique[b];
                    if (va == vb) continue;
                    long k = Key(va, vb);
                    uses[k] = uses.TryGetValue(k, out int c) ? c + 1 : 1;
                    succ.Add((va, vb));
                }
            var nextOf = new Dictionary<int, int>();
            foreach ((int a, int b) in succ)
                if (uses[Key(a, b)] == 1 && !nextOf.ContainsKey(a)) nextOf[a] = b;

            // The longest closed boundary loop is the rim.
            List<int> rim = null;
            float bestLen = 0f;
            var used = new HashSet<int>();
            foreach (int start in nextOf.Keys)
            {
                if (used.Contains(start)) continue;
                List<int> path = new List<int>();
                int v = start;
                while (!used.Contains(v) && nextOf.TryGetValue(v, out int nx))
                {
                    used.Add(v);
                    path.Add(v);
                    v = nx;
                }
                // A walk that ends on a vertex taken by an earlier walk, or at a dead end, is
                // thrown away, but its vertices stay marked as used.
                if (v != start || path.Count < 3) continue;
                float len = 0f;
                for (int i = 0; i < path.Count; i++)
                    len += Vector3.Distance(src[rep[path[i]]], src[rep[path[(i + 1) % path.Count]]]);
                if (len > bestLen) { bestLen = len; rim = path; }
            }
            // With no loop of total length 0.2 or more, the mesh is returned unchanged.
            if (rim == null || bestLen < 0.2f) return false;
            // Each unique index goes back to its first stored copy, whose position, weights and
            // UVs stand for the whole rim point.
            List<int> sorted = rim.ConvertAll(w => rep[w]);

            // Rim centre, mean horizontal radius, and the raised peak.
            Vector3 ctr = Vector3.zero;
            foreach (int i in sorted) ctr += src[i];
            ctr /= sorted.Count;
            float rad = 0f;
            foreach (int i in sorted) rad += Vector3.Distance(new Vector3(src[i].x, ctr.y, src[i].z), ctr);
            rad /= sorted.Count;
            // With a mean radius of 0.1, the peak sits 0.042 above the rim centre and the wall
            // ring 0.030 above the rim, 45% of the way in.
            Vector3 peak = ctr + Vector3.up * rad * 0.42f;

            // The new vertices take the UVs of the rim vertex whose UV is
            // shared by the most rim vertices.
            List<Vector2> uv = new List<Vector2>();
            mesh.GetUVs(0, uv);
            List<Vector2> uv1 = new List<Vector2>();
            mesh.GetUVs(1, uv1);
            int hair = sorted[0];
            int bestCopies = 0;
            foreach (int c in sorted)
            {
                int copies = 0;
                foreach (int o in sorted) if ((uv[c] - uv[o]).sqrMagnitude < 1e-6f) copies++;
                // If two rim vertices tie, the earlier one keeps the UV choice.
                if (copies > bestCopies) { bestCopies = copies; hair = c; }
            }

            List<Vector3> pos = new List<Vector3>(src), nrm = new List<Vector3>();
            mesh.GetNormals(nrm);
            List<Vector4> tan = new List<Vector4>();
            mesh.GetTangents(tan);
            var weights = new List<BoneWeight>(mesh.boneWeights);
            var newTris = new List<int>(tris0);
            // Every triangle gets three new vertices of its own, so each face carries its own flat
            // normal. Tangents and the second UV set are only extended when the mesh has them,
            // which keeps their lengths equal to the vertex count.
            void AddVertex(Vector3 p, BoneWeight w, Vector3 n)
            {
                newTris.Add(pos.Count);
                pos.Add(p); nrm.Add(n);
                if (tan.Count > 0) tan.Add(tan[hair]);
                uv.Add(uv[hair]);
                if (uv1.Count > 0) uv1.Add(uv1[hair]);
                weights.Add(w);
            }
            // The wall's top ring: each rim vertex pulled toward the centre and up.
            Vector3[] wall = new Vector3[sorted.Count];
            for (int i = 0; i < sorted.Count; i++)
                wall[i] = Vector3.Lerp(src[sorted[i]], ctr, 0.45f) + Vector3.up * rad * 0.30f;

            // Two wall triangles per rim edge, and one fan triangle to the peak.
            for (int i = 0; i < sorted.Count; i++)
            {
                int n = (i + 1) % sorted.Count;
                // All three triangles for this rim edge take the bone weights of its first rim
                // vertex, so the cap deforms with the head.
                BoneWeight w = weights[sorted[i]];
                AddTriangle(src[sorted[i]], src[sorted[n]], wall[n], w);
                AddTriangle(src[sorted[i]], wall[n], wall[i], w);
                AddTriangle(wall[i], wall[n], peak, w);
            }
            // Past 65535 vertices the mesh needs 32-bit indices.
            if (pos.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(pos);
            mesh.SetNormals(nrm);
            if (tan.Count > 0) mesh.SetTangents(tan);
            mesh.SetUVs(0, uv);
            if (uv1.Count > 0) mesh.SetUVs(1, uv1);
            mesh.boneWeights = weights.ToArray();
            mesh.SetTriangles(newTris, 0);
            mesh.RecalculateBounds();
            return true;

            void AddTriangle(Vector3 a, Vector3 b, Vector3 c, BoneWeight w)
            {
                Vector3 n = Vector3.Cross(b - a, c - a);
                // The winding is swapped so the face normal always points upward, and the stored
                // normal agrees with the vertex order.
                if (n.y < 0f) { Vector3 t = c; c = b; b = t; n = -n; }
                n.Normalize();
                AddVertex(a, w, n);
                AddVertex(b, w, n);
                AddVertex(c, w, n);
            }
        }

        // ---- Weapon finishes -------------------------------------------------
        /// <summary>
        /// Paint a built gun with its owner's finish.  Per-renderer property
        /// blocks, so no material instance is made and the weapons' materials
        /// stay shared; an unknown key or "blued" restores the default.
        /// </summary>
        public static void ApplyFinish(GameObject gun, string finishKey)
        {
            CosmeticLibrary lib = CosmeticLibrary.Instance;
            if (gun == null || lib == null) return;
            CosmeticLibrary.Finish f = lib.FinishFor(finishKey);
            // A single static block serves every renderer. GetPropertyBlock refills it from each
            // renderer first, so other properties already on that renderer are kept.
            if (block == null) block = new MaterialPropertyBlock();
            foreach (Renderer r in gun.GetComponentsInChildren<Renderer>(true))
            {
                if (f == null || finishKey == "blued")
                {
                    // A null block clears every property override on the renderer, not just the
                    // finish.
                    r.SetPropertyBlock(null);
                    continue;
                }
                r.GetPropertyBlock(block);
                block.SetColor("_BaseColor", f.tint);
                block.SetFloat("_Metallic", f.metallic);
                block.SetFloat("_Smoothness", f.smoothness);
                r.SetPropertyBlock(block);
            }
        }
    }

    /// <summary>
    /// Maps a character id to its prefab and portrait, falling back to a
    /// silhouette prefab for unknown or empty ids.
    /// </summary>
    [CreateAssetMenu(menuName = "QuaviVex/Character Roster")]
    public class CharacterRoster : ScriptableObject
    {
        [System.Serializable]
        public struct Entry
        {
            public string characterId;
            public GameObject prefab;
            [Tooltip("Head-and-shoulders picture for the character choice.")]
            public Texture2D portrait;
        }

        [SerializeField] private GameObject silhouette;
        [SerializeField] private List<Entry> entries = new List<Entry>();

        public GameObject Silhouette => silhouette;

        public Texture2D Portrait(string characterId)
        {
            // Returns the first matching entry, or null when none matches.
            foreach (Entry entry in entries)
                if (entry.characterId == characterId) return entry.portrait;
            return null;
        }

        public void Set(string characterId, GameObject prefab, Texture2D portrait)
        {
            // Every entry with the id is removed and the new one appended, so ids stay unique and
            // the entry moves to the end.
            entries.RemoveAll(delegate (Entry e) { return e.characterId == characterId; });
            entries.Add(new Entry { characterId = characterId, prefab = prefab, portrait = portrait });
        }

        public GameObject Get(string characterId)
        {
            if (string.IsNullOrEmpty(characterId)) return silhouette;
            foreach (Entry entry in entries)
                if (entry.characterId == characterId && entry.prefab != null) return entry.prefab;
            return silhouette;
        }

        /// <summary>
        /// Replaces the character's entry with one that has no portrait.
        /// </summary>
        public void Set(string characterId, GameObject prefab)
        {
            // Any portrait the old entry had is lost.
            entries.RemoveAll(e => e.characterId == characterId);
            entries.Add(new Entry { characterId = characterId, prefab = prefab });
        }

        public void SetSilhouette(GameObject prefab) => silhouette = prefab;
    }
}
