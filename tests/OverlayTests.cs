/*
 * Checks the voting overlay as a player sees and hears it, and the ways a player can vote. The
 * first test builds a four-player ballot and reads the HUD's text. It checks the timer, the voted
 * line, each card, the chips and Ada's Steam avatar, the result and crown, and the HUD being
 * removed. It then compares every sound played against expected file, volume and pitch. The second
 * test votes with keyboard digits, numpad, d-pad and mouse clicks, which only work while the
 * ballot holds the cursor free. It also checks that the cursor lock the player had is restored
 * afterwards.
 */
using System.Linq;
using AGD.Modding;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace LanlaVex.Tests
{
    public class OverlayTests
    {
        [Fact]
        public void OverlayShowsCardsCountsChipsAndResultWithSounds()
        {
            // Ada's avatar as Steam hands it over, top row first: red on top, blue below.
            byte[] rgba = new byte[32 * 32 * 4];
            // Pixels 0–511 are the top 16 rows of the 32×32 image and get red; the rest get blue.
            // Every pixel is opaque.
            for (int i = 0; i < 32 * 32; i++) { rgba[i * 4 + (i < 32 * 16 ? 0 : 2)] = 255; rgba[i * 4 + 3] = 255; }
            SteamFriends.AddAvatar(Match.AdaSteam, 32, 32, rgba);
            using (Match m = new Match())
            {
                m.Session.Join(3, "Cy", "none");
                Texture2D photo = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                foreach (var map in SessionContentRegistry.AllMaps) { map.icon = Sprite.Create(photo, new Rect(0, 0, 4, 4), Vector2.zero, 100f); }
                // Every map gets an icon except map 0, whose card must then show "?" in place of a
                // picture.
                SessionContentRegistry.AllMaps[0].icon = null;
                FMOD.System.Played.Clear();
                m.Round();
                VoteHud.Vote(0);
                m.Remote(1, 0);
                Engine.Run(1.1f);

                // 1.1 s into the 12 s ballot leaves 10.9 s, shown as 11.
                Assert.Equal("11", Match.Texts(Match.Hud.transform)[1]);
                // Cy joined before the round, so four players are expected; the local vote and
                // Ada's make two.
                Assert.Contains("2/4 voted", Match.Texts(Match.Hud.transform)[2]);
                for (int i = 0; i < 3; i++)
                {
                    string[] card = Match.Texts(Match.Card(i));
                    Assert.Equal(VoteHud.TitleOf(i).ToUpperInvariant(), card[0]);
                    Assert.Equal(VoteServer.Current.Maps[i] == 0 ? "?" : "", card[1]);
                    Assert.Equal(i == 0 ? "2 votes" : "<alpha=#70>No votes yet", card[2]);
                    // The local player's card says YOUR VOTE; the other cards show their key
                    // number, 1 to 3.
                    Assert.Equal(i == 0 ? "YOUR VOTE" : (i + 1).ToString(), card[3]);
                }
                // The Random card has no picture text, and its key is 4.
                Assert.Equal(new[] { "RANDOM", "<alpha=#70>No votes yet", "4" }, Match.Texts(Match.Card(3)));
                m.Remote(2, 3);
                Engine.Frame();
                // Bo's vote for slot 3 lands on the Random card.
                Assert.Equal("1 vote", Match.Texts(Match.Card(3))[1]);

                // A chip a voter: a letter in the voter's palette colour, or Ada's avatar upright and round.
                var chips = Match.Hud.GetComponentsInChildren<RectTransform>().Where(r => r.name == "Chip" && r.sizeDelta.x == 44f)
                    .ToDictionary(r => Match.Texts(r)[0], r => r.transform.Find("Face").GetComponent<Image>());
                // Only chips 44 wide are voter chips. Ada's shows her avatar and so has no letter.
                Assert.Equal(new[] { "", "B", "H" }, chips.Keys.OrderBy(k => k));
                Assert.Equal(new Color(0xD9 / 255f, 0x53 / 255f, 0x4F / 255f), chips["H"].color);
                Color[] avatar = chips[""].sprite.texture.GetPixels();
                // Steam gave the top row first while Unity counts from the bottom, so row 24 must
                // be red and row 8 blue. The avatar must not come out flipped.
                Assert.Equal(new Color(1f, 0f, 0f, 1f), avatar[24 * 32 + 16]);   // Unity counts rows from the bottom
                Assert.Equal(new Color(0f, 0f, 1f, 1f), avatar[8 * 32 + 16]);
                // A transparent corner shows the avatar was cut round.
                Assert.Equal(0f, avatar[0].a);

                // Cy never votes: the timer runs out.
                Engine.Run(11f);
                // 1.1 + 11 s passes the 12 s timer, so the header names the winner and its card
                // wears the crown.
                Assert.Equal("NEXT MAP: " + VoteHud.WinnerTitle.ToUpperInvariant(), Match.Texts(Match.Hud.transform)[0]);
                Assert.True(Match.Card(0).transform.Find("Crown").gameObject.activeSelf);
                Engine.Run(3f);
                // After 3 more seconds the HUD is gone.
                Assert.Null(Match.Hud);

                string[] played = FMOD.System.Played.Select(p => $"{p.File} {p.Volume:0.00} {p.Pitch:0.00}").ToArray();
                // One deal sound per card, each 0.03 higher in pitch: 1.00, 1.03, 1.06 and 1.09.
                Assert.Equal(new[] { "deal.wav 0.70 1.00", "deal.wav 0.70 1.03", "deal.wav 0.70 1.06", "deal.wav 0.70 1.09" },
                    played.Where(p => p.StartsWith("deal")).OrderBy(p => p));
                Assert.Single(played, "vote.wav 0.90 1.00");
                Assert.Single(played, "vote.wav 0.50 1.08");
                // Expects three ticks, the last at pitch 1.15, plus one drum and one crown.
                Assert.Equal(new[] { "tick.wav 0.60 1.00", "tick.wav 0.60 1.00", "tick.wav 0.60 1.15" }, played.Where(p => p.StartsWith("tick")));
                Assert.Single(played, "drum.wav 0.80 1.00");
                Assert.Single(played, "crown.wav 0.90 1.00");
            }
        }

        [Fact]
        public void KeysPadAndMouseCastVotesWhileTheCursorIsFree()
        {
            using (Match m = new Match(3))
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                m.Round();
                Engine.Frame();
                // Opening the ballot frees and shows a cursor that was locked and hidden.
                Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

                Keyboard k = Keyboard.current;
                var d = Gamepad.current.dpad;
                // With two maps the Random card is the third, so keys 3 and 4 both vote Random.
                var presses = new[]
                {
                    (k.digit1Key, 0), (k.numpad2Key, 1), (k.digit3Key, 3), (k.numpad1Key, 0), (k.digit4Key, 3),
                    (d.left, 0), (d.up, 1), (d.right, 3), (d.left, 0), (d.down, 3),
                };
                // Each press gets a frame to be read before the local choice is checked. The d-pad
                // pairs expect left, up and right to pick 0, 1 and Random, and down Random too.
                foreach (var (button, choice) in presses)
                {
                    button.Press();
                    Engine.Frame();
                    Assert.Equal(choice, VoteHud.Mine);
                }

                // The mouse on a tilted, scaled card, then a click on it.
                Mouse.current.position.Set(Match.Card(1).position);
                Engine.Frame();
                Assert.Equal(1, VoteMouse.Hover);
                Mouse.current.leftButton.Press();
                Engine.Frame();
                Assert.Equal(1, VoteHud.Mine);
                Engine.Frame();
                // The click sets the local choice at once, but the count shows it one frame later.
                Assert.Equal(new[] { 0, 1, 0, 0 }, VoteHud.Counts);
                Mouse.current.position.Set(new Vector2(5f, 5f));
                Engine.Frame();
                // A point away from every card clears the hover to -1.
                Assert.Equal(-1, VoteMouse.Hover);

                Engine.Run(12f);
                k.digit1Key.Press();
                Engine.Frame();
                Assert.Equal(1, VoteHud.Mine);
                // Once the ballot is over, key 1 no longer votes, and the cursor is locked and
                // hidden again as it was before the round.
                Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
            }
        }
    }
}
