/*
 * Drives whole matches through the mod's voting flow and checks what the game does with the
 * result. The checks cover hooking and unhooking the Loading state, which maps a ballot offers,
 * when a ballot is skipped, how votes are counted and timed, and what reaches clients. Each test
 * builds a Match in a using block and advances game time with Engine.Frame and Engine.Run, so the
 * assertions are tied to elapsed seconds. VoteServer and VoteHud are read as shared static state:
 * each one-round check happens while a ballot is open or soon after it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AGD.Modding;
using AGDKit;
using DisputeLib;
using UnityEngine;
using Xunit;

namespace LanlaVex.Tests
{
    public class ModTests
    {
        /// <summary>
        /// Reads the state machine's non-public States dictionary by reflection and returns the
        /// Loading entry, so a test can compare its OnEnter delegate before and after the mod runs.
        /// A missing Loading key throws KeyNotFoundException.
        /// </summary>
        private static Util.State<DisputeRoundState> Loading(DisputeManager dm)
        {
            PropertyInfo states = typeof(Util.StateMachine<DisputeRoundState>).GetProperty("States", BindingFlags.Instance | BindingFlags.NonPublic);
            return ((Dictionary<DisputeRoundState, Util.State<DisputeRoundState>>)states.GetValue(dm.StateMachine))[DisputeRoundState.Loading];
        }

        /// <summary>
        /// Returns the map id of the first registered map whose scene list holds the given scene.
        /// First throws if no map lists it.
        /// </summary>
        private static int MapOf(string scene)
        {
            return SessionContentRegistry.AllMaps.First(m => m.scenes.Contains(scene)).GetMapId();
        }

        [Fact]
        public void LoadHooksLoadingAndUnloadPutsItBack()
        {
            using (Match m = new Match(start: false))
            {
                // Loading the plugin alone must put the three vote components on the kit host and
                // log no "not registered" warning.
                Assert.NotNull(Kit.Host.GetComponent<VoteRunner>());
                Assert.NotNull(Kit.Host.GetComponent<VoteHudRunner>());
                Assert.NotNull(Kit.Host.GetComponent<VoteMouse>());
                Assert.DoesNotContain(m.Logs.Warnings, w => w.Contains("not registered"));

                m.Dm = DisputeManager.StartMatch();
                Action<DisputeRoundState?> gameEnter = Loading(m.Dm).OnEnter;
                Engine.Frame();
                // Delegates are equal only when their target and method match, so after one frame
                // this proves a different handler now sits on Loading.
                Assert.NotEqual(gameEnter, Loading(m.Dm).OnEnter);

                m.Plugin.OnUnload();
                Engine.Frame();
                // Unloading must restore the very delegate captured before, not a wrapper, and
                // leave no instance of the three component types anywhere.
                Assert.Equal(gameEnter, Loading(m.Dm).OnEnter);
                Assert.Empty(Resources.FindObjectsOfTypeAll<VoteRunner>());
                Assert.Empty(Resources.FindObjectsOfTypeAll<VoteHudRunner>());
                Assert.Empty(Resources.FindObjectsOfTypeAll<VoteMouse>());
            }
        }

        [Fact]
        public void RoundEndOpensABallotOfUnplayedMapsAndHoldsLoading()
        {
            using (Match m = new Match(5))
            {
                int current = m.Dm.LevelIdx.Value;
                string scene = m.Dm.Scene;
                // Picks the lowest map id that is not the current one; for example, current 0
                // gives played 1.
                int played = Enumerable.Range(0, 5).First(i => i != current);
                Reflect.Get<HashSet<int>>(m.Dm, "_playedLevels").Add(played);

                m.Round();
                Engine.Run(1f);

                Assert.True(VoteServer.Open);
                // With no option set, the ballot runs for 12 seconds.
                Assert.Equal(12f, VoteServer.Current.Seconds);
                int[] offered = VoteServer.Current.Maps.Select(i => SessionContentRegistry.AllMaps[i].GetMapId()).ToArray();
                // With five maps, the current one and the one already played are both left out.
                // For example, current 0 and played 1 leave {2, 3, 4}, compared as sorted map ids.
                Assert.Equal(Enumerable.Range(0, 5).Except(new[] { current, played }).OrderBy(i => i), offered.OrderBy(i => i));
                // While the ballot is open the round stays in Loading and the scene is not
                // switched yet.
                Assert.Equal(DisputeRoundState.Loading, m.Dm.StateMachine.CurrentState);
                Assert.Equal(scene, m.Dm.Scene);

                ModOptions.Set("LanlaVex", "vote_seconds", "60");
                // The test expects vote_seconds to be clamped to 5–30: 60 reads back as 30 and 2
                // as 5.
                Assert.Equal(30f, VoteServer.Seconds);
                ModOptions.Set("LanlaVex", "vote_seconds", "2");
                Assert.Equal(5f, VoteServer.Seconds);

                // Replays: with every other map seen, the three oldest in history are offered.
                Engine.Run(15f);
                // The four ids other than the current map are marked played in ascending order, so
                // the lowest are the oldest. For example, current 2 gives {0, 1, 3, 4} and an
                // offer of {0, 1, 3}.
                int[] others = Enumerable.Range(0, 5).Where(i => i != m.Dm.LevelIdx.Value).ToArray();
                foreach (int i in others) { VoteServer.Played(i); }
                m.Round();
                offered = VoteServer.Current.Maps.Select(i => SessionContentRegistry.AllMaps[i].GetMapId()).ToArray();
                Assert.Equal(others.Take(3), offered.OrderBy(i => i));
            }
        }

        [Fact]
        public void NoBallotWhenDisabledOverriddenTooFewMapsOrWon()
        {
            using (Match m = new Match())
            {
                // A disabled option means the round ends without a ballot; re-enabling takes
                // effect before the next round.
                ModOptions.Set("LanlaVex", "enabled", "false");
                m.Round();
                Assert.False(VoteServer.Open);
                ModOptions.Set("LanlaVex", "enabled", "true");
                Engine.Frame();

                // When the private override field names a scene, no ballot opens and the game
                // loads exactly that scene.
                Reflect.Set(m.Dm, "_overrideLevel", "scene2b");
                m.Round();
                Assert.False(VoteServer.Open);
                Assert.Equal("scene2b", m.Dm.Scene);
                Engine.Frame();

                m.Round(won: true);
                Assert.False(VoteServer.Open);
                // A won match opens no ballot and counts one skip.
                Assert.Equal(1, VoteServer.MatchWonSkips);
            }
            using (Match m = new Match(2))
            {
                m.Round();
                Assert.False(VoteServer.Open);
                // With two maps only one other map remains, too few for a ballot, and the reason
                // is logged.
                Assert.Contains(m.Logs.All, l => l.Contains("only 1 other map(s)"));
            }
        }

        [Fact]
        public void VotesChooseTheNextMapTheGameLoads()
        {
            using (Match m = new Match())
            {
                m.Round();
                Engine.Frame();
                VoteHud.Vote(1);
                m.Remote(1, 1);
                // Local vote for slot 1, client 1 for slot 1, client 2 for slot 0, so slot 1 leads
                // 2 to 1 with all three voters in.
                m.Remote(2, 0);

                // Everyone has voted: the ballot closes 1.5 s later, not at the timer.
                Engine.Run(1.7f);
                Assert.False(VoteServer.Open);
                Assert.Equal(1, VoteServer.LastChoice);
                string winner = VoteServer.LastScene;
                // The winning scene must belong to the map offered in the chosen slot.
                Assert.Equal(VoteServer.Current.Maps[1], MapOf(winner));

                // Loading is held 2.5 s for the result, then the game loads the winner's scene.
                Engine.Run(2.3f);
                // The scene is still unchanged 4.0 s after the votes, is the winner's at 4.4 s,
                // and the round is Playing by 4.6 s.
                Assert.NotEqual(winner, m.Dm.Scene);
                Engine.Run(0.4f);
                Assert.Equal(winner, m.Dm.Scene);
                Engine.Run(0.2f);
                Assert.Equal(DisputeRoundState.Playing, m.Dm.StateMachine.CurrentState);
            }
        }

        [Fact]
        public void CountingRules()
        {
            using (Match m = new Match())
            {
                ModOptions.Set("LanlaVex", "vote_seconds", "5");
                m.Round();
                // Client 3 joins after the ballot has opened.
                m.Session.Join(3, "Late", "none");
                m.Remote(3, 0);
                m.Remote(1, 0);
                m.Remote(1, 2);
                Engine.Frame();
                // The late joiner is refused and Ada's second vote replaces her first.
                Assert.Equal(new[] { 0, 0, 1, 0 }, VoteHud.Counts);
                Assert.Equal(3, VoteHud.Expected);

                // Not everyone voted: the timer closes it.
                Engine.Run(4.8f);
                // The 5 s timer is still running at 4.8 s and has closed by 5.0 s, and the lone
                // vote for slot 2 wins.
                Assert.True(VoteServer.Open);
                Engine.Run(0.2f);
                Assert.False(VoteServer.Open);
                Assert.Equal(2, VoteServer.LastChoice);
                Engine.Run(3f);

                // Random draws from every map but the one just played.
                int current = m.Dm.LevelIdx.Value;
                m.Round();
                // A lone Random vote wins, and the map drawn must differ from the one just played;
                // LevelIdx, scene and LastScene must all agree.
                m.Remote(1, VoteNet.Random);
                Engine.Run(8f);
                Assert.Equal(VoteNet.Random, VoteServer.LastChoice);
                Assert.NotEqual(current, m.Dm.LevelIdx.Value);
                Assert.Equal(VoteServer.LastScene, m.Dm.Scene);
                Assert.Equal(m.Dm.LevelIdx.Value, MapOf(m.Dm.Scene));

                // A tie is drawn among the best only.
                m.Round();
                m.Remote(1, 0);
                m.Remote(2, 1);
                Engine.Run(5.1f);
                // One vote each on slots 0 and 1, so the draw never lands on slot 2 or Random.
                Assert.Contains(VoteServer.LastChoice, new[] { 0, 1 });
                Engine.Run(3f);

                // No votes: the game picks as usual.
                m.Round();
                Engine.Run(8f);
                // With no votes, LastChoice is -1 while the HUD shows Random, and the round still
                // reaches Playing.
                Assert.Equal(-1, VoteServer.LastChoice);
                Assert.Equal(VoteNet.Random, VoteHud.Winner);
                Assert.Equal(DisputeRoundState.Playing, m.Dm.StateMachine.CurrentState);
                Assert.Contains(m.Logs.All, l => l.Contains("(the game picks)"));
            }
        }

        [Fact]
        public void BallotTallyAndResultCrossTheWireFieldForField()
        {
            using (Match m = new Match())
            {
                m.Round();
                Ballot sent = VoteServer.Current;
                // The client's copy of the ballot must match the server's serial, duration, map
                // list and titles.
                Assert.Equal(sent.Serial, VoteHud.Ballot.Serial);
                Assert.Equal(sent.Seconds, VoteHud.Ballot.Seconds);
                Assert.Equal(sent.Maps, VoteHud.Ballot.Maps);
                Assert.Equal(sent.Titles, VoteHud.Ballot.Titles);

                VoteHud.Vote(2);
                m.Remote(1, 2);
                m.Remote(2, VoteNet.Random);
                Engine.Frame();
                // The local vote and Ada's go to slot 2 and Bo's to Random: counts [0, 0, 2, 1],
                // with all three expected voters in.
                Assert.Equal(new[] { 0, 0, 2, 1 }, VoteHud.Counts);
                Assert.Equal(3, VoteHud.Voted);
                Assert.Equal(3, VoteHud.Expected);
                Voter ada = VoteHud.Voters.Single(v => v.ClientId == 1), bo = VoteHud.Voters.Single(v => v.ClientId == 2);
                // Ada's entry carries her SteamID64, taken from Match.AdaSteam.
                Assert.Equal((2, "Ada", Match.AdaSteam), (ada.Choice, ada.Name, ada.SteamId));
                // Bo's address is no SteamID64.
                Assert.Equal((VoteNet.Random, "Bo", 0UL), (bo.Choice, bo.Name, bo.SteamId));

                Engine.Run(2f);
                // With everyone voted, the ballot closes within 2 s, and the HUD names slot 2 with
                // the title it shows for that slot.
                Assert.Equal(2, VoteHud.Winner);
                Assert.Equal(VoteHud.TitleOf(VoteHud.Winner), VoteHud.WinnerTitle);
            }
        }
    }
}
