using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AGD.Modding;
using AGD.ModAPI;
using AGDKit;
using Core;
using DisputeLib;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using Player;
using UnityEngine;
using UnityEngine.Localization;
using MapEntry = Core.GameDesignData.MapEntry;

namespace LanlaVex
{
    // The host's half: picks the candidates, counts the votes and decides the next map.
    internal static partial class VoteServer
    {
        public const float ResultSeconds = 2.5f;   // how long the result stays up
        public const float GraceSeconds = 3f;      // extra time before a stuck vote is released anyway

        public static bool Open;
        public static Ballot Current;
        public static int Serial;
        public static float OpenedAt, ClosesAt, ReleaseAt;
        public static string LastScene;
        public static int Ballots;

        static int _expected;
        static float _nextTally;

        const float SettleSeconds = 1.5f;       // time, after the last vote, for a stray join

        static VoteRunner _runner;

        /// <summary>
        /// Maps a client id to its choice: 0..2 for a candidate, 3 for Random. A re-vote overwrites
        /// the entry, so each voter counts once.
        /// </summary>
        static readonly Dictionary<int, int> _votes = new Dictionary<int, int>();
        static readonly System.Random _rng = new System.Random();
        /// <summary>
        /// -1 means not everyone has voted yet.
        /// </summary>
        static float _allInAt = -1f;

        /// <summary>
        /// Starts at -1 so the first read always loads the options.
        /// </summary>
        static int _optVer = -1;
        static bool _enabled = true;
        static float _seconds = 12f;

        // The options are read again whenever ModOptions.Version changes, so a change takes
        // effect on the next ballot without a restart.
        public static bool Enabled
        {
            get { ReadOptions(); return TestOverride < 0 ? _enabled : TestOverride == 1; }
        }
        public static float Seconds
        {
            get { ReadOptions(); return TestSeconds > 0f ? TestSeconds : _seconds; }
        }
        static void ReadOptions()
        {
            int v = ModOptions.Version;
            if (v == _optVer) return;
            _optVer = v;
            _enabled = ModOptions.Bool(Kit.ModId, "enabled", true);
            // Held to 5..30 seconds; a setting of 60 gives 30.
            _seconds = Mathf.Clamp(ModOptions.Float(Kit.ModId, "vote_seconds", 12f), 5f, 30f);
        }

        public static void Install()
        {
            VoteNet.OnVote += GotVote;
            _runner = Kit.Host.AddComponent<VoteRunner>();
        }

        public static void Uninstall()
        {
            VoteNet.OnVote -= GotVote;
            // A held Loading is released before the actions are put back, so the game's own
            // Loading entry still runs once.
            if (_runner != null) { _runner.Release("unload"); _runner.Unhook(); UnityEngine.Object.Destroy(_runner); }
            Open = false;
        }

        public static void Played(int mapId)
        {
            if (mapId < 0) return;
            // Remove then Add keeps each id once and moves it to the end. For example, [4,7,2]
            // with Played(7) becomes [4,2,7].
            _history.Remove(mapId);
            _history.Add(mapId);                        // most recently played ends up last
        }

        public static void NewMatch() => _history.Clear();

