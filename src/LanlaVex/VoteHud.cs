/*
 * Holds the client's view of a map vote in static fields. VoteNet events fill these fields, and
 * Showing, TitleOf and IconOf read them back. Install subscribes the handlers and adds a
 * VoteHudRunner to the kit host, and Uninstall undoes both and empties the avatar cache. A ballot
 * open resets all per-ballot state. Tallies, voter lists and results are ignored unless their
 * serial matches the open ballot. Avatars turns Steam avatars into circular sprites and caches
 * them per id, trying again for a missing one at most every 2 seconds.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using AGD.Modding;

namespace LanlaVex
{
    internal static class VoteHud
    {
        public static Ballot Ballot;
        /// <summary>
        /// GotTally replaces this with the array it receives, so its length is not fixed at 4.
        /// </summary>
        public static int[] Counts = new int[4];
        public static int Voted;
        /// <summary>
        /// Kept at 1 or more, because GotTally clamps the incoming value with Math.Max.
        /// </summary>
        public static int Expected = 1;
        /// <summary>
        /// -1 means no vote sent for this ballot; otherwise it holds a map slot or VoteNet.Random.
        /// </summary>
        public static int Mine = -1;
        public static Voter[] Voters = new Voter[0];
        public static int LocalClientId = -1;
        public static int Winner = -1;
        public static string WinnerTitle;
        /// <summary>
        /// The -99 start makes the 3-second windows in Showing false before any message arrives.
        /// </summary>
        public static float ResultAt = -99f;
        public static float LocalCloses;
        public static float LastHeard = -99f;

        private static VoteHudRunner _runner;

        public static void Install()
        {
            VoteNet.OnOpen   += GotOpen;
            VoteNet.OnTally  += GotTally;
            VoteNet.OnVoters += GotVoters;
            VoteNet.OnResult += GotResult;
            _runner = AGDKit.Kit.Host.AddComponent<VoteHudRunner>();
        }
        public static void Uninstall()
        {
            VoteNet.OnOpen   -= GotOpen;
            VoteNet.OnTally  -= GotTally;
            VoteNet.OnVoters -= GotVoters;
            VoteNet.OnResult -= GotResult;
            if (_runner != null) UnityEngine.Object.Destroy(_runner);
            Ballot = null;
            Avatars.Clear();
        }

        /// <summary>
        /// After a result, stays true for 3 s from ResultAt. Before a result, it needs a message
        /// within the last 3 s and no more than 3 s past LocalCloses. Example: a 20 s ballot opened
        /// at t=100 closes at 120 and hides after 123, even if tallies keep arriving.
        /// </summary>
        public static bool Showing => Ballot != null &&
            (Winner >= 0
                ? Time.unscaledTime - ResultAt < 3f
                : Time.unscaledTime - LastHeard < 3f && Time.unscaledTime < LocalCloses + 3f);

        private static void GotOpen(Ballot b)
        {
            Ballot = b;
            // Clears the previous ballot's votes, choice and winner so they do not carry over to
            // this one.
            Counts = new int[4]; Voted = 0; Mine = -1; Winner = -1; WinnerTitle = null;
            Voters = new Voter[0];
            // Any failure reading the FishNet connection leaves LocalClientId at -1.
            try
            {
                var cm = FishNet.InstanceFinder.ClientManager;
                LocalClientId = cm != null && cm.Connection != null ? cm.Connection.ClientId : -1;
            }
            catch (Exception) { LocalClientId = -1; }
            // The deadline is set on the local clock from when the open arrives.
            LocalCloses = Time.unscaledTime + b.Seconds;
            LastHeard = Time.unscaledTime;
            VoteSfx.Preload();
            AGDKit.Kit.Log($"client: ballot #{b.Serial} ({b.Maps.Length} maps, {b.Seconds:0} s)");
        }
        private static void GotTally(int serial, int[] counts, int voted, int expected)
        {
            if (Ballot == null || serial != Ballot.Serial) return;
            // The counts array is kept by reference, not copied.
            Counts = counts; Voted = voted; Expected = Math.Max(1, expected);
            LastHeard = Time.unscaledTime;
        }
        private static void GotVoters(int serial, Voter[] voters)
        {
            if (Ballot == null || serial != Ballot.Serial) return;
            Voters = voters;
        }
        private static void GotResult(int serial, int choice, string title)
        {
            if (Ballot == null || serial != Ballot.Serial) return;
            Winner = choice; WinnerTitle = title; ResultAt = Time.unscaledTime; LastHeard = Time.unscaledTime;
            AGDKit.Kit.Log($"client: next map {title}");
        }

        public static void Vote(int choice)
        {
            // No vote is sent before a ballot opens or after a winner is known.
            if (Ballot == null || Winner >= 0) return;
            // VoteNet.Random is allowed even though it is outside the map slot range.
            if (choice != VoteNet.Random && (choice < 0 || choice >= Ballot.Maps.Length)) return;
            // Mine is set locally before sending, without waiting for the server to confirm.
            Mine = choice;
            VoteNet.SendVote(Ballot.Serial, choice);
        }

        public static string TitleOf(int choice)
        {
            if (Ballot == null) return "";
            if (choice == VoteNet.Random) return "Random";
            // Ballot.Maps holds indices into SessionContentRegistry.AllMaps, one per slot.
            if (choice < 0 || choice >= Ballot.Maps.Length) return "";
            var maps = AGD.Modding.SessionContentRegistry.AllMaps;
            int idx = Ballot.Maps[choice];
            if (maps != null && idx >= 0 && idx < maps.Length && maps[idx] != null)
            {
                string t = VoteServer.Title(maps[idx]);
                // The locally registered title is used unless it is empty or "?". Otherwise the
                // title the ballot carried is used.
                if (!string.IsNullOrEmpty(t) && t != "?") return t;
            }
            return Ballot.Titles[choice];
        }

        public static Sprite IconOf(int choice)
        {
            // Returns null for VoteNet.Random and for out-of-range slots, as well as for missing
            // maps.
            if (Ballot == null || choice < 0 || choice >= Ballot.Maps.Length) return null;
            var maps = AGD.Modding.SessionContentRegistry.AllMaps;
            int idx = Ballot.Maps[choice];
            return maps != null && idx >= 0 && idx < maps.Length && maps[idx] != null ? maps[idx].icon : null;
        }
    }

    // Steam avatars. SteamUtils.GetImageRGBA hands back RGBA top row first.
    // Unity wants the bottom row first, so flip it, and fade the corners out to a circle.
    internal static class Avatars
    {
        private static readonly System.Collections.Generic.Dictionary<ulong, UnityEngine.Sprite> _sprites =
            new System.Collections.Generic.Dictionary<ulong, UnityEngine.Sprite>();
        /// <summary>
        /// Stores the earliest time each id may be fetched again.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ulong, float> _retryAt =
            new System.Collections.Generic.Dictionary<ulong, float>();

        public static UnityEngine.Sprite Get(ulong id)
        {
            // Id 0 never gets an avatar.
            if (id == 0) return null;
            UnityEngine.Sprite sprite;
            if (_sprites.TryGetValue(id, out sprite)) return sprite;
            float retry;
            if (_retryAt.TryGetValue(id, out retry) && UnityEngine.Time.unscaledTime < retry) return null;
            // The retry time is set before the attempt, so every failure path below waits 2 s. A
            // sprite that loads is cached until Clear.
            _retryAt[id] = UnityEngine.Time.unscaledTime + 2f;

            try
            {
                var steamId = new Steamworks.CSteamID(id);
                int handle = Steamworks.SteamFriends.GetSmallFriendAvatar(steamId);
                // No avatar handle yet, so this asks Steam to load the user's info and tries again
                // after the delay.
                if (handle <= 0) { Steamworks.SteamFriends.RequestUserInformation(steamId, false); return null; }
                uint w, h;
                // Images larger than 256 on either side are rejected, which keeps the buffer size
                // bounded.
                if (!Steamworks.SteamUtils.GetImageSize(handle, out w, out h) || w == 0 || h == 0 || w > 256 || h > 256) return null;
                var raw = new byte[(int)w * (int)h * 4];
                if (!Steamworks.SteamUtils.GetImageRGBA(handle, raw, raw.Length)) return null;

                int W = (int)w, H = (int)h;
                var flipped = new byte[raw.Length];
                float cx = W / 2f;
                for (int y = 0; y < H; y++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        // Reads source rows in reverse order, so output row 0 comes from the last
                        // source row.
                        int src = ((H - 1 - y) * W + x) * 4;
                        int dst = (y * W + x) * 4;
                        // This is the distance from the pixel centre to the image centre. cx, half
                        // the width, acts as the radius.
                        float distance = UnityEngine.Mathf.Sqrt((x + .5f - cx) * (x + .5f - cx) + (y + .5f - H / 2f) * (y + .5f - H / 2f));
                        flipped[dst + 0] = raw[src + 0];
                        flipped[dst + 1] = raw[src + 1];
                        flipped[dst + 2] = raw[src + 2];
                        // The alpha factor is clamp(cx - distance + 0.5). With W=32, cx is 16, so
                        // a pixel at distance 15.5 keeps full alpha, one at 16 keeps half, and one
                        // at 16.5 or beyond becomes transparent.
                        flipped[dst + 3] = (byte)(raw[src + 3] * UnityEngine.Mathf.Clamp01(cx - distance + 0.5f));
                    }
                }
                var t = new UnityEngine.Texture2D(W, H, UnityEngine.TextureFormat.RGBA32, false);
                t.LoadRawTextureData(flipped);
                t.Apply();
                t.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                sprite = UnityEngine.Sprite.Create(t, new UnityEngine.Rect(0, 0, W, H), new UnityEngine.Vector2(0.5f, 0.5f), 100f);
                _sprites[id] = sprite;
                return sprite;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Destroys each cached sprite and its texture, then resets the retry timers so avatars are
        /// fetched again.
        /// </summary>
        public static void Clear()
        {
            foreach (var s in _sprites.Values)
                if (s != null) { if (s.texture != null) UnityEngine.Object.Destroy(s.texture); UnityEngine.Object.Destroy(s); }
            _sprites.Clear(); _retryAt.Clear();
        }
    }
}
