// Stand-in for the game the mod runs in: its design data, its session (maps and players), the
// match's DisputeManager with its round state machine, and the game's own pick of the next map.
// The members marked stand-in only are what the game does by itself and the host example and
// the tests drive by hand. Written from what the kit and the mod call; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using AGD.ModAPI;
using AGD.Modding;
using Core;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Player;
using UnityEngine;
using UnityEngine.Localization;
using Util;
using MapEntry = Core.GameDesignData.MapEntry;

namespace Items
{
    public class Item : UnityEngine.Object
    {
        public AnimatorOverrideController OverrideController;
    }
}

namespace Game
{
    public class Perk : UnityEngine.Object { }

    public class ItemTag : UnityEngine.Object { }
}

namespace Core
{
    public class GameDesignData
    {
        public List<Items.Item> itemList = new List<Items.Item>();
        public List<Game.Perk> perks = new List<Game.Perk>();
        public List<Game.ItemTag> itemTagList = new List<Game.ItemTag>();

        public class MapEntry
        {
            public int mapId;
            public string[] scenes;
            public LocalizedString levelTitle;
            public string TitleFallback;
            public Sprite icon;

            public int GetMapId() { return mapId; }
        }
    }

    public class SessionManager
    {
        public static SessionManager Instance { get; private set; }

        /// <summary>The maps of this session's lobby.</summary>
        public List<MapEntry> AvailableMaps = new List<MapEntry>();
        public List<PlayerController> serverPlayers = new List<PlayerController>();

        /// <summary>Stand-in only: this machine hosts a session; its own player is client 0.</summary>
        public static SessionManager Host(string name, string address)
        {
            Instance = new SessionManager();
            SessionContentRegistry.AllMaps = new MapEntry[0];
            InstanceFinder.IsServerStarted = true;
            InstanceFinder.ClientManager = new ClientManager { Connection = Instance.Join(0, name, address).Owner };
            return Instance;
        }

        /// <summary>Stand-in only: a map in the game's registry and in this lobby.</summary>
        public MapEntry AddMap(string title, params string[] scenes)
        {
            MapEntry m = new MapEntry
            {
                mapId = SessionContentRegistry.AllMaps.Length, scenes = scenes, levelTitle = new LocalizedString(title),
            };
            SessionContentRegistry.AllMaps = SessionContentRegistry.AllMaps.Append(m).ToArray();
            AvailableMaps.Add(m);
            return m;
        }

        /// <summary>Stand-in only: a player joins; the address is the transport's.</summary>
        public PlayerController Join(int clientId, string name, string address)
        {
            PlayerController pc = new GameObject("Player " + name).AddComponent<PlayerController>();
            pc.Owner = new NetworkConnection(clientId, address);
            pc.DisplayNameWithoutTitle = name;
            serverPlayers.Add(pc);
            return pc;
        }

        /// <summary>Stand-in only: a player leaves.</summary>
        public void Leave(int clientId)
        {
            foreach (PlayerController pc in serverPlayers.Where(p => p.Owner.ClientId == clientId).ToArray())
            {
                serverPlayers.Remove(pc);
                UnityEngine.Object.Destroy(pc.gameObject);
            }
        }
    }
}

namespace Player
{
    public class PlayerController : NetworkBehaviour
    {
        public string DisplayNameWithoutTitle { get; set; }
    }
}

namespace Util
{
    public class State<T> where T : struct
    {
        public Action<T?> OnEnter;
        public Action<float, float> OnUpdate;
    }

    public class StateMachine<T> where T : struct
    {
        private float _inState;

        public StateMachine(Dictionary<T, State<T>> states, T initial)
        {
            States = states;
            CurrentState = initial;
        }

        public T CurrentState { get; private set; }
        private Dictionary<T, State<T>> States { get; }

        public void ChangeState(T next)
        {
            T previous = CurrentState;
            CurrentState = next;
            _inState = 0f;
            States[next].OnEnter?.Invoke(previous);
        }

