// Stand-in for the game's mod API (AGD.ModAPI) and its mod loader (AGD.Modding): a mod's context, a
// loopback network in host mode, the round events, mod options and the content registry.
// Written from what the kit and the mod call; not the game's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Core;
using FishNet;
using Player;
using MapEntry = Core.GameDesignData.MapEntry;

namespace AGD.ModAPI
{
    public interface IModPlugin
    {
        void OnLoad(IModContext context);
        void OnUnload();
    }

    public interface IModContext
    {
        string ModId { get; }
        string InstallPath { get; }
        IModNetwork Network { get; }
        IModEvents Events { get; }
    }

    public interface IModNetwork
    {
        bool RegisterClientHandler(string message, Action<ModReader> handler);
        bool RegisterServerHandler(string message, Action<IModPlayer, ModReader> handler);
        void SendToClients(string message, Action<ModWriter> write, bool reliable = true, bool sceneCritical = false);
        void SendToServer(string message, Action<ModWriter> write, bool reliable = true);
    }

    public interface IModEvents
    {
        event Action<RoundEvent> OnRoundEnd;
    }

    public interface IModPlayer
    {
        int ClientId { get; }
    }

    public class RoundEvent { }

    public sealed class ModWriter
    {
        private readonly BinaryWriter _w;

        public ModWriter(Stream s) { _w = new BinaryWriter(s); }

        public void WriteInt(int v) { _w.Write(v); }
        public void WriteFloat(float v) { _w.Write(v); }
        public void WriteString(string v) { _w.Write(v); }
    }

    public sealed class ModReader
    {
        private readonly BinaryReader _r;

        public ModReader(byte[] data) { _r = new BinaryReader(new MemoryStream(data)); }

        public int ReadInt() { return _r.ReadInt32(); }
        public float ReadFloat() { return _r.ReadSingle(); }
        public string ReadString() { return _r.ReadString(); }
    }
}

namespace AGD.Modding
{
    using AGD.ModAPI;

    public sealed class ModContext : IModContext
    {
        public ModContext(string modId, string installPath)
        {
            ModId = modId;
            InstallPath = installPath;
            Network = new LoopbackNetwork();
        }

        public string ModId { get; }
        public string InstallPath { get; }
        public IModNetwork Network { get; }
        public IModEvents Events { get { return ModEvents.Game; } }
    }

    /// <summary>The game's round events, raised by the game for every mod.</summary>
    public sealed class ModEvents : IModEvents
    {
        public static readonly ModEvents Game = new ModEvents();

        public event Action<RoundEvent> OnRoundEnd;

        public void RaiseRoundEnd(RoundEvent e) { OnRoundEnd?.Invoke(e); }
    }

    public sealed class ModPlayer : IModPlayer
    {
        public ModPlayer(int clientId) { ClientId = clientId; }

        public int ClientId { get; }
    }

    /// <summary>The host's network: what goes to the clients reaches this machine's client, what
    /// this machine's client sends reaches the server as the host's own player, and a remote
    /// player's message can be handed in by Receive.</summary>
    public sealed class LoopbackNetwork : IModNetwork
    {
        private readonly Dictionary<string, Action<ModReader>> _client = new Dictionary<string, Action<ModReader>>();
        private readonly Dictionary<string, Action<IModPlayer, ModReader>> _server = new Dictionary<string, Action<IModPlayer, ModReader>>();

        /// <summary>Every message sent to the clients, as the remote players get it.</summary>
        public event Action<string, byte[]> SentToClients;

        public bool RegisterClientHandler(string message, Action<ModReader> handler)
        {
            if (string.IsNullOrEmpty(message) || handler == null) { return false; }
            _client[message] = handler;
            return true;
        }

        public bool RegisterServerHandler(string message, Action<IModPlayer, ModReader> handler)
        {
            if (string.IsNullOrEmpty(message) || handler == null) { return false; }
            _server[message] = handler;
            return true;
        }

        public void SendToClients(string message, Action<ModWriter> write, bool reliable = true, bool sceneCritical = false)
        {
            byte[] data = Write(write);
            SentToClients?.Invoke(message, data);
            Action<ModReader> h;
            if (_client.TryGetValue(message, out h)) { h(new ModReader(data)); }
        }

        public void SendToServer(string message, Action<ModWriter> write, bool reliable = true)
        {
            Receive(new ModPlayer(InstanceFinder.ClientManager.Connection.ClientId), message, write);
        }

        /// <summary>A message from a player reaches the server's handler.</summary>
        public void Receive(IModPlayer from, string message, Action<ModWriter> write)
        {
            byte[] data = Write(write);
            Action<IModPlayer, ModReader> h;
            if (_server.TryGetValue(message, out h)) { h(from, new ModReader(data)); }
        }

        private static byte[] Write(Action<ModWriter> write)
        {
            MemoryStream s = new MemoryStream();
            write(new ModWriter(s));
            return s.ToArray();
        }
    }

    /// <summary>Mod options as the game's options menu keeps them.</summary>
    public static class ModOptions
    {
        private static readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>Goes up on every change.</summary>
        public static int Version { get; private set; }

        public static bool Bool(string modId, string key, bool fallback)
        {
            bool v;
            return bool.TryParse(Raw(modId, key), out v) ? v : fallback;
        }

        public static float Float(string modId, string key, float fallback)
        {
            float v;
            return float.TryParse(Raw(modId, key), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        /// <summary>What the options menu does when a player changes an option.</summary>
        public static void Set(string modId, string key, string value)
        {
            _values[modId + "/" + key] = value;
            Version++;
        }

        private static string Raw(string modId, string key)
        {
            string v;
            return _values.TryGetValue(modId + "/" + key, out v) ? v : null;
        }
    }

    public static class Players
    {
        /// <summary>The game's player object of a mod player, or null.</summary>
        public static PlayerController Pc(IModPlayer player)
        {
            SessionManager sm = SessionManager.Instance;
            return sm?.serverPlayers.FirstOrDefault(p => p != null && p.Owner != null && p.Owner.ClientId == player.ClientId);
        }
    }

    public static class SessionContentRegistry
    {
        /// <summary>Every map of the game, in the same order on every machine.</summary>
        public static MapEntry[] AllMaps { get; set; } = new MapEntry[0];
    }
}
