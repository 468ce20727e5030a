using AGDKit;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LanlaVex
{
    /// <summary>The card under the cursor while voting, and a click to cast it. The pointer has to be on.</summary>
    public class VoteMouse : MonoBehaviour
    {
        /// <summary>
        /// The one live instance; Install does nothing while it exists, so the component is never
        /// added to the host twice.
        /// </summary>
        private static VoteMouse _inst;
        private bool _active;
        private bool _savedVisible;
        private CursorLockMode _savedLock;
        /// <summary>
        /// Starts at -1 so the first ballot with any other serial triggers a card search.
        /// </summary>
        private int _serial = -1;
        private readonly RectTransform[] _cards = new RectTransform[4];

        public static void Install()
        {
            if (_inst != null) { return; }
            _inst = Kit.Host.AddComponent<VoteMouse>();
        }

        public static void Uninstall()
        {
            // Destroy takes effect at the end of the frame, and OnDestroy then hands the cursor
            // back through Release.
            if (_inst != null) { Destroy(_inst); }
            _inst = null;
            Hover = -1;
        }

        /// <summary>Card under the cursor while voting, else -1.</summary>
        public static int Hover = -1;

        private void Update()
        {
            // Watch only while a ballot is on screen and no winner is set. Otherwise the cursor
            // goes back to the game and Hover reads -1.
            bool watch = VoteHud.Ballot != null && VoteHud.Showing && VoteHud.Winner < 0;
            if (!watch)
            {
                Release();
                return;
            }

            if (!_active)
            {
                _active = true;
                // The cursor state is saved only on the first watched frame, so Release restores
                // what the game had before the vote.
                _savedLock = Cursor.lockState;
                _savedVisible = Cursor.visible;
            }
            else if (Cursor.lockState != CursorLockMode.None || !Cursor.visible)
            {
                // Somebody handed the mouse to the game (a fresh level load, say). Take it back and
                // remember that state too, so that when the vote ENDS the game gets the cursor it had,
                // and not ours.
                _savedLock = Cursor.lockState;
                _savedVisible = Cursor.visible;
            }
            Unlock();

            // Search again on a new ballot, or when any slot is null. That includes a destroyed
            // card, so a HUD with fewer than four cards is searched every frame.
            if (VoteHud.Ballot.Serial != _serial || NeedCards()) { FindCards(); }

            // Reset every frame, so with no mouse or no card under it Hover stays -1.
            Hover = -1;
            Mouse mouse = Mouse.current;
            if (mouse == null) { return; }
            Vector2 at = mouse.position.ReadValue();

            for (int i = 0; i < _cards.Length; i++)
            {
                RectTransform card = _cards[i];
                // Inactive cards are skipped. When cards overlap, the lowest index under the
                // cursor wins.
                if (card == null || !card.gameObject.activeSelf) { continue; }
                if (RectTransformUtility.RectangleContainsScreenPoint(card, at))
                {
                    Hover = i;
                    break;
                }
            }

            // Only the frame of the press counts, so holding the button casts one vote.
            if (Hover >= 0 && mouse.leftButton.wasPressedThisFrame)
            {
                // A card past the last map is the Random card.
                VoteHud.Vote(Hover < VoteHud.Ballot.Maps.Length ? Hover : VoteNet.Random);
            }
        }

        // Unlock again late in the frame, in case the cursor was locked during Update.
        private void LateUpdate()
        {
            if (_active) { Unlock(); }
        }

        private void OnDestroy() { Release(); }

        private static void Unlock()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void Release()
        {
            // Hover is cleared on every idle frame, but the cursor is restored only once per vote,
            // on the frame watching stops.
            Hover = -1;
            if (!_active) { return; }
            _active = false;
            Cursor.lockState = _savedLock;
            Cursor.visible = _savedVisible;
        }

        private bool NeedCards()
        {
            for (int i = 0; i < _cards.Length; i++)
            {
                if (_cards[i] == null) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Finds the cards on screen by their names, Card0 to Card3, under the MapVoteHud object.
        /// </summary>
        private void FindCards()
        {
            _serial = VoteHud.Ballot.Serial;
            GameObject root = GameObject.Find("MapVoteHud");
            // Slots are cleared first, so a missing root leaves them all null and the search runs
            // again next frame.
            for (int i = 0; i < _cards.Length; i++) { _cards[i] = null; }
            if (root == null) { return; }

            RectTransform[] all = root.GetComponentsInChildren<RectTransform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                string name = all[i].name;
                // Only names of exactly five characters, Card0 to Card3, match. If two objects
                // share a name, the later one in the hierarchy wins.
                if (name.Length == 5 && name.StartsWith("Card") && name[4] >= '0' && name[4] <= '3')
                {
                    _cards[name[4] - '0'] = all[i];
                }
            }
        }
    }
}
