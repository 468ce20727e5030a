using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace AGDKit
{
    /// <summary>Loads asset bundles from the mod's assets folder.</summary>
    public static class Bundles
    {
        /// <summary>
        /// Keyed by the path as passed in, so two spellings of one file get separate entries.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> _loaded = new Dictionary<string, AssetBundle>();

        /// <summary>Load (or reuse) a bundle under Root/assets, and get a handle whose Asset() reads from it.</summary>
        public static BundleRef Load(string relative)
        {
            AssetBundle bundle;
            // A cached bundle that has been unloaded compares equal to null and is loaded again.
            if (!_loaded.TryGetValue(relative, out bundle) || bundle == null)
            {
                string path = Kit.Asset(relative);
                // Failures return a handle with a null bundle, whose Asset() calls all return null
                // without warning.
                if (!File.Exists(path)) { Kit.Warn("missing bundle " + path); return new BundleRef(null); }
                // Unity refuses a second LoadFromFile for a bundle that is already loaded, so an
                // already loaded instance with the same name is reused.
                string want = Path.GetFileName(path).ToLowerInvariant();
                // The file name is lowercased before comparing with the names of loaded bundles.
                bundle = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(x => x.name == want)
                    ?? AssetBundle.LoadFromFile(path);
                if (bundle == null) { Kit.Warn("could not load bundle " + path + " (built with a different Unity version?)"); return new BundleRef(null); }
                // The teardown is registered once, when the first bundle enters an empty cache.
                if (_loaded.Count == 0)
                {
                    Kit.OnShutdown(delegate
                    {
                        // Unload(false) frees the bundle but keeps objects already loaded from it
                        // alive.
                        foreach (AssetBundle b in _loaded.Values) { if (b != null) { b.Unload(false); } }
                        _loaded.Clear();
                    });
                }
                _loaded[relative] = bundle;
            }
            return new BundleRef(bundle);
        }
    }

    /// <summary>Handle to one loaded bundle; every Asset() call pulls an object out of it.</summary>
    public class BundleRef
    {
        public readonly AssetBundle Bundle;
        public BundleRef(AssetBundle b) { Bundle = b; }

        public T Asset<T>(string name) where T : UnityEngine.Object
        {
            if (Bundle == null) { return null; }
            T a = Bundle.LoadAsset<T>(name);
            // On a miss, every asset name in the bundle is listed, so a wrong name can be spotted
            // in the log.
            if (a == null) { Kit.Warn("bundle " + Bundle.name + " has no " + typeof(T).Name + " '" + name + "'. Contains: " + string.Join(", ", Bundle.GetAllAssetNames())); }
            return a;
        }

        /// <summary>Instantiate a prefab and fix its materials for the game's renderer.</summary>
        public GameObject Prefab(string name)
        {
            GameObject src = Asset<GameObject>(name);
            if (src == null) { return null; }
            // The copy is parented under the inactive Templates object, so it stays inactive in
            // the hierarchy and survives scene loads.
            GameObject go = UnityEngine.Object.Instantiate(src, Kit.Templates);
            go.name = name;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so the fixed array has to be
                // assigned back.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) { mats[i] = FixMaterial(mats[i]); }
                r.sharedMaterials = mats;
            }
            return go;
        }

        /// <summary>
        /// Materials with a legacy built-in shader, or with a shader the game cannot use, are rebuilt
        /// as URP/Lit from the properties they carry. Any other material gets the game's own copy of
        /// its shader.
        /// </summary>
        public static Material FixMaterial(Material m)
        {
            if (m == null || m.shader == null) { return m; }
            // Looked up by name to get the game's own shader of that name; null when the game has
            // none.
            Shader cur = Shader.Find(m.shader.name);
            bool legacy = m.shader.name == "Standard" || m.shader.name.StartsWith("Standard (")
                || m.shader.name.StartsWith("Legacy Shaders/") || m.shader.name.StartsWith("Mobile/")
                || m.shader.name.StartsWith("Autodesk");
            // A shader found in the game but not supported on this GPU is rebuilt as well.
            if (!legacy && cur != null && cur.isSupported)
            {
                m.shader = cur;
                return m;
            }
            // The URP property name is tried first, then the built-in one, then a default.
            Color baseCol = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor")
                : (m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white);
            Texture baseTex = m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap")
                : (m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null);
            float metallic = m.HasProperty("_Metallic") ? m.GetFloat("_Metallic") : 0f;
            float smooth = m.HasProperty("_Smoothness") ? m.GetFloat("_Smoothness")
                : (m.HasProperty("_Glossiness") ? m.GetFloat("_Glossiness") : 0.3f);
            // Emission is carried over only when the _EMISSION keyword is on; otherwise it is
            // black.
            Color emis = m.IsKeywordEnabled("_EMISSION") && m.HasProperty("_EmissionColor")
                ? m.GetColor("_EmissionColor") : Color.black;
            Material n = Models.Material(baseCol, null, smooth, metallic, emis, null);
            if (baseTex != null) { n.SetTexture("_BaseMap", baseTex); }
            n.name = m.name + " (URP)";
            Kit.Log("bundle material '" + m.name + "' used " + m.shader.name + " -> converted to URP/Lit");
            return n;
        }

        public AnimationClip Clip(string name) { return Asset<AnimationClip>(name); }
        public Texture2D Texture(string name) { return Asset<Texture2D>(name); }
        public Sprite Sprite(string name) { return Asset<Sprite>(name); }
    }
}