        // Called while Loading is being entered. Returns true only if a ballot was actually
        // opened; on false the game picks the next map as usual.
        public static bool TryOpen(DisputeManager dm)
        {
            // Another source has already set the override, so it wins and no ballot is shown.
            if (!string.IsNullOrEmpty(Reflect.Get<string>(dm, "_overrideLevel")))
            { Kit.Log("next map already chosen by someone else, no vote"); return false; }

            var sm = SessionManager.Instance;
            if (sm == null) return false;

            // A map counts only if it has a scene to load.
            var maps = sm.AvailableMaps.Where(m => m != null && m.scenes != null && m.scenes.Length > 0).ToList();
            var played = Reflect.Get<HashSet<int>>(dm, "_playedLevels") ?? new HashSet<int>();
            int cur = dm.LevelIdx.Value;
            var pool = maps.Where(m => m.GetMapId() != cur).ToList();
            // The current map is excluded, and at least two others are needed for a ballot to be a
            // real choice.
            if (pool.Count < 2) { Kit.Log($"only {pool.Count} other map(s) in the lobby, no vote"); return false; }

            var all = SessionContentRegistry.AllMaps;
            // A map is seen if the game marks it played this match or it is in this mod's history.
            Func<MapEntry, bool> seen = m => played.Contains(m.GetMapId()) || _history.Contains(m.GetMapId());
            var pick = pool.Where(m => !seen(m)).OrderBy(m => _rng.Next()).Take(3).ToList();
            int unplayed = pick.Count;
            // Unplayed maps come first. Remaining slots are filled with seen maps, oldest in
            // history first. A map played but not in _history has IndexOf -1, so it sorts ahead of
            // every history entry.
            if (pick.Count < 3)
                pick.AddRange(pool.Where(seen).OrderBy(m => _history.IndexOf(m.GetMapId())).ThenBy(m => _rng.Next()).Take(3 - pick.Count));
            // A final shuffle keeps unplayed maps from always taking the top slots.
            pick = pick.OrderBy(m => _rng.Next()).ToList();
            // Random draws from the whole pool, which includes maps on the ballot but never the
            // current one.
            _randomPool = pool;
            var ballot = new Ballot
            {
                Serial = ++Serial, Seconds = Seconds,
                Maps = pick.Select(m => System.Array.IndexOf(all, m)).ToArray(),
                Titles = pick.Select(m => Title(m)).ToArray(),
            };
            // Maps holds indices into AllMaps, and IndexOf gives -1 for an entry it cannot find.
            if (ballot.Maps.Any(i => i < 0)) { Kit.Warn("a candidate map is not in AllMaps, no vote"); return false; }

            Current = ballot; _votes.Clear(); _known.Clear();
            // _expected is at least 1, so an empty electorate waits for the timer instead of
            // closing at once.
            _eligible = Connections(sm); _expected = Math.Max(1, _eligible.Count);
            // LastChoice -2 means no ballot has closed yet.
            LastScene = null; LastChoice = -2;
            Open = true; Ballots++;
            OpenedAt = Time.unscaledTime; ClosesAt = Time.unscaledTime + ballot.Seconds;
            // A _nextTally of 0 makes the first Tick send a tally straight away.
            ReleaseAt = -1f; _nextTally = 0f; _allInAt = -1f; _votedLive = 0;

            try { VoteNet.SendOpen(ballot); }
            catch (Exception e)
            {
                // No point voting if the players cannot be told about it: the game picks instead.
                Kit.Warn($"vote #{ballot.Serial} could not be sent, no vote: {e.Message}");
                Open = false; Current = null;
                return false;
            }
            Kit.Log($"vote #{ballot.Serial} open for {ballot.Seconds:0} s, {_expected} voter(s): {string.Join(" | ", ballot.Titles)} | Random ({unplayed} unplayed, {pick.Count - unplayed} replayed, Random from {pool.Count})");
            return true;
        }

        // The localized title, else the fallback title, else the first scene's name.
        public static string Title(MapEntry m)
        {
            try { if (m.levelTitle != null && !m.levelTitle.IsEmpty) { var s = m.levelTitle.GetLocalizedString(); if (!string.IsNullOrEmpty(s)) return s; } }
            catch (Exception) { }
            if (!string.IsNullOrEmpty(m.TitleFallback)) return m.TitleFallback;
            return m.scenes != null && m.scenes.Length > 0 ? m.scenes[0] : "?";
        }

        // The client ids of the players connected now; without a session, a copy of the
        // electorate snapshotted when the ballot opened.
        static HashSet<int> Connections(SessionManager sm)
        {
            if (sm == null || sm.serverPlayers == null) return new HashSet<int>(_eligible);
            return new HashSet<int>(sm.serverPlayers
                .Where(p => p != null && p.Owner != null && p.Owner.IsValid)
                .Select(p => p.Owner.ClientId));
        }

        // A vote counts under the sender's connection id.
        static void GotVote(IModPlayer from, int serial, int choice)
        {
            var pc = Players.Pc(from);
            if (pc == null || pc.Owner == null) return;
            Cast(pc.Owner.ClientId, serial, choice);
        }

