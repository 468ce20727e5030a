using System;
using System.Linq;
using AGD.Modding;
using Core;
using DisputeLib;
using TMPro;
using UnityEngine;

namespace LanlaVex.Tests
{
    /// <summary>The stand-in game hosting a match with the mod loaded as the game loads it: the host
    /// (client 0), Ada (client 1, a Steam id) and Bo (client 2, no Steam id), maps "Map0".."MapN".</summary>
    internal sealed class Match : IDisposable
    {
        public const ulong AdaSteam = 0x0110000180000001;   // the low word's top bit is set
        public readonly SessionManager Session;
        public readonly LoopbackNetwork Net;
        public readonly Plugin Plugin = new Plugin();
        public readonly Logs Logs = new Logs();
        public DisputeManager Dm;

        public Match(int maps = 4, bool start = true)
        {
            // Options back to their defaults: an unreadable value reads as the default.
            ModOptions.Set("LanlaVex", "enabled", "");
            ModOptions.Set("LanlaVex", "vote_seconds", "");
            Session = SessionManager.Host("Host", "local");
            for (int i = 0; i < maps; i++) { Session.AddMap("Map" + i, "scene" + i + "a", "scene" + i + "b"); }
            Session.Join(1, "Ada", AdaSteam.ToString());
            Session.Join(2, "Bo", "none");
            ModContext context = new ModContext("LanlaVex", AppContext.BaseDirectory);
            Net = (LoopbackNetwork)context.Network;
            Plugin.OnLoad(context);
            if (start) { Start(); }
        }

        public void Start()
        {
            Dm = DisputeManager.StartMatch();
            Engine.Frame();
        }

        public void Round(bool won = false) { Dm.EndRound(won); }

        /// <summary>A remote player's vote as its client sends it.</summary>
        public void Remote(int clientId, int choice)
        {
            Net.Receive(new ModPlayer(clientId), "vote", w => { w.WriteInt(VoteServer.Serial); w.WriteInt(choice); });
        }

        public static GameObject Hud { get { return GameObject.Find("MapVoteHud"); } }

        public static RectTransform Card(int index)
        {
            return Hud.GetComponentsInChildren<RectTransform>().First(r => r.name == "Card" + index);
        }

        /// <summary>The texts shown under an object, in the overlay's order.</summary>
        public static string[] Texts(Component under)
        {
            return under.gameObject.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
        }

        public void Dispose()
        {
            Plugin.OnUnload();
            if (Dm != null) { UnityEngine.Object.Destroy(Dm.gameObject); }
            foreach (Player.PlayerController p in Session.serverPlayers) { UnityEngine.Object.Destroy(p.gameObject); }
            Engine.Frame();
            Logs.Dispose();
        }
    }
}
