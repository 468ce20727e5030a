using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using UnityEngine;

namespace AGDKit
{
    /// <summary>
    /// Shared mod plumbing: install/persistent paths, game data queries, item-name lookup and logging.
    /// Kit.Init(context) sets it up.
    /// </summary>
    public static class Kit
    {
        public static AGD.ModAPI.IModContext Context { get; private set; }
        public static string ModId { get; private set; }

        /// <summary>Install directory of the mod.</summary>
        public static string Root { get; private set; }

        /// <summary>Persistent per-profile data directory for this mod.</summary>
        public static string DataDir { get; private set; }

        public static void Init(AGD.ModAPI.IModContext context)
        {
            Context = context;
            ModId = context.ModId;
            Root = context.InstallPath;
            // persistentDataPath/ModData/<ModId>. CreateDirectory does nothing when the folder
            // already exists.
            DataDir = System.IO.Path.Combine(System.IO.Path.Combine(Application.persistentDataPath, "ModData"), ModId);
            System.IO.Directory.CreateDirectory(DataDir);
            // Actions registered before this Init are dropped without being run.
            _cleanup.Clear();
        }

        // --- lifecycle: registered teardown actions, run in reverse order by Shutdown ---

        private static readonly List<Action> _cleanup = new List<Action>();
        private static GameObject _host;

        public static void Shutdown()
        {
            // Run newest first, each inside its own try, so one failing action does not stop the
            // others.
            for (int i = _cleanup.Count - 1; i >= 0; i--)
            {
                try { _cleanup[i](); }
                catch (Exception e) { Error("cleanup: " + e); }
            }
            _cleanup.Clear();
            // Destroying the host also removes every script added to it and the Templates objects
            // under it.
            if (_host != null) { UnityEngine.Object.Destroy(_host); }
            _host = null;
        }

        public static void OnShutdown(Action a) { _cleanup.Add(a); }

        /// <summary>Path under the install's assets folder.</summary>
        public static string Asset(string relative)
        {
            // Forward slashes become the platform separator. For example, "sounds/deal.wav"
            // becomes Root/assets/sounds/deal.wav.
            return System.IO.Path.Combine(System.IO.Path.Combine(Root, "assets"),
                relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
        }

        /// <summary>Persistent host GameObject for the mod's runtime scripts (survives scene loads).</summary>
        public static GameObject Host
        {
            get
            {
                // Created on first use and again after Shutdown or a destroy. Its name includes
                // ModId, so each mod gets its own host.
                if (_host == null)
                {
                    _host = new GameObject("AGDKit_" + ModId);
                    UnityEngine.Object.DontDestroyOnLoad(_host);
                }
                return _host;
            }
        }

        /// <summary>Inactive staging parent under the host, so built templates survive every scene change.</summary>
        public static Transform Templates
        {
            get
            {
                Transform t = Host.transform.Find("Templates");
                if (t == null)
                {
                    GameObject go = new GameObject("Templates");
                    // The object is deactivated before it is parented, so nothing under it is ever
                    // active.
                    go.SetActive(false);
                    go.transform.SetParent(Host.transform, false);
                    t = go.transform;
                }
                return t;
            }
        }

        /// <summary>The game's singleton design data (items, perks, tags).</summary>
        public static Core.GameDesignData Design
        {
            get { return DisputeLib.GameSingleton.GameDesignData; }
        }

        public static Items.Item FindItem(string name)
        {
            // A linear scan on every call. The first item with the exact name wins; otherwise the
            // result is null.
            return Design.itemList.FirstOrDefault(i => i != null && i.name == name);
        }

        public static Game.Perk FindPerk(string name)
        {
            return Design.perks.FirstOrDefault(p => p != null && p.name == name);
        }

        public static Game.ItemTag Tag(string name)
        {
            return Design.itemTagList.FirstOrDefault(t => t != null && t.name == name);
        }

        public static void Log(string msg) { Debug.Log("[" + ModId + "] " + msg); }
        public static void Warn(string msg) { Debug.LogWarning("[" + ModId + "] " + msg); }
        public static void Error(string msg) { Debug.LogError("[" + ModId + "] " + msg); }

        public static void Try(string what, Action fn)
        {
            // The exception is logged and swallowed, so callers go on running after a failure.
            try { fn(); }
            catch (Exception e) { Error(what + " failed: " + e); }
        }
    }
}