        public static void Cast(int voter, int serial, int choice)
        {
            if (!Open || Current == null || serial != Current.Serial) return;
            // Valid choices are 0..Maps.Length-1 or 3. With two candidates, 2 is rejected, which
            // keeps Counts' index in range.
            if (choice != VoteNet.Random) if (choice < 0 || choice >= Current.Maps.Length) return;
            if (!_eligible.Contains(voter)) return;              // entered after the ballot
            // Repeating the same choice is ignored, so it does not restart the settle wait.
            int was; if (_votes.TryGetValue(voter, out was) && was == choice) return;
            _votes[voter] = choice;
            _nextTally = 0f; _allInAt = -1f;    // the tally goes out on the next tick
            Kit.Log($"vote #{serial}: client {voter} -> {(choice == VoteNet.Random ? "Random" : Current.Titles[choice])}");
        }

        public static bool Tick()
        {
            // With no ballot there is nothing to hold.
            if (Current == null) return true;
            if (Open)
            {
                var counts = Counts();
                if (Time.unscaledTime >= _nextTally)
                {
                    var live = Connections(SessionManager.Instance);
                    // Intersecting with _eligible also keeps late joiners off the count.
                    live.IntersectWith(_eligible);                    // leavers do not stay on the denominator
                    _expected = Math.Max(1, live.Count);
                    _votedLive = _votes.Keys.Count(k => live.Contains(k));
                    _nextTally = Time.unscaledTime + 0.5f;
                    VoteNet.SendTally(Current.Serial, counts, _votedLive, _expected, Voters());
                }
                if (_votedLive < _expected) _allInAt = -1f;           // a join or a leave reopens it
                else if (_allInAt < 0) _allInAt = Time.unscaledTime;

                if (Time.unscaledTime >= ClosesAt ||
                    (_allInAt >= 0 && Time.unscaledTime >= _allInAt + SettleSeconds))
                    Close(counts);
                // False keeps Loading held.
                return false;
            }
            // Closed: hold until the result has been shown.
            return Time.unscaledTime >= ReleaseAt;
        }

        // Who has voted, with the name and Steam id the host knows for each; cached once
        // found, so a player who leaves keeps its name on the board.
        static List<Voter> Voters()
        {
            var sm = SessionManager.Instance;
            var list = new List<Voter>();
            foreach (var kv in _votes)
            {
                var v = new Voter { ClientId = kv.Key, Choice = kv.Value };
                Voter k;
                if (_known.TryGetValue(kv.Key, out k)) { v.Name = k.Name; v.SteamId = k.SteamId; }
                else
                {
                    NetworkConnection who = null;
                    if (sm != null && sm.serverPlayers != null) foreach (var p in sm.serverPlayers)
                            if (p != null && p.Owner != null && p.Owner.ClientId == kv.Key) { who = p.Owner;
                                try { v.Name = p.DisplayNameWithoutTitle ?? ""; } catch (Exception) { v.Name = ""; } break; }
                    v.SteamId = who != null ? SteamIdOf(who) : 0;
                    // Only a voter found among the players is cached; one not yet found is looked
                    // up again on the next tally.
                    if (who != null) _known[kv.Key] = v;
                }
                list.Add(v);
            }
            return list;
        }

        static int[] Counts()
        {
            var counts = new int[4];
            // Cast only stores 0..3, so the index stays inside the four slots.
            foreach (int c in _votes.Values) counts[c]++;
            return counts;
        }

        static void Close(int[] counts)
        {
            Open = false;
            ReleaseAt = Time.unscaledTime + ResultSeconds;

            // The table gets the final counts before the result arrives.
            VoteNet.SendTally(Current.Serial, counts, _votedLive, _expected, Voters());   // the table's last word

            int best = counts.Max();
            int win = -1;
            if (best > 0)   // a tie is random too: draw among the maximum
            {
                // For example, counts [2,2,0,1] tie 0 and 1, and one of them is drawn.
                var tied = Enumerable.Range(0, 4).Where(i => counts[i] == best).ToList();
                win = tied[_rng.Next(tied.Count)];
            }
            LastChoice = win; LastScene = null;
            // "Random" when nobody voted or the random entry won.
            string shown = "Random";
            if (win >= 0 && win < Current.Maps.Length)
            {
                var all = SessionContentRegistry.AllMaps;
                var m = all[Current.Maps[win]];
                // TryOpen only offered maps with at least one scene, so this draw has something to
                // pick from.
                LastScene = m.scenes[_rng.Next(m.scenes.Length)];
                shown = Current.Titles[win];
            }
            else if (win == VoteNet.Random && _randomPool.Count > 0)
            {
                var m = _randomPool[_rng.Next(_randomPool.Count)];
                LastScene = m.scenes[_rng.Next(m.scenes.Length)];
                shown = Title(m);
            }
            // No votes at all is reported to clients as Random.
            VoteNet.SendResult(Current.Serial, win < 0 ? VoteNet.Random : win, shown);
            Kit.Log($"vote #{Current.Serial} closed after {Time.unscaledTime - OpenedAt:0.0} s: {string.Join("/", counts.Select(x => x.ToString()).ToArray())} ({_votes.Count}/{_expected} voted) -> {shown}{(LastScene != null ? $" ({LastScene})" : " (the game picks)")}");
        }

