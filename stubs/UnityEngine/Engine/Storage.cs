// Stand-in for Unity's engine API (not the real engine): PlayerPrefs (a file in the data folder) and Resources (files beside the program).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>Key/value preferences in QUAVIVEX_DATA/PlayerPrefs.json, loaded on first use and written by Save.</summary>
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.json";
        static readonly object gate = new object();
        static Dictionary<string, object> values;
        static string loadedFrom;

        static string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        static Dictionary<string, object> Values
        {
            get
            {
                string path = FilePath;
                if (values != null && loadedFrom == path) return values;
                values = new Dictionary<string, object>();
                loadedFrom = path;
                try
                {
                    if (File.Exists(path))
                    {
                        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                        foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                        {
                            JsonElement v = p.Value.GetProperty("v");
                            switch (p.Value.GetProperty("t").GetString())
                            {
                                case "i": values[p.Name] = v.GetInt32(); break;
                                case "f": values[p.Name] = v.GetSingle(); break;
                                default: values[p.Name] = v.GetString() ?? ""; break;
                            }
                        }
                    }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + e.Message); }
                return values;
            }
        }

        /// <summary>Drops the cache so the next use reads the file again (EngineLoop.Reset).</summary>
        internal static void Forget() { lock (gate) { values = null; loadedFrom = null; } }

        public static void SetInt(string key, int value) { lock (gate) Values[key] = value; }
        public static void SetFloat(string key, float value) { lock (gate) Values[key] = value; }
        public static void SetString(string key, string value) { lock (gate) Values[key] = value ?? ""; }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) { lock (gate) return Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key, float defaultValue) { lock (gate) return Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue; }
        public static string GetString(string key, string defaultValue) { lock (gate) return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue; }
        public static bool HasKey(string key) { lock (gate) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) Values.Remove(key); }

        /// <summary>Writes all keys to the data folder.</summary>
        public static void Save()
        {
            lock (gate)
            {
                string path = FilePath;
                try
                {
                    using var stream = new MemoryStream();
                    using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                    {
                        w.WriteStartObject();
                        foreach (var kv in Values)
                        {
                            w.WriteStartObject(kv.Key);
                            switch (kv.Value)
                            {
                                case int i: w.WriteString("t", "i"); w.WriteNumber("v", i); break;
                                case float f: w.WriteString("t", "f"); w.WriteNumber("v", float.IsFinite(f) ? f : 0f); break;
                                default: w.WriteString("t", "s"); w.WriteString("v", (string)kv.Value); break;
                            }
                            w.WriteEndObject();
                        }
                        w.WriteEndObject();
                    }
                    string tmp = path + ".tmp";
                    File.WriteAllBytes(tmp, stream.ToArray());
                    File.Move(tmp, path, true);
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not write " + path + ": " + e.Message); }
            }
        }
    }

    /// <summary>Loads assets from the Resources folder beside the program (text, images, sounds, JSON-backed ScriptableObjects).</summary>
    public static class Resources
    {
        static readonly string[] textExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".yml", ".md", ".fnt" };
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        /// <summary>The folder searched: AppContext.BaseDirectory/Resources.</summary>
        public static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Replace('\\', '/').Trim('/');
            lock (cache)
            {
                if (cache.TryGetValue((path, type), out Object hit) && hit) return hit;
                foreach (string file in Candidates(path))
                {
                    Object o = FromFile(file, type);
                    if (o != null) { cache[(path, type)] = o; return o; }
                }
                return null;
            }
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in LoadAll(path, typeof(T))) list.Add((T)o);
            return list.ToArray();
        }

        public static Object[] LoadAll(string path, Type type)
        {
            var r = new List<Object>();
            string dir = Path.Combine(Root, (path ?? "").Replace('\\', '/').Trim('/'));
            if (!Directory.Exists(dir)) return r.ToArray();
            string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string f in files)
            {
                if (f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                string rel = Path.GetRelativePath(Root, f).Replace('\\', '/');
                rel = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
                Object o = Load(rel, type);
                if (o != null && !r.Contains(o)) r.Add(o);
            }
            return r.ToArray();
        }

        /// <summary>Forgets loaded assets (EngineLoop.Reset).</summary>
        internal static void Forget() { lock (cache) cache.Clear(); }

        static IEnumerable<string> Candidates(string path)
        {
            string full = Path.Combine(Root, path);
            string dir = Path.GetDirectoryName(full), name = Path.GetFileName(full);
            if (!Directory.Exists(dir)) yield break;
            var files = new List<string>(Directory.GetFiles(dir));
            files.Sort(StringComparer.Ordinal);
            foreach (string f in files)
            {
                if (!f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) && Path.GetFileNameWithoutExtension(f) == name) yield return f;
            }
        }

        static Object FromFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(file);
            try
            {
                // A ScriptableObject here is filled by reading the .json or .asset file as JSON
                // text through JsonUtility, while Unity builds ScriptableObjects from its own
                // serialized asset data rather than from JSON.
                if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract && (ext == ".json" || ext == ".asset"))
                {
                    ScriptableObject so = ScriptableObject.CreateInstance(type);
                    JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                    so.name = name;
                    return so;
                }
                if (Array.IndexOf(textExtensions, ext) >= 0 && type.IsAssignableFrom(typeof(TextAsset)))
                {
                    return new TextAsset(File.ReadAllBytes(file), name);
                }
                if ((ext == ".png" || ext == ".jpg" || ext == ".jpeg") && (type.IsAssignableFrom(typeof(Texture2D)) || type == typeof(Sprite)))
                {
                    // Only the size is taken from the file, and no pixels are decoded, unlike
                    // Unity, which loads the image's pixels. A PNG gives the width and height from
                    // header bytes 16 to 23. A JPEG, or a file of 24 bytes or fewer, gives 1 by 1.
                    byte[] b = File.ReadAllBytes(file);
                    int w = 1, h = 1;
                    if (b.Length > 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                    {
                        w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
                        h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
                    }
                    var tex = new Texture2D(w, h) { name = name };
                    if (type == typeof(Sprite)) return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
                    return tex;
                }
                if ((ext == ".wav" || ext == ".ogg" || ext == ".mp3") && type.IsAssignableFrom(typeof(AudioClip)))
                {
                    // Ogg and MP3 files are never read: each gives a fixed one-second, mono, 44100
                    // Hz clip, whereas Unity decodes the file's own length and audio.
                    return ext == ".wav" ? Wav(File.ReadAllBytes(file), name) : AudioClip.Create(name, 44100, 1, 44100, false);
                }
            }
            catch (Exception e) { Debug.LogWarning("Resources: could not load " + file + ": " + e.Message); }
            return null;
        }

        /// <summary>
        /// Only the chunk headers are walked. Channels, rate and bit depth come from "fmt ", and
        /// the frame count from the "data" size, so 88200 data bytes at 2 channels and 16 bits give
        /// 88200 / (2 * 2) = 22050 frames. The samples themselves are never handed to the clip,
        /// unlike Unity, whose imported clip holds the file's audio.
        /// </summary>
        static AudioClip Wav(byte[] b, string name)
        {
            int channels = 1, rate = 44100, bits = 16, dataBytes = 0;
            for (int i = 12; i + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, i, 4);
                int size = BitConverter.ToInt32(b, i + 4);
                if (id == "fmt " && i + 24 <= b.Length) { channels = BitConverter.ToInt16(b, i + 10); rate = BitConverter.ToInt32(b, i + 12); bits = BitConverter.ToInt16(b, i + 22); }
                if (id == "data") { dataBytes = Math.Min(size, b.Length - i - 8); break; }
                i += 8 + size + (size & 1);
            }
            int frames = dataBytes / Math.Max(1, channels * Math.Max(1, bits / 8));
            return AudioClip.Create(name, frames, channels, rate, false);
        }
    }
}
