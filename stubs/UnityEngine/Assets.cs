// Stand-in for the Unity engine's animation controllers and asset bundles. Real bundles can't be
// read here: AssetBundle.Build (stand-in only) writes a bundle file naming the objects it holds,
// and LoadFromFile of that file gives those objects. Written from what the kit calls; not Unity's code.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AnimationClip : Object { }

    public class RuntimeAnimatorController : Object
    {
        private readonly AnimationClip[] _clips;

        /// <summary>Stand-in only: a controller that plays these clips.</summary>
        public RuntimeAnimatorController(params AnimationClip[] clips) { _clips = clips; }

        public AnimationClip[] animationClips { get { return (AnimationClip[])_clips.Clone(); } }
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> _overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// <summary>One pair per clip of the base controller: the clip and its override, or null.</summary>
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (AnimationClip clip in runtimeAnimatorController.animationClips)
            {
                AnimationClip o;
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(clip, _overrides.TryGetValue(clip, out o) ? o : null));
            }
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            AnimationClip[] clips = runtimeAnimatorController.animationClips;
            foreach (KeyValuePair<AnimationClip, AnimationClip> kv in overrides.Where(kv => clips.Contains(kv.Key)))
            {
                if (kv.Value == null) { _overrides.Remove(kv.Key); }
                else { _overrides[kv.Key] = kv.Value; }
            }
        }
    }

    public sealed class AssetBundle : Object
    {
        private const string Magic = "AssetBundle (stand-in)";
        private static readonly Dictionary<string, Object[]> _built = new Dictionary<string, Object[]>();
        private static readonly List<AssetBundle> _loaded = new List<AssetBundle>();
        private Object[] _assets;

        /// <summary>Stand-in only: writes a bundle file holding these objects.</summary>
        public static void Build(string path, params Object[] assets)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, new[] { Magic }.Concat(assets.Select(a => a.name)));
            _built[Path.GetFullPath(path)] = assets;
        }

        /// <summary>Null for a file that is no bundle of this engine, and for a bundle already loaded.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path), file = Path.GetFileName(full).ToLowerInvariant();
            Object[] assets;
            string[] lines = File.Exists(full) ? File.ReadAllLines(full) : new string[0];
            if (lines.FirstOrDefault() != Magic || !_built.TryGetValue(full, out assets))
            {
                Debug.LogError("not an asset bundle built here: " + path);
                return null;
            }
            if (_loaded.Any(b => b.name == file))
            {
                Debug.LogError("a bundle named " + file + " is loaded already: " + path);
                return null;
            }
            AssetBundle bundle = new AssetBundle { name = file, _assets = assets.Where(a => lines.Contains(a.name)).ToArray() };
            _loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() { return _loaded.ToArray(); }

        public T LoadAsset<T>(string name) where T : Object
        {
            return _assets.OfType<T>().FirstOrDefault(a => string.Equals(a.name, name, System.StringComparison.OrdinalIgnoreCase));
        }

        public string[] GetAllAssetNames() { return _assets.Select(a => a.name.ToLowerInvariant()).ToArray(); }

        // The kit passes false: the objects loaded from the bundle stay.
        public void Unload(bool unloadAllLoadedObjects)
        {
            _loaded.Remove(this);
            DestroyNow();
        }
    }
}