        public static void Apply(DisputeManager dm)
        {
            // A null LastScene leaves the override unset, so the game picks as usual.
            if (LastScene != null) Reflect.Set(dm, "_overrideLevel", LastScene);
            Current = null; Open = false;
        }

        public static void Reset()
        {
            Open = false; Current = null; _votes.Clear(); _known.Clear();
            // The history is kept across Reset; only NewMatch clears it.
            _randomPool = new List<MapEntry>();
        }

        // One history, oldest first. Cleared on new match.
        static readonly List<int> _history = new List<int>();
        static List<MapEntry> _randomPool = new List<MapEntry>();
        static HashSet<int> _eligible = new HashSet<int>();
        static readonly Dictionary<int, Voter> _known = new Dictionary<int, Voter>();
        /// <summary>
        /// -2 means none closed yet, -1 means nobody voted, and 0..3 is the winning entry.
        /// </summary>
        public static int LastChoice = -2;
        public static int TestOverride = -1;     // -1 read from the options, 0 off, 1 on
        public static float TestSeconds = -1f;   // >0 replaces the vote_seconds option
        public static int MatchWonSkips;
        static int _votedLive;
        static System.Reflection.MethodInfo _steamOf;
        static bool _steamLooked, _warned;
    }

    // Holds the Loading state on the host while a vote runs, then lets it go on with the
    // winning map applied.
    internal class VoteRunner : MonoBehaviour
    {
        DisputeManager _dm;
        bool _hooked, _holding, _roundEnded;
        DisputeRoundState? _heldPrev;
        /// <summary>
        /// Starts at -10 so the two-frame skip in OnUpdateLoading does not touch the first frames.
        /// </summary>
        int _releasedFrame = -10;          // the frame Loading was released on
        Util.State<DisputeRoundState> _loading;
        Action<DisputeRoundState?> _enterOrig;
        Action<float, float> _updateOrig;

        void OnEnable() => Kit.Context.Events.OnRoundEnd += OnRoundEnd;
        void OnDisable() => Kit.Context.Events.OnRoundEnd -= OnRoundEnd;
        void OnRoundEnd(RoundEvent e) { _roundEnded = true; }

        void Update()
        {
            // Votes are run only where the server is started.
            if (!InstanceFinder.IsServerStarted) { Lose(); return; }
            var dm = DisputeManager.Instance;
            if (dm == null) { Lose(); return; }
            // A new DisputeManager means a new match, so the history is cleared and the hook is
            // made again on its state machine.
            if (dm != _dm)
            {
                Lose(); _dm = dm; _hooked = false; _roundEnded = false;
                VoteServer.NewMatch();
            }
            var sm = dm.StateMachine;
            if (sm == null) return;

            if (!_hooked)
            {
                // The flag is set before Hook, so a failing hook is not retried every frame.
                _hooked = true;
                try { Hook(dm, sm); } catch (Exception e) { Kit.Error($"hook failed, the game picks maps as usual: {e.Message}"); }
            }
            if (!_holding) return;

            bool end;
            // This is a backstop if Tick never returns true. A 12 s vote is released at most 17.5
            // s after it opened.
            try { end = VoteServer.Tick() || Time.unscaledTime > VoteServer.ClosesAt + VoteServer.ResultSeconds + VoteServer.GraceSeconds; }
            catch (Exception e) { Kit.Error("vote failed: " + e); end = true; }
            if (end) Release("vote over");
        }

