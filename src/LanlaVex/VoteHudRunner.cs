/*
 * Shows a full-screen map-vote overlay, builds it on the first frame the vote is visible, then
 * drives it every frame from the static VoteHud state. Update refills the cards whenever the
 * ballot serial changes, forwards keyboard and d-pad picks to VoteHud.Vote, plays one-shot sounds,
 * and animates the cards: deal-in, lift for your own vote, hover peek and the winner settling to
 * centre. UpdateChips then keeps one avatar chip per voter in step with VoteHud.Voters and lays
 * out a row of placeholder slots below. Build has to run before Fill or MakeChip, because they
 * depend on the cards, the circle sprite and the chip layer it creates. OnDestroy releases the
 * canvas and the generated circle texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LanlaVex;

// One card per map plus a fourth card, and a chip for every voter.
// Keys, the mouse and the d-pad all cast a vote.

internal class VoteHudRunner : MonoBehaviour
{
    /// <summary>
    /// Card size in canvas units. Gap is the distance between slot centres, so neighbouring cards
    /// have 40 units of space between them.
    /// </summary>
    const float CardW = 340f;
    const float CardH = 500f;
    const float Gap = 380f;

    /// <summary>
    /// Shared tints. Several of them are also fallback fills when a base-game sprite is not found
    /// by name.
    /// </summary>
    static readonly Color Red = Hex(0xCC4A3D);
    static readonly Color Ink = Hex(0x8A2F24);
    static readonly Color Brown = Hex(0x3B2418);
    static readonly Color Gold = Hex(0xFFB752);
    static readonly Color Pill = Hex(0x474546);
    static readonly Color Cream = Hex(0xD3C7A2);
    /// <summary>
    /// Resting z rotation in degrees, indexed by Card.Slot. Lifting a card removes the tilt and
    /// hovering halves it.
    /// </summary>
    static readonly float[] Tilt = { -3f, 2f, -1.5f, 3f };
    static readonly Vector2 Mid = new(0.5f, 0.5f);

    // Vote chip fallbacks: a coloured circle with the player's name's first letter.
    static readonly Color[] Palette =
    {
        Hex(0xD9534F), Hex(0x4F8FD9), Hex(0x5DB36B), Hex(0xE0A030), Hex(0x9B6BC9), Hex(0x3FB3B0),
    };

    /// <summary>
    /// Handles for one card's UI pieces plus its animation state. Slot is the on-screen position
    /// and can differ from the array index for the random card. Lift and Hov are 0..1 progress
    /// values. PopAt starts at -99 so no count bounce plays at start.
    /// </summary>
    class Card
    {
        public RectTransform Rt;
        public RectTransform Pill;
        public RectTransform Crown;
        public RectTransform Frame;
        public CanvasGroup Group;
        public Image Face, Shadow, Photo, PillImg, Outline, Dim;
        public TextMeshProUGUI Title, Desc, Key, Missing;
        public int Slot, LastCount;
        public float Lift, Hov, PopAt = -99;
    }

    /// <summary>
    /// One circular avatar. Id caches the voter whose face is painted: int.MinValue means the grey
    /// placeholder is showing, and int.MinValue + 1 means nothing has been painted yet. Pos is the
    /// animated position that UpdateChips eases toward a target.
    /// </summary>
    class Chip
    {
        public RectTransform Rt;
        public Image Ring, Face;
        public TextMeshProUGUI Letter;
        public int Id = int.MinValue;
        public bool HasAvatar, Mine;
        public Vector2 Pos;
    }

    /// <summary>
    /// Indexed by vote choice 0..3, not by screen position.
    /// </summary>
    readonly Card[] _cards = new Card[4];
    /// <summary>
    /// Serial of the ballot last passed to Fill. Update compares it every frame to detect a new
    /// vote.
    /// </summary>
    int _built = -1;
    /// <summary>
    /// Last whole-second timer value. A change triggers the pulse and, near the end, a tick.
    /// </summary>
    int _lastSecond = -1;
    /// <summary>
    /// Visible card count, the maps plus the random card. Used by Slot and by the footer's key
    /// range.
    /// </summary>
    int _count = 4;

    /// <summary>
    /// Last seen VoteHud.Mine, used so the thud plays only when it changes.
    /// </summary>
    int _lastMine = -1;
    /// <summary>
    /// Time of your own vote. The softer vote sound is suppressed for 0.6 s after it.
    /// </summary>
    float _mineAt = -99f;
    /// <summary>
    /// Time everyone expected had voted, or -1 while unset.
    /// </summary>
    float _allInAt = -1f;

    /// <summary>
    /// Voter chips keyed by client id. _seen holds arrival order, _slots holds the placeholder row,
    /// and _drop is a scratch list reused each frame.
    /// </summary>
    readonly Dictionary<int, Chip> _chips = new();
    readonly List<int> _seen = new();
    readonly List<Chip> _slots = new();
    readonly List<int> _drop = new();

    GameObject _canvas;
    CanvasGroup _group;
    Dictionary<string, Sprite> _sprites;
    TextMeshProUGUI _header, _timer, _footer;
    RectTransform _timerChip, _footerPill;
    /// <summary>
    /// Time the timer digit last changed, which drives its pulse.
    /// </summary>
    float _secondAt;
    bool _raised;
    /// <summary>
    /// Bitmask of card indices whose deal sound has played this ballot.
    /// </summary>
    int _dealt;
    int _lastVoted;
    bool _drummed;
    bool _crowned;
    Sprite _circle;
    RectTransform _chipLayer;
    TMP_FontAsset _title, _body;

    /// <summary>
    /// Voter chips sit on the cards. The smaller slot chips form the bottom row.
    /// </summary>
    const float ChipSize = 44f, ChipGap = 48f;
    const float SlotSize = 34f, SlotGap = 40f;

    void Update()
    {
        // Hiding only deactivates the canvas. All state is kept, so showing the same ballot again
        // carries on where it stopped.
        if (!VoteHud.Showing)
        {
            if (_canvas != null && _canvas.activeSelf) _canvas.SetActive(false);
            return;
        }

        if (_canvas == null) Build();
        if (!_canvas.activeSelf) _canvas.SetActive(true);

        var b = VoteHud.Ballot;
        // New ballot: Fill repaints the cards, ResetChips discards the voter chips, and every
        // per-ballot one-shot flag is cleared.
        if (_built != b.Serial)
        {
            _built = b.Serial;
            Fill(b);
            ResetChips();
            _dealt = 0;
            _lastMine = -1;
            _lastVoted = 0;
            _mineAt = -99f;
            _allInAt = -1f;
            _drummed = false;
            _crowned = false;
        }

        // ReadInput returns on its own once a winner exists.
        ReadInput();

        // Unscaled time keeps the animation running even if the game's time scale is zero.
        float now = Time.unscaledTime;
        float dt = Time.unscaledDeltaTime;
        // Start of the vote, derived as close time minus ballot length. For example, closing at
        // 100 with a 20 s ballot gives 80. All deal and fade timings are measured from it.
        float opened = VoteHud.LocalCloses - b.Seconds;
        bool over = VoteHud.Winner >= 0;

        int hover = over ? -1 : VoteMouse.Hover;

        // THUD for your own ballot, a softer one for everyone else.
        if (VoteHud.Mine != _lastMine)
        {
            _lastMine = VoteHud.Mine;
            // Only a new non-negative choice plays the thud. Clearing your vote is silent.
            if (_lastMine >= 0) { _mineAt = now; VoteSfx.Vote(true); }
        }
        // A rise in the voted count plays the soft sound, except within 0.6 s of your own vote so
        // your ballot doesn't sound twice.
        if (VoteHud.Voted > _lastVoted && now - _mineAt > 0.6f) VoteSfx.Vote(false);
        _lastVoted = VoteHud.Voted;

        // Recorded once per ballot. Voted > 0 stops it firing when Expected is 0 and nobody has
        // voted.
        if (_allInAt < 0 && VoteHud.Voted >= VoteHud.Expected && VoteHud.Voted > 0) _allInAt = now;
        // The drum plays once, either in the last second or 0.5 s after everyone has voted, and
        // never after the result.
        if (!over && !_drummed && (VoteHud.LocalCloses - now <= 1f || (_allInAt >= 0 && now - _allInAt >= 0.5f)))
        {
            _drummed = true;
            VoteSfx.Drum();
        }

        // settle eases 0 to 1 over 0.45 s after the result. fade stays 1 until 2.65 s after the
        // result and reaches 0 at 3 s.
        float settle = over ? EaseInOut(Mathf.Clamp01((now - VoteHud.ResultAt) / 0.45f)) : 0f;
        float fade = over ? Mathf.Clamp01((3f - (now - VoteHud.ResultAt)) / 0.35f) : 1f;
        // The whole overlay fades in over 0.25 s from the start of the vote, multiplied by the
        // post-result fade.
        _group.alpha = Mathf.Clamp01((now - opened) / 0.25f) * fade;

        _header.text = over ? "NEXT MAP: " + (VoteHud.WinnerTitle ?? "").ToUpperInvariant() : "VOTE FOR THE NEXT MAP";
        _footerPill.gameObject.SetActive(!over);
        _footer.text = $"Press <color=#FFB752>1-{_count}</color>, <color=#FFB752>click</color> a card or use the <color=#FFB752>D-pad</color>" +
            $"     {VoteHud.Voted}/{VoteHud.Expected} voted";
        // Rounded up and never negative, so 2.1 s left shows 3.
        int seconds = Mathf.CeilToInt(Mathf.Max(0f, VoteHud.LocalCloses - now));
        if (seconds != _lastSecond)
        {
            _lastSecond = seconds;
            _secondAt = now;
            // Ticks only for the last three seconds.
            if (!over && seconds is >= 1 and <= 3) VoteSfx.Tick(seconds);
        }

        _timerChip.gameObject.SetActive(!over);
        _timer.text = seconds.ToString();
        // The scale jumps when the digit changes and relaxes over 0.3 s: by 25% in the last three
        // seconds, otherwise by 8%. For example, 0.15 s after a change at 2 the scale is 1.125.
        float timerScale = 1f + (1f - Mathf.Clamp01((now - _secondAt) / 0.3f)) * (seconds <= 3 ? 0.25f : 0.08f);
        _timerChip.localScale = new Vector3(timerScale, timerScale, 1f);

        // The winner moves to the last slot so it draws on top.
        if (over && !_raised)
        {
            // Done once per ballot. The bound check keeps the index inside _cards.
            _raised = true;
            if (VoteHud.Winner < 4) _cards[VoteHud.Winner].Rt.SetAsLastSibling();
        }

        for (int i = 0; i < 4; i++)
        {
            Card c = _cards[i];
            // Cards not on this ballot were deactivated by Fill.
            if (!c.Rt.gameObject.activeSelf) continue;

            bool mine = VoteHud.Mine == i;
            bool winner = over && VoteHud.Winner == i;
            // A Counts array shorter than four is read as zero for the missing cards.
            int n = i < VoteHud.Counts.Length ? VoteHud.Counts[i] : 0;

            if (n != c.LastCount) { c.LastCount = n; c.PopAt = now; }
            c.Desc.text = n == 1 ? "1 vote" : n != 0 ? n + " votes" : "<alpha=#70>No votes yet";
            // The vote count text starts at 1.3× on each count change and shrinks back to 1 over
            // 0.25 s.
            float pop = 1f + 0.30f * (1f - Mathf.Clamp01((now - c.PopAt) / 0.25f));
            c.Desc.rectTransform.localScale = new Vector3(pop, pop, 1f);

            // Lift reaches full in about 0.17 s and Hov in 0.125 s. Hover peek is ignored on your
            // own card.
            c.Lift = Mathf.MoveTowards(c.Lift, mine && !over ? 1f : 0f, dt * 6f);
            float lift = EaseOut(c.Lift);
            c.Hov = Mathf.MoveTowards(c.Hov, hover == i && !mine ? 1f : 0f, dt * 8f);
            float peek = EaseOut(c.Hov);

            // Dealer slides the cards in one at a time.
            float dealIn = Mathf.Clamp01((now - opened - 0.08f * c.Slot) / 0.4f);
            // The bit per card index makes sure each card's deal sound plays once per ballot.
            if (dealIn > 0f && (_dealt & (1 << i)) == 0)
            {
                _dealt |= 1 << i;
                VoteSfx.Deal(c.Slot);
            }
            float slide = EaseOutBack(dealIn);
            // +x is right, +y is up. Cards enter from below, hence the negative y.
            float x = Slot(c.Slot), y = -20f + (1f - slide) * -760f + 24f * lift + 10f * peek;
            // While a card slides in it carries up to 14 extra degrees of rotation, which fade as
            // it lands.
            float z = Tilt[c.Slot] * (1f - lift) * (1f - 0.5f * peek) + (1f - slide) * 14f;
            float scale = 1f + 0.05f * lift + 0.03f * peek;
            // Alpha reaches full a third of the way into the deal.
            float alpha = Mathf.Clamp01(dealIn * 3f);

            if (over)
            {
                // The winner lerps to the centre, upright, at 1.12×. Losers sink 90 units and are
                // dimmed to 55% black.
                if (winner)
                {
                    x = Mathf.Lerp(x, 0f, settle);
                    y = Mathf.Lerp(y, -10f, settle);
                    z = Mathf.Lerp(z, 0f, settle);
                    scale = Mathf.Lerp(scale, 1.12f, settle);
                }
                else y -= 90f * settle;
            }

            c.Rt.anchoredPosition = new Vector2(x, y);
            c.Rt.localEulerAngles = new Vector3(0, 0, z);
            c.Rt.localScale = new Vector3(scale, scale, 1f);
            c.Group.alpha = alpha;
            c.Dim.color = new Color(0, 0, 0, over && !winner ? 0.55f * settle : 0f);
            // The shadow drops 10 units further as the card lifts, so it looks raised.
            c.Shadow.rectTransform.anchoredPosition = new Vector2(10f, -12f - 10f * lift);

            // The outline stays visible while a hover fades out. On your own card it pulses
            // between 0.5 and 1 alpha. On hover it follows peek up to 0.5.
            c.Outline.gameObject.SetActive(mine || winner || c.Hov > 0.01f);
            c.Outline.color = winner ? Gold : mine
                ? new Color(Gold.r, Gold.g, Gold.b, 0.75f + 0.25f * Mathf.Sin(now * 5f))
                : new Color(Gold.r, Gold.g, Gold.b, 0.5f * peek);

            // Your vote wins the key slot regardless of which number it is on.
            c.Pill.gameObject.SetActive(!over);
            // The pill widens to fit the YOUR VOTE label.
            c.Pill.sizeDelta = new Vector2(mine ? 190f : 96f, 46f);
            c.PillImg.color = mine ? Gold : Pill;
            // Numbers follow slot order. ReadInput sends any pick at or past the map count to the
            // random choice, so the random card's number selects it.
            c.Key.text = mine ? "YOUR VOTE" : (c.Slot + 1).ToString();
            c.Key.color = mine ? Brown : Color.white;
            c.Key.fontSize = mine ? 24 : 30;
            c.Crown.gameObject.SetActive(winner);
            if (winner)
            {
                // The crown grows in after a 0.3 s delay over 0.35 s with overshoot. Its sound
                // plays on the first frame it is visible.
                float crown = EaseOutBack(Mathf.Clamp01((now - VoteHud.ResultAt - 0.3f) / 0.35f));
                c.Crown.localScale = new Vector3(crown, crown, 1f);
                if (crown > 0f && !_crowned) { _crowned = true; VoteSfx.Crown(); }
            }
        }

        UpdateChips(dt);
    }

    /// <summary>
    /// Syncs voter chips with VoteHud.Voters in four steps. It drops chips of departed voters,
    /// records arrival order, lays out the placeholder row, then eases each chip toward a fanned
    /// spot below its chosen card.
    /// </summary>
    void UpdateChips(float dt)
    {
        // A null list counts as empty, so every chip is dropped.
        Voter[] voters = VoteHud.Voters ?? Array.Empty<Voter>();

        _drop.Clear();
        // Ids are collected first, because removing from a Dictionary while enumerating its keys
        // throws.
        foreach (int id in _chips.Keys)
        {
            bool found = false;
            for (int v = 0; v < voters.Length; v++) if (voters[v].ClientId == id) { found = true; break; }
            if (!found) _drop.Add(id);
        }
        // Removing from _seen shifts later arrivals left, which compacts the row.
        foreach (int id in _drop) { Destroy(_chips[id].Rt.gameObject); _chips.Remove(id); _seen.Remove(id); }

        // _seen keeps first-arrival order so the choosing-phase chips have
        // somewhere stable to sit before anybody votes.
        for (int v = 0; v < voters.Length; v++)
            if (!_seen.Contains(voters[v].ClientId)) _seen.Add(voters[v].ClientId);

        // For example, 4 expected with 5 seen gives 5 slots. The count is always 1..12.
        int slotCount = Mathf.Clamp(Mathf.Max(VoteHud.Expected, _seen.Count), 1, 12);
        while (_slots.Count < slotCount) _slots.Add(MakeChip(SlotSize));

        // Reused as players join and leave rather than destroyed each build.
        for (int s = 0; s < _slots.Count; s++)
        {
            Chip slot = _slots[s];
            // The whole row hides once a winner exists.
            bool on = s < slotCount && VoteHud.Winner < 0;
            slot.Rt.gameObject.SetActive(on);
            if (!on) continue;
            // A row centred on x = 0. With 3 slots, x is -40, 0 and 40.
            slot.Rt.anchoredPosition = new Vector2((s - (slotCount - 1) / 2f) * SlotGap, -447f);
            // Slots past the seen voters get the grey placeholder.
            ApplyFace(slot, s < _seen.Count ? Find(voters, _seen[s]) : null);
        }

        foreach (Voter v in voters)
        {
            if (!_chips.TryGetValue(v.ClientId, out Chip c))
            {
                c = MakeChip(ChipSize);
                _chips[v.ClientId] = c;
                int s = _seen.IndexOf(v.ClientId);
                // A new chip starts at its own slot, so it flies from the row to the card.
                c.Pos = s >= 0 && s < _slots.Count ? _slots[s].Rt.anchoredPosition : new Vector2(0f, -447f);
            }
            ApplyFace(c, v);

            int choice = v.Choice;
            // Voters without a valid visible choice have no chip on the cards, but their face
            // stays in the slot row.
            if (choice < 0 || choice > 3 || !_cards[choice].Rt.gameObject.activeSelf) { c.Rt.gameObject.SetActive(false); continue; }

            c.Rt.gameObject.SetActive(true);

            // Fanned along the card's own bottom edge by choice, then by client id.
            int rank = 0, total = 0;
            // Ranking by client id keeps the order stable regardless of list order. Ids 7, 3 and 9
            // on one card rank 1, 0 and 2.
            foreach (Voter o in voters)
                if (o.Choice == choice) { total++; if (o.ClientId < v.ClientId) rank++; }

            Card card = _cards[choice];
            float scale = card.Rt.localScale.x;
            float ang = card.Rt.localEulerAngles.z * Mathf.Deg2Rad;
            float cos = Mathf.Cos(ang), sin = Mathf.Sin(ang);
            // Offset -284 lies below the card's 250 half-height. For 3 chips, rank 0 sits at x -48
            // before scaling.
            Vector2 local = new Vector2((rank - (total - 1) / 2f) * ChipGap, -284f) * scale;
            // The offset is rotated by the card's current tilt and scaled by its current size, so
            // chips follow the card as it lifts or settles.
            Vector2 target = card.Rt.anchoredPosition + new Vector2(local.x * cos - local.y * sin, local.x * sin + local.y * cos);

            // Speed is 12× the remaining distance, with a floor of 60 units/s. At 100 units away
            // that is 1200 units/s, and the floor stops it from crawling near the end.
            float step = Mathf.Max(60f, Vector2.Distance(c.Pos, target) * 12f) * dt;
            c.Pos = Vector2.MoveTowards(c.Pos, target, step);
            c.Rt.anchoredPosition = c.Pos;
        }
    }

    /// <summary>
    /// Linear search by client id. Returns null when the id is absent.
    /// </summary>
    static Voter Find(Voter[] voters, int id)
    {
        for (int v = 0; v < voters.Length; v++) if (voters[v].ClientId == id) return voters[v];
        return null;
    }

    /// <summary>
    /// Repaints only when the cache key changes: id, whether a photo exists, and whether the chip
    /// is yours. A null voter paints the placeholder once.
    /// </summary>
    void ApplyFace(Chip ch, Voter v)
    {
        if (v == null)
        {
            if (ch.Id != int.MinValue)
            {
                ch.Id = int.MinValue; ch.HasAvatar = false; ch.Mine = false;
                ch.Face.sprite = _circle;
                ch.Face.color = new Color(0.28f, 0.27f, 0.28f, 0.8f);
                ch.Ring.color = new Color(0f, 0f, 0f, 0.35f);
                ch.Letter.text = "";
            }
            return;
        }

        Sprite photo = Avatars.Get(v.SteamId);
        bool mine = v.ClientId == VoteHud.LocalClientId;
        // HasAvatar is part of the key, so a chip repaints as soon as Avatars.Get first returns a
        // sprite.
        if (ch.Id == v.ClientId && ch.HasAvatar == (photo != null) && ch.Mine == mine) return;
        ch.Id = v.ClientId;
        ch.HasAvatar = photo != null;
        ch.Mine = mine;
        ch.Ring.color = mine ? Gold : Brown;

        if (photo != null)
        {
            ch.Face.sprite = photo;
            ch.Face.color = Color.white;
            ch.Letter.text = "";
        }
        else
        {
            ch.Face.sprite = _circle;
            // The double modulo keeps the index within 0..5 for negative ids: -7 gives -1, then 5.
            ch.Face.color = Palette[((v.ClientId % 6) + 6) % 6];
            string name = (v.Name ?? "").Trim();
            // A blank or null name shows "?".
            ch.Letter.text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?";
        }
    }

    /// <summary>
    /// The Id sentinel makes sure the first ApplyFace call repaints, even with a null voter. The
    /// ring is 8 units wider than the face, leaving a 4-unit border.
    /// </summary>
    Chip MakeChip(float size)
    {
        var c = new Chip();
        c.Id = int.MinValue + 1;
        c.Rt = Rect("Chip", _chipLayer, Mid, Mid, new Vector2(size, size));
        c.Ring = Img(Rect("Ring", c.Rt, Mid, Mid, new Vector2(size + 8, size + 8)), _circle, Brown);
        c.Face = Img(Rect("Face", c.Rt, Mid, Mid, new Vector2(size, size)), _circle, Color.white);
        c.Letter = Text(c.Rt, _title, size * 0.58f, new Vector2(0, 1), Color.white, size);
        Outline(c.Letter, 0.25f);
        return c;
    }

    /// <summary>
    /// Voter chips are destroyed. Slot chips are kept but get the "unpainted" Id so they repaint.
    /// </summary>
    void ResetChips()
    {
        foreach (Chip c in _chips.Values) if (c.Rt != null) Destroy(c.Rt.gameObject);
        _chips.Clear();
        _seen.Clear();
        foreach (Chip c in _slots) c.Id = int.MinValue + 1;
    }

    /// <summary>
    /// A 64×64 white disc. Alpha falls from 1 to 0 across the last pixel of radius, measured at
    /// pixel centres, which gives a soft edge. A centre at distance 31.5 gets half alpha.
    /// </summary>
    static Sprite MakeCircle()
    {
        const int s = 64;
        var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
        var px = new Color32[s * s];
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                float d = Mathf.Sqrt((x + 0.5f - s / 2f) * (x + 0.5f - s / 2f) + (y + 0.5f - s / 2f) * (y + 0.5f - s / 2f));
                px[y * s + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(s / 2f - d)));
            }
        tex.SetPixels32(px);
        tex.Apply();
        // Clamp stops sampling at the rim from wrapping to the opposite edge.
        tex.wrapMode = TextureWrapMode.Clamp;
        return UnityEngine.Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
    }

    // Keyboard digits and the pad d-pad round out the mouse.
    void ReadInput()
    {
        if (VoteHud.Winner >= 0) return;

        int pick = -1;

        var kb = Keyboard.current;
        if (kb != null)
        {
            if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) pick = 0;
            else if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) pick = 1;
            else if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) pick = 2;
            else if (kb.digit4Key.wasPressedThisFrame || kb.numpad4Key.wasPressedThisFrame) pick = 3;
        }

        var pad = Gamepad.current;
        if (pick < 0 && pad != null)
        {
            if (pad.dpad.left.wasPressedThisFrame) pick = 0;
            else if (pad.dpad.up.wasPressedThisFrame) pick = 1;
            else if (pad.dpad.right.wasPressedThisFrame) pick = 2;
            else if (pad.dpad.down.wasPressedThisFrame) pick = 3;
        }

        if (pick < 0) return;

        // With 2 maps, key 3 or 4 votes for VoteNet.Random.
        VoteHud.Vote(pick < VoteHud.Ballot.Maps.Length ? pick : VoteNet.Random);
    }

    /// <summary>
    /// Centres the row on zero. With 4 cards the slots are -570, -190, 190 and 570. With 3 they are
    /// -380, 0 and 380.
    /// </summary>
    float Slot(int slot) => (slot - (_count - 1) / 2f) * Gap;

    /// <summary>
    /// Card index stays the vote choice, while the random card takes the slot just after the maps.
    /// </summary>
    void Fill(Ballot b)
    {
        int maps = b.Maps.Length;
        _count = maps + 1;
        _raised = false;
        _lastSecond = -1;

        for (int i = 0; i < 4; i++)
        {
            Card c = _cards[i];
            bool isRandom = i == VoteNet.Random;
            bool show = isRandom || i < maps;
            c.Rt.gameObject.SetActive(show);
            if (!show) continue;

            // Restores index order, undoing the previous ballot's winner being moved to the top.
            c.Rt.SetSiblingIndex(i);
            c.Slot = isRandom ? maps : i;
            c.Lift = 0f;
            c.LastCount = 0;
            c.PopAt = -99f;

            c.Title.text = VoteHud.TitleOf(i).ToUpperInvariant();
            c.Face.sprite = Sprite(isRandom ? "Card-05-No_OutlineBackGround" : "Card-05-No_Outline");
            // A missing face sprite leaves a plain cream card.
            c.Face.color = c.Face.sprite != null ? Color.white : Cream;
            // Only the real maps get the framed photo.
            c.Frame.gameObject.SetActive(!isRandom);
            Sprite icon = isRandom ? null : VoteHud.IconOf(i);
            c.Photo.sprite = icon;
            c.Photo.color = icon != null ? Color.white : Brown;
            // A map with no icon shows a brown box with "?".
            c.Missing.text = icon == null ? "?" : "";
            // The random card has no photo frame, so its count text sits lower.
            c.Desc.rectTransform.anchoredPosition = new Vector2(0, isRandom ? -138f : -72f);
        }
    }

    // Base-game art throughout.

    void Build()
    {
        _sprites = new Dictionary<string, Sprite>();
        foreach (var sp in Resources.FindObjectsOfTypeAll<Sprite>())
            if (sp != null && !_sprites.ContainsKey(sp.name)) _sprites[sp.name] = sp;
        var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        _title = fonts.FirstOrDefault(f => f != null && f.name == "Caprasimo");
        _body = fonts.FirstOrDefault(f => f != null && f.name == "BreeSerif-Regular SDF") ?? _title;

        _canvas = new GameObject("MapVoteHud");
        // Keeps the overlay alive across scene loads. OnDestroy removes it.
        UnityEngine.Object.DontDestroyOnLoad(_canvas);

        // ScreenSpaceOverlay beats any world-space canvas regardless, so
        // the only ordering that matters is against other overlay canvases.
        var canvas = _canvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 420;

        var scaler = _canvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scales by height alone, relative to 1080.
        scaler.matchWidthOrHeight = 1f;

        var root = Rect("Root", _canvas.transform, Vector2.zero, Vector2.one, Vector2.zero);
        // A translucent backdrop. Nothing here blocks raycasts, and mouse hover comes from
        // VoteMouse instead.
        Img(root, null, new Color(0, 0, 0, 0.5f));
        _group = root.gameObject.AddComponent<CanvasGroup>();
        _group.blocksRaycasts = false;

        _header = Text(root, _title, 72, new Vector2(0, 440), Color.white, 1600);
        Outline(_header, 0.22f);

        _timerChip = Rect("Timer", root, Mid, Mid, new Vector2(120, 120));
        _timerChip.anchoredPosition = new Vector2(0, 330);
        var ring = Img(_timerChip, Sprite("numberspot"), Red);
        // A found sprite is drawn untinted. Otherwise the red fill stays on a plain square.
        if (ring.sprite != null) ring.color = Color.white;
        ring.preserveAspect = true;
        _timer = Text(_timerChip, _title, 56, new Vector2(0, 2), Color.white, 120);
        Outline(_timer, 0.3f);

        _footerPill = Rect("Footer", root, Mid, Mid, new Vector2(880, 64));
        _footerPill.anchoredPosition = new Vector2(0, -385);
        var pillImg = Img(_footerPill, Sprite("ButtonMain"), new Color(0.10f, 0.10f, 0.10f, 0.8f));
        Sliced(pillImg, 30f);
        _footer = Text(_footerPill, _body, 31, Vector2.zero, Color.white, 860);

        var cards = Rect("Cards", root, Mid, Mid, Vector2.zero);
        for (int i = 0; i < 4; i++) _cards[i] = MakeCard(cards, i);

        _circle = MakeCircle();
        _chipLayer = Rect("Chips", root, Mid, Mid, Vector2.zero);
    }

    /// <summary>
    /// Children are added in draw order. The Dim layer sits above the content, so dimming darkens
    /// everything but the crown, which comes after it.
    /// </summary>
    Card MakeCard(RectTransform parent, int i)
    {
        var c = new Card();
        c.Rt = Rect("Card" + i, parent, Mid, Mid, new Vector2(CardW, CardH));
        c.Group = c.Rt.gameObject.AddComponent<CanvasGroup>();

        c.Shadow = Img(Rect("Shadow", c.Rt, Mid, Mid, new Vector2(CardW, CardH)), Sprite("Card-05-No_Outline"), new Color(0, 0, 0, 0.65f));
        c.Outline = Sliced(Img(Rect("Outline", c.Rt, Mid, Mid, new Vector2(CardW + 16, CardH + 16)), Sprite("ButtonMainOutline_16px"), Gold), 8f);

        c.Face = Img(Rect("Face", c.Rt, Mid, Mid, new Vector2(CardW, CardH)), null, Cream);

        var banner = Rect("Banner", c.Rt, Mid, Mid, new Vector2(372, 92));
        banner.anchoredPosition = new Vector2(0, 191f);
        var bannerImg = Img(banner, Sprite("FlatBanner"), Red);
        if (bannerImg.sprite != null) bannerImg.color = new Color(0.8f, 0.28f, 0.24f);
        c.Title = Text(banner, _title, 34, new Vector2(0, 4), Color.white, 276);
        // Long titles shrink between 20 and 34.
        c.Title.enableAutoSizing = true;
        c.Title.fontSizeMin = 20;
        c.Title.fontSizeMax = 34;

        c.Frame = Rect("Frame", c.Rt, Mid, Mid, new Vector2(292, 168));
        c.Frame.anchoredPosition = new Vector2(0, 68f);
        Img(c.Frame, null, Brown);
        c.Photo = Img(Rect("Photo", c.Frame, Mid, Mid, new Vector2(282, 158)), null, Color.white);
        c.Photo.preserveAspect = true;
        c.Missing = Text(c.Photo.rectTransform, _title, 90, Vector2.zero, Gold, 244);

        c.Desc = Text(c.Rt, _body, 32, new Vector2(0, -72f), Ink, 300);

        c.Pill = Rect("Key", c.Rt, Mid, Mid, new Vector2(96, 46));
        c.Pill.anchoredPosition = new Vector2(0, -192f);
        c.PillImg = Img(c.Pill, Sprite("ButtonMain"), Pill);
        Sliced(c.PillImg, 30f);
        c.Key = Text(c.Pill, _title, 30, new Vector2(0, 1), Color.white, 190);

        // Uses the card-shaped sprite and stays clear until the card loses.
        c.Dim = Img(Rect("Dim", c.Rt, Mid, Mid, new Vector2(CardW, CardH)), Sprite("Card-05-No_Outline"), Color.clear);

        c.Crown = Rect("Crown", c.Rt, Mid, Mid, new Vector2(120, 110));
        c.Crown.anchoredPosition = new Vector2(0, 308f);
        var crown = Img(c.Crown, Sprite("Crown_Icon"), Gold);
        crown.preserveAspect = true;
        c.Crown.gameObject.SetActive(false);

        return c;
    }

    /// <summary>
    /// Null before Build runs or when no sprite has that name.
    /// </summary>
    Sprite Sprite(string name) => _sprites != null && _sprites.TryGetValue(name, out var s) ? s : null;

    static Image Img(RectTransform rt, Sprite sp, Color c)
    {
        var im = rt.gameObject.AddComponent<Image>();
        im.sprite = sp;
        im.color = c;
        im.raycastTarget = false;
        return im;
    }

    /// <summary>
    /// Without a sprite the image stays Simple.
    /// </summary>
    static Image Sliced(Image im, float ppuMul)
    {
        if (im.sprite == null) return im;
        im.type = Image.Type.Sliced;
        im.pixelsPerUnitMultiplier = ppuMul;
        return im;
    }

    static void Outline(TextMeshProUGUI t, float width)
    {
        t.outlineWidth = width;
        t.outlineColor = Brown;
    }

    /// <summary>
    /// Quadratic ease-out. EaseInOut is smoothstep.
    /// </summary>
    static float EaseOut(float t) => 1f - (1f - t) * (1f - t);
    static float EaseInOut(float t) => t * t * (3f - 2f * t);
    /// <summary>
    /// Returns 0 at 0 and 1 at 1, with overshoot between them: 0.5 maps to 1.05.
    /// </summary>
    static float EaseOutBack(float t)
    {
        t -= 1f;
        return 1f + t * t * (2.4f * t + 1.4f);
    }

    /// <summary>
    /// Splits 0xRRGGBB into channels with alpha 1.
    /// </summary>
    static Color Hex(int rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);

    /// <summary>
    /// With centre anchors, size is the rect's size. With stretch anchors and zero size, the rect
    /// fills its parent.
    /// </summary>
    static RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var r = (RectTransform)go.transform;
        r.SetParent(parent, false);
        r.anchorMin = min;
        r.anchorMax = max;
        r.sizeDelta = size;
        r.anchoredPosition = Vector2.zero;
        return r;
    }

    /// <summary>
    /// The box height is 1.4× the font size. Text doesn't wrap and ends in an ellipsis when it
    /// overflows.
    /// </summary>
    static TextMeshProUGUI Text(RectTransform parent, TMP_FontAsset font, float size, Vector2 pos, Color c, float width)
    {
        var r = Rect("Text", parent, Mid, Mid, new Vector2(width, size * 1.4f));
        r.anchoredPosition = pos;
        var t = r.gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font;
        t.fontSize = size;
        t.color = c;
        t.alignment = TextAlignmentOptions.Center;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false;
        return t;
    }

    /// <summary>
    /// The generated texture and sprite are objects of their own, separate from the canvas, so they
    /// are destroyed explicitly.
    /// </summary>
    void OnDestroy()
    {
        if (_canvas != null) Destroy(_canvas);
        if (_circle != null)
        {
            if (_circle.texture != null) Destroy(_circle.texture);
            Destroy(_circle);
        }
    }
}
