/*
 * Carries the map vote between host and clients as four named messages, three from host to all
 * clients and one from a client to the host. Register binds each name to a handler that reads the
 * payload back in exactly the order the matching Send method wrote it, then raises a static event
 * with the decoded values. Handlers exist only after Register has run.
 */
using System;
using AGD.ModAPI;
using AGDKit;

namespace LanlaVex
{
    /// <summary>
    /// A ballot as it travels: Serial tags later tallies, results and votes so they can be matched
    /// to it, and Maps and Titles are parallel arrays indexed alike.
    /// </summary>
    public class Ballot
    {
        public int Serial;
        public float Seconds;
        public int[] Maps = Array.Empty<int>();
        public string[] Titles = Array.Empty<string>();
    }

    public class Voter
    {
        public int ClientId;
        public int Choice;
        public string Name = "";
        public ulong SteamId;
    }

    // The wire rules: plain ints, floats and strings, each Send written field for field as its
    // handler reads it back.
    internal static class VoteNet
    {
        public const int Random = 3;          // the fourth entry: a random map

        const string Open = "open";            // host -> all: a ballot is up
        const string Tally = "tally";          // host -> all: where the count stands, and the board
        const string Result = "result";        // host -> all: what won, for the table
        const string Vote = "vote";            // client -> host: my choice

        public static event Action<Ballot> OnOpen;
        public static event Action<int, int[], int, int> OnTally;   // serial, counts x4, voted, expected
        public static event Action<int, Voter[]> OnVoters;          // serial, who has voted
        public static event Action<int, int, string> OnResult;
        public static event Action<IModPlayer, int, int> OnVote;    // sender, serial, choice

        public static void Register()
        {
            var net = Kit.Context.Network;
            // The single & rather than && makes all four registrations run even if an earlier one
            // fails, and one warning covers any failure.
            if (!(net.RegisterClientHandler(Open, GotOpen) & net.RegisterClientHandler(Tally, GotTally)
                  & net.RegisterClientHandler(Result, GotResult)
                  & net.RegisterServerHandler(Vote, GotVote)))
                Kit.Warn("a message handler was not registered");
        }

        static void GotOpen(ModReader r)
        {
            var b = new Ballot { Serial = r.ReadInt(), Seconds = r.ReadFloat() };
            // Keeps at most three candidates, the entries before the Random slot at index 3.
            int n = Math.Min(r.ReadInt(), 3);
            b.Maps = new int[n]; b.Titles = new string[n];
            for (int i = 0; i < n; i++) { b.Maps[i] = r.ReadInt(); b.Titles[i] = r.ReadString(); }
            OnOpen?.Invoke(b);
        }

        static void GotTally(ModReader r)
        {
            int serial = r.ReadInt();
            // Always four counts, the last being the Random entry.
            var counts = new int[4];
            for (int i = 0; i < 4; i++) counts[i] = r.ReadInt();
            int voted = r.ReadInt(), expected = r.ReadInt();
            // Clamps the sent voter count to 0..64 so the allocation stays bounded.
            int n = Math.Max(0, Math.Min(r.ReadInt(), 64));
            var voters = new Voter[n];
            for (int i = 0; i < n; i++)
            {
                voters[i] = new Voter { ClientId = r.ReadInt(), Choice = r.ReadInt(), Name = r.ReadString() };
                // The 64-bit Steam id arrives as two ints, high half first; the uint casts keep
                // the bit pattern, so hi 1 and lo 2 rebuild 0x0000000100000002.
                uint hi = (uint)r.ReadInt(), lo = (uint)r.ReadInt();
                voters[i].SteamId = ((ulong)hi << 32) | lo;
            }
            // A throwing tally subscriber is only logged, so OnVoters still fires for the same
            // message.
            try { OnTally?.Invoke(serial, counts, voted, expected); }
            catch (Exception e) { Kit.Warn($"tally handler: {e.Message}"); }
            OnVoters?.Invoke(serial, voters);
        }

        static void GotResult(ModReader r)
        {
            int serial = r.ReadInt(), choice = r.ReadInt();
            string title = r.ReadString();
            OnResult?.Invoke(serial, choice, title);
        }

        static void GotVote(IModPlayer from, ModReader r)
        {
            int serial = r.ReadInt(), choice = r.ReadInt();
            OnVote?.Invoke(from, serial, choice);
        }

        public static void SendOpen(Ballot b) => Kit.Context.Network.SendToClients(Open, w =>
        {
            w.WriteInt(b.Serial);
            w.WriteFloat(b.Seconds);
            // Titles is read with the same index as Maps, so it must be at least as long.
            w.WriteInt(b.Maps.Length);
            for (int i = 0; i < b.Maps.Length; i++) { w.WriteInt(b.Maps[i]); w.WriteString(b.Titles[i] ?? ""); }
        }, reliable: true, sceneCritical: true);

        public static void SendTally(int serial, int[] counts, int voted, int expected, System.Collections.Generic.IList<Voter> voters)
        {
            Kit.Context.Network.SendToClients(Tally, w =>
            {
                w.WriteInt(serial);
                for (int i = 0; i < 4; i++) w.WriteInt(counts[i]);
                w.WriteInt(voted); w.WriteInt(expected);
                int n = voters?.Count ?? 0;
                w.WriteInt(n);
                for (int i = 0; i < n; i++)
                {
                    w.WriteInt(voters[i].ClientId); w.WriteInt(voters[i].Choice);
                    w.WriteString(voters[i].Name ?? "");
                    // Mirrors the read: the high half, then the low half masked to 32 bits, each
                    // cast to int without losing bits.
                    w.WriteInt((int)(voters[i].SteamId >> 32)); w.WriteInt((int)(voters[i].SteamId & 0xFFFFFFFF));
                }
            }, reliable: true, sceneCritical: true);
        }

        public static void SendResult(int serial, int choice, string title) => Kit.Context.Network.SendToClients(Result, w =>
        {
            w.WriteInt(serial); w.WriteInt(choice); w.WriteString(title ?? "");
        }, reliable: true, sceneCritical: true);

        public static void SendVote(int serial, int choice) => Kit.Context.Network.SendToServer(Vote, w =>
        {
            w.WriteInt(serial); w.WriteInt(choice);
        }, true);
    }
}