        // Replaces the Loading state's OnEnter/OnUpdate with wrappers, once: the original
        // actions are saved and called through by the wrappers.
        void Hook(DisputeManager dm, Util.StateMachine<DisputeRoundState> sm)
        {
            var dmType = typeof(DisputeManager);
            var overrideField = dmType.GetField("_overrideLevel", BindingFlags.Instance | BindingFlags.NonPublic);
            var playedField = dmType.GetField("_playedLevels", BindingFlags.Instance | BindingFlags.NonPublic);
            // Reflect.Get/Set elsewhere relies on both fields existing with these types.
            if (overrideField == null || overrideField.FieldType != typeof(string)
                || playedField == null || playedField.FieldType != typeof(HashSet<int>))
            { Kit.Error("DisputeManager changed (_overrideLevel / _playedLevels missing or retyped), no map vote"); return; }

            var smType = typeof(Util.StateMachine<DisputeRoundState>);
            var states = (Dictionary<DisputeRoundState, Util.State<DisputeRoundState>>)
                smType.GetProperty("States", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sm, null);
            // A missing Loading state throws here, and the try in Update catches it.
            _loading = states[DisputeRoundState.Loading];
            _enterOrig = _loading.OnEnter; _loading.OnEnter = OnEnterLoading;
            _updateOrig = _loading.OnUpdate; _loading.OnUpdate = OnUpdateLoading;
            Kit.Log($"hooked Loading (state now {sm.CurrentState})");
        }

        void OnEnterLoading(DisputeRoundState? prev)
        {
            // The map just played goes into history before a ballot is picked, so it sorts among
            // the replays.
            try { VoteServer.Played(_dm.LevelIdx.Value); } catch (Exception) { }
            bool won = false;
            try { won = _dm.HasWon.Value; } catch (Exception) { }

            // After a won match there is no vote, and history restarts for the next match.
            if (won)
            {
                if (_roundEnded) { VoteServer.MatchWonSkips++; Kit.Log("match won, no vote for the post-match map"); }
                VoteServer.NewMatch();
                _roundEnded = false;
                _enterOrig(prev);
                return;
            }

            // A vote runs only when Loading follows Lobby after a round has ended.
            if (prev == DisputeRoundState.Lobby && _roundEnded && VoteServer.Enabled)
            {
                bool opened = false;
                try { opened = VoteServer.TryOpen(_dm); } catch (Exception e) { Kit.Error("vote open failed: " + e); }
                // Returning without _enterOrig defers the game's Loading entry until Release.
                if (opened) { _holding = true; _heldPrev = prev; return; }
            }

            _enterOrig(prev);
        }

        // While holding, and for two frames after the release, Loading's own per-frame work
        // is skipped.
        void OnUpdateLoading(float a, float b)
        {
            if (_holding || Time.frameCount <= _releasedFrame + 2) return;
            if (_updateOrig != null) _updateOrig(a, b);
        }

        public void Release(string why)
        {
            // Release does nothing unless a hold is active, so calling it twice is harmless.
            if (!_holding) return;
            _holding = false;
            _releasedFrame = Time.frameCount;
            Kit.Log($"releasing Loading ({why})");
            // The voted map is written before the held Loading entry is run, so the game's own
            // level pick sees it.
            if (_dm != null && _enterOrig != null && _dm.StateMachine != null && _dm.StateMachine.CurrentState == DisputeRoundState.Loading)
            {
                try { VoteServer.Apply(_dm); } catch (Exception e) { Kit.Error($"vote apply failed: {e.Message}"); }
                _enterOrig(_heldPrev);
            }
            // The vote state is cleared even when Loading was already left and the entry was not
            // run.
            VoteServer.Reset();
        }

        // Puts the Loading state's own actions back.
        public void Unhook()
        {
            try
            {
                if (_loading != null && _enterOrig != null) _loading.OnEnter = _enterOrig;
                if (_loading != null) _loading.OnUpdate = _updateOrig;
            }
            catch (Exception) { }
            _loading = null; _hooked = false;
        }

        // The match's DisputeManager is gone or the server stopped: drop the hold and the hooks.
        void Lose()
        {
            // Nothing is hooked or held without a DisputeManager.
            if (_dm == null) return;
            _holding = false;
            VoteServer.Reset();
            Unhook();
            _dm = null;
        }

        void OnDestroy() => Unhook();
    }
}