        /// <summary>Each frame: the current state's update, with the frame's time and the time in the state.</summary>
        public void Update(float dt)
        {
            _inState += dt;
            States[CurrentState].OnUpdate?.Invoke(dt, _inState);
        }
    }
}

namespace DisputeLib
{
    public enum DisputeRoundState { Lobby, Loading, Playing }

    public static class GameSingleton
    {
        public static GameDesignData GameDesignData { get; set; }
    }

    public class DisputeManager : NetworkBehaviour
    {
        private readonly System.Random _rng = new System.Random();
        private string _overrideLevel;
        private HashSet<int> _playedLevels = new HashSet<int>();

        public static DisputeManager Instance { get; private set; }

        public SyncVar<int> LevelIdx = new SyncVar<int>(-1);
        public SyncVar<bool> HasWon = new SyncVar<bool>(false);
        public StateMachine<DisputeRoundState> StateMachine { get; private set; }

        /// <summary>Stand-in only: the scene the game loaded last.</summary>
        public string Scene { get; private set; }

        /// <summary>Stand-in only: the host starts a match, which loads its first map.</summary>
        public static DisputeManager StartMatch()
        {
            DisputeManager dm = new GameObject("DisputeManager").AddComponent<DisputeManager>();
            dm.StateMachine.ChangeState(DisputeRoundState.Loading);
            return dm;
        }

        /// <summary>Stand-in only: a round ends; the game tells the mods, goes to the lobby (unless
        /// the match is won) and on to loading the next map.</summary>
        public void EndRound(bool won)
        {
            if (StateMachine.CurrentState != DisputeRoundState.Playing)
            {
                Debug.LogWarning("game: no round is being played (" + StateMachine.CurrentState + ")");
                return;
            }
            HasWon.Value = won;
            ModEvents.Game.RaiseRoundEnd(new RoundEvent());
            if (!won) { StateMachine.ChangeState(DisputeRoundState.Lobby); }
            StateMachine.ChangeState(DisputeRoundState.Loading);
        }

        private void Awake()
        {
            Instance = this;
            StateMachine = new StateMachine<DisputeRoundState>(new Dictionary<DisputeRoundState, State<DisputeRoundState>>
            {
                { DisputeRoundState.Lobby, new State<DisputeRoundState>() },
                { DisputeRoundState.Loading, new State<DisputeRoundState> { OnEnter = EnterLoading, OnUpdate = (dt, t) => StateMachine.ChangeState(DisputeRoundState.Playing) } },
                { DisputeRoundState.Playing, new State<DisputeRoundState>() },
            }, DisputeRoundState.Lobby);
        }

        private void Update() { StateMachine.Update(Time.deltaTime); }

        private void OnDestroy()
        {
            if (Instance == this) { Instance = null; }
        }

        // The game's pick: the override scene when one is set, else a random scene of a map of the
        // lobby not yet played this match.
        private void EnterLoading(DisputeRoundState? previous)
        {
            List<MapEntry> maps = SessionManager.Instance.AvailableMaps;
            string scene = _overrideLevel;
            MapEntry map = maps.FirstOrDefault(m => scene != null && m.scenes.Contains(scene));
            _overrideLevel = null;
            if (HasWon.Value)
            {
                // The match is over: the next map starts a new one.
                HasWon.Value = false;
                _playedLevels.Clear();
            }
            if (string.IsNullOrEmpty(scene))
            {
                List<MapEntry> fresh = maps.Where(m => !_playedLevels.Contains(m.GetMapId())).ToList();
                map = (fresh.Count > 0 ? fresh : maps)[_rng.Next(fresh.Count > 0 ? fresh.Count : maps.Count)];
                scene = map.scenes[_rng.Next(map.scenes.Length)];
            }
            if (map != null)
            {
                LevelIdx.Value = map.GetMapId();
                _playedLevels.Add(LevelIdx.Value);
            }
            Scene = scene;
            Debug.Log("game: loading scene " + scene);
        }
    }
}
