// The game's part for the mod, and no more: the stand-in game hosts a match (its own player is
// client 0), loads the mod as the game's mod loader does, runs frames at 30 a second and takes
// typed commands, one a line, from standard input. The commands are listed in README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AGD.Modding;
using Core;
using DisputeLib;
using LanlaVex;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Host
{
    internal static class Program
    {
        /// <summary>
        /// The same id names the mod for the ModContext and for every option set with the option
        /// command, so options reach the mod that was loaded.
        /// </summary>
        private const string ModId = "LanlaVex";
        private static SessionManager _session;
        private static DisputeManager _match;
        private static LoopbackNetwork _net;
        // The ballot as the remote players last heard of it.
        private static int _serial, _maps;

        /// <summary>
        /// The session is hosted before the mod loads. The frame after OnLoad gives whatever the
        /// mod set up one Update before the first command is read.
        /// </summary>
        private static void Main()
        {
            _session = SessionManager.Host("Host", "local");
            // The mod's output folder, with its assets, is copied beside this program.
            ModContext context = new ModContext(ModId, Path.GetDirectoryName(typeof(Plugin).Assembly.Location));
            // The cast assumes the context hands out a LoopbackNetwork. The host needs that type
            // both to hear what the mod broadcasts and to inject votes as if from remote clients.
            _net = (LoopbackNetwork)context.Network;
            // Subscribed before OnLoad, so an "open" broadcast during loading is still recorded.
            _net.SentToClients += Heard;
            Plugin plugin = new Plugin();
            plugin.OnLoad(context);
            Engine.Frame();

            string line;
            // Input ends when ReadLine gives null, for example at the end of a piped script. The
            // mod is then unloaded.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped without being echoed.
                if (line.Length == 0 || line.StartsWith("#")) { continue; }
                Console.WriteLine("> " + line);
                // A double-quoted run is one word with its quotes removed. For example, player 2
                // "Big Bob" 7656 splits into player, 2, Big Bob, 7656. The trimmed line is never
                // empty here, so words[0] always exists.
                string[] words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();
                try { Run(words[0], words.Skip(1).ToArray()); }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException || e is ArgumentException || e is IOException)
                {
                    Console.WriteLine("bad command: " + line + " (" + e.Message + ")");
                }
            }

            Console.WriteLine("host: unloading the mod");
            plugin.OnUnload();
            // The extra frame runs the destroys that OnUnload asked for.
            Engine.Frame();
        }

        private static void Run(string command, string[] a)
        {
            switch (command)
            {
                // If only a name is given, the name alone is passed as the list: map Docks passes
                // ("Docks", ["Docks"]).
                case "map": _session.AddMap(a[0], a.Skip(1).DefaultIfEmpty(a[0]).ToArray()); break;
                // The arguments are id, name, optional steam id (default "none") and optional
                // avatar path.
                case "player": Join(int.Parse(a[0]), a[1], a.Length > 2 ? a[2] : "none", a.Length > 3 ? a[3] : null); break;
                case "leave": _session.Leave(int.Parse(a[0])); break;
                case "option": ModOptions.Set(ModId, a[0], a[1]); break;
                // Whichever of round or won comes first also starts the match.
                case "round": Match().EndRound(false); break;
                case "won": Match().EndRound(true); break;
                case "key": Press(Key(int.Parse(a[0]))); break;
                case "pad": Press(Pad(a[0])); break;
                case "click": Click(int.Parse(a[0])); break;
                case "vote": Vote(int.Parse(a[0]), int.Parse(a[1])); break;
                // The seconds are parsed with the invariant culture, so 0.5 reads the same on
                // every locale.
                case "wait": Engine.Run(float.Parse(a[0], CultureInfo.InvariantCulture)); break;
                case "screen": Screen(); break;
                default: Console.WriteLine("unknown command: " + command); break;
            }
        }

        // The match starts with the first round, once the lobby has its maps.
        private static DisputeManager Match()
        {
            if (_match == null)
            {
                Console.WriteLine("host: the match starts");
                _match = DisputeManager.StartMatch();
                Engine.Frame();
            }
            return _match;
        }

        private static void Join(int id, string name, string steamId, string avatar)
        {
            if (avatar != null)
            {
                // Steam hands out RGBA with the top row first, as a PNG stores it.
                StbImageSharp.ImageResult img = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(avatar), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                // Given an avatar, the steam id must parse as a ulong: with the default "none"
                // this throws FormatException, which is reported as a bad command. The avatar is
                // registered before the player joins.
                SteamFriends.AddAvatar(ulong.Parse(steamId), (uint)img.Width, (uint)img.Height, img.Data);
            }
            _session.Join(id, name, steamId);
        }

        private static void Heard(string message, byte[] data)
        {
            // Only "open" messages are read. The reads must follow the order the mod writes them:
            // an int, a float that is skipped, then an int.
            if (message != "open") { return; }
            AGD.ModAPI.ModReader r = new AGD.ModAPI.ModReader(data);
            _serial = r.ReadInt();
            r.ReadFloat();
            _maps = r.ReadInt();
        }

        // A remote player's client sends what its keys would: a number past the maps is Random.
        private static void Vote(int id, int key)
        {
            // Keys 1 to _maps become choices 0 to _maps-1, and any larger key becomes 3. With two
            // maps: key 1 gives 0, key 2 gives 1, key 3 gives 3.
            int choice = key - 1 < _maps ? key - 1 : 3;
            // The last heard serial is sent with the choice, so the vote names the ballot the
            // player saw.
            _net.Receive(new ModPlayer(id), "vote", w => { w.WriteInt(_serial); w.WriteInt(choice); });
        }

        private static ButtonControl Key(int n)
        {
            Keyboard k = Keyboard.current;
            // n must be 1 to 4. Anything else throws IndexOutOfRangeException and is reported as a
            // bad command.
            return new[] { k.digit1Key, k.digit2Key, k.digit3Key, k.digit4Key }[n - 1];
        }

        private static ButtonControl Pad(string direction)
        {
            DpadControl d = Gamepad.current.dpad;
            switch (direction)
            {
                case "left": return d.left;
                case "up": return d.up;
                case "right": return d.right;
                case "down": return d.down;
                default: throw new ArgumentException("no d-pad direction " + direction);
            }
        }

        private static void Press(ButtonControl button)
        {
            // One frame after the press lets the mod's Update see it.
            button.Press();
            Engine.Frame();
        }

        private static void Click(int n)
        {
            RectTransform[] cards = Cards();
            if (cards.Length == 0) { Console.WriteLine("click: no cards on screen"); return; }
            // n counts cards from 1, in screen order from the left.
            if (n < 1 || n > cards.Length) { Console.WriteLine("click: no card " + n + " of " + cards.Length); return; }
            Mouse.current.position.Set(cards[n - 1].position);
            Press(Mouse.current.leftButton);
        }

        // The overlay's cards on screen, from the left.
        private static RectTransform[] Cards()
        {
            GameObject hud = GameObject.Find("MapVoteHud");
            // Cards are matched by the names Card0 to Card3 and sorted by x, so the numbering
            // follows the screen rather than the child order.
            return hud == null ? new RectTransform[0] : hud.GetComponentsInChildren<RectTransform>()
                .Where(r => Regex.IsMatch(r.name, "^Card[0-3]$")).OrderBy(r => r.position.x).ToArray();
        }

        private static void Screen()
        {
            RectTransform[] cards = Cards();
            if (cards.Length == 0) { Console.WriteLine("screen: no overlay"); return; }
            TextMeshProUGUI[] texts = GameObject.Find("MapVoteHud").GetComponentsInChildren<TextMeshProUGUI>();
            // Text that sits under no card is printed first on one line, then each card gets its
            // own line.
            Console.WriteLine("screen: " + Join(texts.Where(t => !cards.Any(c => Under(t.transform, c)))));
            for (int i = 0; i < cards.Length; i++)
            {
                Console.WriteLine($"screen: card {i + 1}: " + Join(texts.Where(t => Under(t.transform, cards[i]))));
            }
        }

        private static string Join(IEnumerable<TextMeshProUGUI> texts)
        {
            // Rich-text tags such as <b> are stripped, and texts left empty are dropped.
            return string.Join(" | ", texts.Select(t => Regex.Replace(t.text, "<[^>]*>", "").Trim()).Where(s => s.Length > 0));
        }

        private static bool Under(Transform t, Transform card)
        {
            // The walk starts at t itself, so a card's own text counts as under it.
            for (; t != null; t = t.parent) { if (t == card) { return true; } }
            return false;
        }
    }
}
