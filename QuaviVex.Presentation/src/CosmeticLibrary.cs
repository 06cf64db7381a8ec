using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;

namespace QuaviVex.Presentation
{
    // The catalogue of accessories, attachments, palettes and finishes
    // that the backend's Catalog names. Holds no rule of its own, only
    // what the server defined and the clothes to wear.
    // Loaded from Resources at play.
    public class CosmeticLibrary : ScriptableObject
    {
        // Which vertices of a model belong to one of its slots.
        [System.Serializable]
        public sealed class Part
        {
            public CosmeticSlot slot;
            public int[] vertices;      // vertex indices from the source pack
        }

        // One skeleton's shape, measured off the model itself, and every
        // part that belongs to it.
        [System.Serializable]
        public sealed class Rig
        {
            public string mesh;         // the model file's name
            public bool female;         // skeleton and torso
            public float headTop;       // the crown, measured off the skin
            public float headWidth;     // across the ears
            public bool openSkull;      // descends, so the scalp needs a cap
            public bool fixedBeard;     // face too flat for the server's chin
            public List<Part> parts = new List<Part>();   // head, hair, beard
        }

        // Items shown on top of the body, from another source pack.
        [System.Serializable]
        public sealed class Accessory
        {
            public string key;          // matches Catalog's asset, e.g. "acc:hat.cowboy"
            public CosmeticSlot slot;
            public Mesh mesh;            // baked at the skeleton's bind pose
            public string sourceMesh;    // whose skinning it inherits
        }

        public enum Mount { Face, Thigh, Hip }

        // Props anchored to the body, each placed like a weapon.
        [System.Serializable]
        public sealed class Attachment
        {
            public string key;          // matches Catalog's asset, e.g. "att:bandana"
            public CosmeticSlot slot;
            public GameObject prefab;
            public Mount mount;
        }

        [System.Serializable]
        public sealed class Palette
        {
            public string key;          // matches Catalog's asset, e.g. "pal:denim"
            public Material material;
        }

        // How a palette sits in the light. The client owns the look of
        // each one; the core only names it.
        [System.Serializable]
        public sealed class Finish
        {
            public string key;          // matches Catalog's asset, e.g. "fin:satin"
            public Color tint = Color.white;
            [Range(0f, 1f)] public float metallic;
            [Range(0f, 1f)] public float smoothness = 0.3f;
        }

        public List<Rig> rigs = new List<Rig>();
        public List<Accessory> accessories = new List<Accessory>();
        public List<Attachment> attachments = new List<Attachment>();
        public List<Palette> palettes = new List<Palette>();
        public List<Finish> finishes = new List<Finish>();

        static CosmeticLibrary instance;
        /// <summary>
        /// Loaded once and cached. If the asset is missing, the field stays null and every access
        /// calls Resources.Load again.
        /// </summary>
        public static CosmeticLibrary Instance
            => instance != null ? instance : instance = Resources.Load<CosmeticLibrary>("Cosmetics/CosmeticLibrary");

        /// <summary>
        /// These lookups scan their list and return the first match, so with a duplicate key or
        /// mesh name the earlier entry wins. An unknown one gives null.
        /// </summary>
        public Rig RigFor(string meshName) => rigs.Find(r => r.mesh == meshName);
        public Accessory AccessoryFor(string key) => accessories.Find(a => a.key == key);
        public Attachment AttachmentFor(string key) => attachments.Find(a => a.key == key);
        /// <summary>
        /// Null both for an unknown key and for an entry that has no material.
        /// </summary>
        public Material PaletteFor(string key) => palettes.Find(p => p.key == key)?.material;
        public Finish FinishFor(string key) => finishes.Find(f => f.key == key);

        // Not every item suits every body the game offers: a beard needs
        // a chin to rest on, and the female models and the flat-faced
        // ones have none. The server counts what is logically allowed;
        // here is what can actually be worn.
        // `meshName` is the model file, e.g. "Characters_Male - Mesh".
        public bool Supports(string meshName, CosmeticItem item)
        {
            // A null item can never be worn.
            if (item == null) return false;
            // Only face hair with IsOwn false is checked here; every other item passes whatever
            // the model.
            if (item.Slot == CosmeticSlot.FacialHair && !item.IsOwn)
            {
                var body = RigFor(meshName);
                // A model with no rig entry is not restricted.
                if (body == null) return true;
                // A fixed-beard rig refuses even the empty choice, so no face-hair item passes on
                // it.
                if (body.fixedBeard) return false;
                // Female rigs take only the empty choice; male rigs take any beard.
                return item.IsNone || !body.female;
            }
            return true;
        }
    }
}
