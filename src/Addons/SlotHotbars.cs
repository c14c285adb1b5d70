/*
 * Shows two short rows of HUD cells beside the Forsaken power, each cell showing a fixed position
 * of the local player's inventory, and uses that item when the cell's shortcut is pressed. Each
 * frame, Update shows any pending slot message once, uses the item under a pressed shortcut, and
 * then at most every RefreshInterval seconds resyncs utility effects and redraws. A frame in which
 * a shortcut fired skips that wait. Cells are cloned once from the vanilla hotkey bar's element
 * prefab (Build), styled once the power box has a measurable size (StyleLikePower), then placed
 * and filled on each refresh (DrawBars). HotkeyFiring is a per-frame cached flag shared by Update
 * and the GetButtonDown postfix, which hides the game's own button presses in any frame a slot
 * shortcut fires.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using UnityEngine;
using UnityEngine.UI;

namespace IxraRio.Addons;

// Draws two short rows of cells beside the lower-left Forsaken power, each mirroring a fixed position
// of the player's own inventory. A slot's hotkey uses the item at that position.
internal sealed class SlotBars : MonoBehaviour
{
    /// <summary>
    /// Indexed by slot index. Build fills only the indexes listed in s_bars and the rest stay null,
    /// which is why StyleLikePower and KeysChanged skip null entries.
    /// </summary>
    private readonly Cell[] _cells = new Cell[40];
    /// <summary>
    /// Built lazily by the first TakesInput call and then reused for the rest of the session.
    /// </summary>
    private static System.Func<Player, bool> s_takeInput;

    /// <summary>
    /// Indexed by slot index, like _cells. A shortcut whose MainKey is None counts as unbound:
    /// IsDown rejects it and KeyText gives it an empty label.
    /// </summary>
    public static readonly BepInEx.Configuration.KeyboardShortcut[] Keys = new BepInEx.Configuration.KeyboardShortcut[40];
    /// <summary>
    /// Frame that s_firing was worked out for. -1 never matches Time.frameCount, so the first read
    /// always computes.
    /// </summary>
    private static int                                              s_frame = -1;
    /// <summary>
    /// Last computed HotkeyFiring answer. Update also reads it directly so that a firing frame
    /// bypasses the refresh throttle.
    /// </summary>
    private static bool                                             s_firing;

    /// <summary>
    /// Root-space gap between the power's rightmost edge and the bars' start point. The first
    /// cell's centre sits half a cell pitch further right.
    /// </summary>
    private const float GapAfterPower   = 16f;
    private const float CellGap         = 6f;
    private const float RowGap          = 6f;
    /// <summary>
    /// Font size that stands in when the power's cooldown or name text gives no usable size.
    /// </summary>
    private const float KeyFontPx       = 14f;
    private const float AmmoGap         = 2f;
    private const float AmmoPad         = 4f;
    /// <summary>
    /// Ammo text is the key font times this, but never below 10. A key font of 14 gives 11.2, and a
    /// key font of 10 gives 10.
    /// </summary>
    private const float AmmoFontFactor  = 0.8f;
    /// <summary>
    /// Seconds of unscaled time between redraws, so the refresh keeps running while the game is
    /// paused or slowed.
    /// </summary>
    private const float RefreshInterval = 0.1f;

    // Slot indexes of each bar, its row counted upwards from the first, and whether its cells show
    // their amount below the cell instead of a key label.
    private static readonly (int[] Slots, int Row, bool AmountBelow)[] s_bars =
    {
        (new[] { 0, 1, 2 }, 0, false),
        (new[] { 8, 9, 10 }, 1, true)
    };

    /// <summary>
    /// Full-stretch container under the HUD root that holds every cell. It is null until Build
    /// succeeds and is set back to null when Build fails.
    /// </summary>
    private RectTransform _root;
    private HotkeyBar     _vanilla;
    /// <summary>
    /// Unscaled time at which the next refresh may run.
    /// </summary>
    private float         _next;
    /// <summary>
    /// Counts DrawBars exceptions so that only the first three are logged. It is never reset.
    /// </summary>
    private int           _barErrors;
    /// <summary>
    /// Set once StyleLikePower succeeds. Build resets it so that new cells are styled again.
    /// </summary>
    private bool          _styled;
    /// <summary>
    /// Measured side of the power box in root units. While it is 0, DrawBars falls back to the
    /// vanilla bar's element spacing.
    /// </summary>
    private float         _cellSide;
    /// <summary>
    /// Vertical distance between bar rows. While it is 0, DrawBars uses 1.6 cell pitches instead.
    /// </summary>
    private float         _rowStep;
    /// <summary>
    /// Number of failed styling attempts. It paces StyleCheck's log and is reported when styling
    /// succeeds.
    /// </summary>
    private int           _styleTries;

    /// <summary>
    /// True when any shown slot's hotkey went down this frame. It is worked out once per frame
    /// and cached because the GetButtonDown postfix asks on every button query. Every read within
    /// one frame gets the same answer.
    /// </summary>
    public static bool HotkeyFiring
    {
        get
        {
            if (Time.frameCount == s_frame)
            {
                return s_firing;
            }

            // The cache is claimed before any check, so an early false return is also cached for
            // the rest of this frame.
            s_frame = Time.frameCount;
            s_firing = false;
            if (!InventorySlots.Active)
            {
                return false;
            }

            // Only a pressed shortcut whose slot is currently shown counts. The scan stops at the
            // first match.
            for (int i = 0; i < Keys.Length; i++)
            {
                if (IsDown(Keys[i]) && SlotLayout.IsShown(i, Runtime.Settings.Slots))
                {
                    s_firing = true;
                    break;
                }
            }
            return s_firing;
        }
    }

    /// <summary>
    /// True when the main key went down this frame while every listed modifier is held. Extra held
    /// keys do not reject the press, and nothing fires while CraftSearch.Typing is set.
    /// </summary>
    private static bool IsDown(BepInEx.Configuration.KeyboardShortcut k)
    {
        if (k.MainKey == KeyCode.None || CraftSearch.Typing || !UnityInput.Current.GetKeyDown(k.MainKey))
        {
            return false;
        }

        foreach (KeyCode m in k.Modifiers)
        {
            if (!UnityInput.Current.GetKey(m))
            {
                return false;
            }
        }
        return true;
    }

    private void Update()
    {
        using Perf.Scope _ = Perf.Measure(Perf.Feature.SlotHotbar);
        // The order below matters: show the message, use the hotkeys, apply the throttle, sync
        // effects, draw. A press therefore takes effect on the same frame the bars are redrawn.
        Player             player = Player.m_localPlayer;
        bool               active = player != null && !player.IsDead() && InventorySlots.Active;

        // The message waits until both a player and the message HUD exist. Clearing it afterwards
        // means it is shown only once.
        if (player != null && InventorySlots.PendingMessage != null && MessageHud.instance != null)
        {
            player.Message(MessageHud.MessageType.Center, InventorySlots.PendingMessage);
            InventorySlots.PendingMessage = null;
        }

        // TakesInput comes last so that a shortcut typed into chat, the console or a menu uses
        // nothing. The press is still swallowed by the postfix.
        if (active && HotkeyFiring && TakesInput(player))
        {
            UseHotkeys(player);
        }

        // s_firing holds the most recently computed answer. When it is true, the redraw runs at
        // once, so the used item's cell updates without waiting up to 0.1 s.
        if (Time.unscaledTime < _next && !s_firing)
        {
            return;
        }

        // Schedules the next refresh before the work runs, so a step that throws is still retried
        // only at the normal pace.
        _next = Time.unscaledTime + RefreshInterval;
        // Each step has its own try, so a failure while syncing effects does not skip the redraw.
        try
        {
            InventorySlots.SyncUtilityEffects(player);
        }
        catch (Exception ex)
        {
            Log.Debug("Extra utility effects: " + ex.Message);
        }

        try
        {
            // Passing null when inactive (dead, no player, or slots off) makes DrawBars hide the
            // root instead of drawing.
            DrawBars(active ? player : null);
        }
        catch (Exception ex)
        {
            // Post-increment logs at counts 0, 1 and 2, which gives exactly three messages.
            if (_barErrors++ < 3)
            {
                Log.Debug("Potion bar: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    private static bool TakesInput(Player player)
    {
        if (s_takeInput == null)
        {
            // Looked up by reflection once. With a null target and virtualCall set, MethodDelegate
            // gives an open delegate whose first argument is the Player instance.
            MethodInfo      take = AccessTools.Method(typeof(Player), "TakeInput", Type.EmptyTypes);
            s_takeInput = take != null
                ? AccessTools.MethodDelegate<System.Func<Player, bool>>(take, null, true)
                : _ => !Console.IsVisible() && !Chat.instance.HasFocus() && !Menu.IsVisible();
        }

        return s_takeInput(player);
    }

    /// <summary>
    /// Uses at most one item per frame: the first pressed shortcut, in index order, whose slot is
    /// shown.
    /// </summary>
    private static void UseHotkeys(Player player)
    {
        Inventory              inventory = player.GetInventory();
        SlotLayout.Options     options   = Runtime.Settings.Slots;
        for (int i = 0; i < Keys.Length; i++)
        {
            if (!IsDown(Keys[i]) || !SlotLayout.IsShown(i, options))
            {
                continue;
            }

            // Maps the slot index to its inventory grid cell.
            SlotLayout.Position(i, out int x, out int y);
            ItemDrop.ItemData item = inventory.GetItemAt(x, y);
            if (item != null)
            {
                player.UseItem(null, item, false);
            }

            // The loop stops even when the slot is empty. With shortcuts 0 and 1 both pressed and
            // slot 0 empty, nothing is used.
            break;
        }
    }

    // Styles the cells like the Forsaken power: same frame size and backdrop, text sized from the
    // power's own labels. Returns false while the HUD's power layout is not ready yet.
    private bool StyleLikePower()
    {
        Hud hud = Hud.instance;
        if (hud == null || hud.m_gpIcon == null)
        {
            StyleCheck("no Forsaken power icon yet");
            return false;
        }

        // Falls back to the icon's own rect when no box image could be found behind it.
        Image   box = PowerBox(hud);
        RectTransform boxTr = box != null ? box.rectTransform : hud.m_gpIcon.rectTransform;
        Vector3[]     corners = new Vector3[4];
        // corners[0] is bottom-left and corners[2] is top-right in world space. Both are converted
        // into the root's local space so every size below is in root units.
        boxTr.GetWorldCorners(corners);
        Vector2 o = _root.InverseTransformPoint(corners[0]);
        Vector2 t = _root.InverseTransformPoint(corners[2]);
        // The smaller side is used, so a non-square box still gives a square cell.
        float   frame = Mathf.Min(Mathf.Abs(t.x - o.x), Mathf.Abs(t.y - o.y));
        // A box of 1 unit or less means the HUD layout has not run yet. Returning false makes
        // DrawBars retry on the next refresh.
        if (frame <= 1f)
        {
            StyleCheck($"Forsaken power box has no size yet ({frame:0.0})");
            return false;
        }

        _cellSide = frame;
        float keyFont  = PowerTextSize(hud);
        PowerNameLine(hud, out float nameTop, out float nameSize);
        // Worked example: frame 64, key font 14, name centre 20 above the box top, name size 16.
        // That gives 64 + 18 + 20 + 8 + 6 = 116 between rows. A name below the box top adds
        // nothing here.
        _rowStep = frame + (keyFont + 4f) + Mathf.Max(0f, nameTop - t.y) + nameSize * 0.5f + RowGap;
        // Kept unclamped, because the amount label is placed at the name's real height even when
        // that is below the box top.
        float nameClearance = nameTop - t.y;
        foreach (Cell cell in _cells)
        {
            if (cell == null)
            {
                continue;
            }

            var go = cell.Go.transform as RectTransform;
            // Rescale the whole cell so its own art matches the measured power box.
            float native = Mathf.Min(go.rect.width, go.rect.height);
            // The scale maps the prefab's native size onto the measured box. For example, native
            // 70 and frame 56 give 0.8. Later sizes are divided by this scale, so a 14-unit key
            // font becomes 17.5 in cell space and shows as 14.
            float scale  = native > 0f ? frame / native : 1f;
            go.localScale = new Vector3(scale, scale, 1f);
            Image    bg   = CellBackground(cell);
            if (bg != null)
            {
                // Copies the power box's look, or a translucent black when no box was found.
                bg.canvasRenderer.SetColor(Color.white);
                if (box != null)
                {
                    bg.sprite                = box.sprite;
                    bg.overrideSprite        = box.overrideSprite;
                    bg.type                  = box.type;
                    bg.color                 = box.color;
                    bg.material              = box.material;
                    bg.pixelsPerUnitMultiplier = box.pixelsPerUnitMultiplier;
                }
                else
                {
                    bg.color = new Color(0f, 0f, 0f, 0.5f);
                }
            }

            // Cells that show their amount below get it under the cell, in the key label's place.
            if (cell.Amount != null && cell.AmountBelow)
            {
                RectTransform at = cell.Amount.rectTransform;
                at.anchorMin                 = new Vector2(0f, 0f);
                at.anchorMax                 = new Vector2(1f, 0f);
                at.pivot                     = new Vector2(0.5f, 1f);
                // The negative y from a bottom-edge anchor with a top pivot puts the label's top
                // AmmoGap units below the cell.
                at.anchoredPosition          = new Vector2(0f, -AmmoGap / scale);
                at.sizeDelta                 = new Vector2(0f, (AmmoFont(keyFont) + AmmoPad) / scale);
                cell.Amount.enableAutoSizing = false;
                cell.Amount.fontSize         = AmmoFont(keyFont) / scale;
                cell.Amount.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                cell.Amount.overflowMode     = TMPro.TextOverflowModes.Overflow;
                cell.Amount.alignment        = TMPro.TextAlignmentOptions.Top;
                cell.Amount.color            = Color.white;
            }
            else if (cell.Amount != null)
            {
                // Other cells show the amount at the height of the power's name line.
                RectTransform at = cell.Amount.rectTransform;
                at.anchorMin                 = new Vector2(0f, 1f);
                at.anchorMax                 = new Vector2(1f, 1f);
                at.pivot                     = new Vector2(0.5f, 0.5f);
                // Anchored to the cell's top edge. Because the cell's top lines up with the box's
                // top, this offset puts the label's centre at the power name's height.
                at.anchoredPosition          = new Vector2(0f, nameClearance / scale);
                at.sizeDelta                 = new Vector2(0f, (nameSize + 6f) / scale);
                cell.Amount.enableAutoSizing = false;
                cell.Amount.fontSize         = nameSize / scale;
                cell.Amount.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                cell.Amount.overflowMode     = TMPro.TextOverflowModes.Overflow;
                cell.Amount.alignment        = TMPro.TextAlignmentOptions.Center;
                cell.Amount.color            = Color.white;
            }

            // The key label takes the same spot below the cell. Label gives AmountBelow cells an
            // empty key text, so the two never overlap.
            if (cell.Binding != null)
            {
                cell.Binding.color = Color.white;
                RectTransform bt = cell.Binding.rectTransform;
                bt.anchorMin = new Vector2(0f, 0f);
                bt.anchorMax = new Vector2(1f, 0f);
                bt.pivot     = new Vector2(0.5f, 1f);
                bt.anchoredPosition = new Vector2(0f, -AmmoGap / scale);
                bt.sizeDelta = new Vector2(0f, (keyFont + AmmoPad) / scale);
                cell.Binding.enableAutoSizing = false;
                cell.Binding.fontSize         = keyFont / scale;
                cell.Binding.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                cell.Binding.overflowMode     = TMPro.TextOverflowModes.Overflow;
                cell.Binding.alignment        = TMPro.TextAlignmentOptions.Top;
            }
        }

        Log.Debug($"Potion bar: styled like the Forsaken power after {_styleTries} tries: box {frame:0.0}, background {(box != null ? box.sprite.name : "none")}, key text {keyFont:0.0}, amount text {nameSize:0.0}; ammo bar {_rowStep:0.0} above it.");
        return true;
    }

    private static float AmmoFont(float keyFont)
    {
        // Floors the ammo font at 10 so small HUD scales keep it readable.
        return Mathf.Max(10f, keyFont * AmmoFontFactor);
    }

    private void StyleCheck(string why)
    {
        // Logs on tries 1, 51, 101 and so on, because the counter is read before it is
        // incremented.
        if (_styleTries++ % 50 == 0)
        {
            Log.Debug($"Potion bar: not styled yet, {why} (try {_styleTries}).");
        }
    }

    // Where the Forsaken power's name line sits, in the root's space: its vertical centre and its
    // font size. Without a name, a point above the power panel and KeyFontPx stand in.
    private void PowerNameLine(Hud hud, out float centreY, out float size)
    {
        TMPro.TMP_Text name = hud.m_gpName;
        Vector3[] corners = new Vector3[4];
        if (name == null)
        {
            // Without a name text, the fallback height is 12 units above the power root's top-left
            // corner.
            hud.m_gpRoot.GetWorldCorners(corners);
            centreY = _root.InverseTransformPoint(corners[1]).y + 12f;
            size    = KeyFontPx;
            return;
        }

        Vector3 wc;
        // Text bounds are used only when the text has characters. Otherwise the rect's centre is
        // used.
        if (name.textInfo != null && name.textInfo.characterCount > 0)
        {
            Bounds b = name.textBounds;
            wc = name.rectTransform.TransformPoint(b.center);
        }
        else
        {
            name.rectTransform.GetWorldCorners(corners);
            wc = (corners[0] + corners[2]) * 0.5f;
        }
        centreY = _root.InverseTransformPoint(wc).y;

        float  gs = Mathf.Abs(name.rectTransform.lossyScale.y);
        float  fs = Mathf.Abs(_root.lossyScale.y);
        // The name's font size is carried into root units by the ratio of world scales. Size 20 at
        // a scale of 0.5 under a root at scale 1 becomes 10. A zero root scale keeps the raw size.
        size = name.fontSize > 0f ? (fs > 0f ? name.fontSize * gs / fs : name.fontSize) : KeyFontPx;
    }

    // The size of the Forsaken power's cooldown text in the root's space, used for the cells' key
    // and ammo labels; KeyFontPx stands in while it has none.
    private float PowerTextSize(Hud hud)
    {
        TMPro.TMP_Text cooldown = hud.m_gpCooldown;
        if (cooldown == null || cooldown.fontSize <= 0f)
        {
            return KeyFontPx;
        }

        // Same world-scale conversion as PowerNameLine, so key labels match the cooldown text on
        // screen.
        float gs = Mathf.Abs(cooldown.rectTransform.lossyScale.y);
        float fs = Mathf.Abs(_root.lossyScale.y);
        return fs > 0f ? cooldown.fontSize * gs / fs : cooldown.fontSize;
    }

    // The box behind the Forsaken power icon: the smallest image under the power's root that covers
    // the icon's centre and is at least as large as the icon. Picked by area, so sprite names do
    // not matter.
    private static Image PowerBox(Hud hud)
    {
        Vector3[] corners = new Vector3[4];
        hud.m_gpIcon.rectTransform.GetWorldCorners(corners);
        Vector3 iconCenter = (corners[0] + corners[2]) * 0.5f;
        // The icon's area in world units, which is the minimum size a candidate box must reach.
        float   iconArea   = Mathf.Abs((corners[2].x - corners[0].x) * (corners[2].y - corners[0].y));
        Image   picked     = null;
        float   pickedArea = float.MaxValue;
        foreach (Image img in hud.m_gpRoot.GetComponentsInChildren<Image>(true))
        {
            // The icon itself and images without a sprite can never be the box.
            if (img == hud.m_gpIcon || img.sprite == null)
            {
                continue;
            }

            img.rectTransform.GetWorldCorners(corners);
            if (iconCenter.x < corners[0].x || iconCenter.x > corners[2].x || iconCenter.y < corners[0].y || iconCenter.y > corners[2].y)
            {
                continue;
            }

            float area = Mathf.Abs((corners[2].x - corners[0].x) * (corners[2].y - corners[0].y));
            // The 0.5 margin lets an image almost as large as the icon still count. Because equal
            // areas are skipped, the first image found wins a tie. The result is null when nothing
            // qualifies.
            if (area + 0.5f < iconArea || area >= pickedArea)
            {
                continue;
            }

            picked     = img;
            pickedArea = area;
        }

        return picked;
    }

    // The slot's own backdrop: the largest image that is not part of one of the prefab's named parts.
    private static Image CellBackground(Cell cell)
    {
        // Gathers whichever named parts the prefab actually has. Missing names are simply not
        // excluded.
        var parts = new System.Collections.Generic.HashSet<Transform>();
        foreach (string child in new[] { "icon", "durability", "equiped", "queued", "selected", "binding", "amount" })
        {
            Transform part = cell.Go.transform.Find(child);
            if (part != null)
            {
                parts.Add(part);
            }
        }

        Image picked     = null;
        float pickedArea = 0f;
        foreach (Image img in cell.Go.GetComponentsInChildren<Image>(true))
        {
            bool inner = false;
            // Walks from the image up to the cell root. Any image under a named part, or the part
            // itself, is skipped. The cell root's own Image never enters the loop and so remains a
            // candidate.
            for (Transform t = img.transform; t != null && t != cell.Go.transform; t = t.parent)
            {
                if (parts.Contains(t))
                {
                    inner = true;
                    break;
                }
            }

            if (inner)
            {
                continue;
            }

            Rect  rect = img.rectTransform.rect;
            float area = Mathf.Abs(rect.width * rect.height);
            // Strictly larger wins, so the first of equal-sized images is kept. The result is null
            // when only named parts have images, and styling then leaves the background alone.
            if (area > pickedArea)
            {
                picked     = img;
                pickedArea = area;
            }
        }

        return picked;
    }

    private void DrawBars(Player player)
    {
        // The vanilla hotkey bar is looked up once and cached; its element prefab is what the cells
        // are copied from.
        if (_vanilla == null && player != null && Hud.instance != null)
        {
            _vanilla = Hud.instance.GetComponentInChildren<HotkeyBar>();
        }

        // Without a player, the cached bar is treated as missing, so the next check hides the
        // root.
        HotkeyBar vanilla = player != null ? _vanilla : null;
        if (player == null || !Runtime.Settings.SlotHotbars || vanilla == null || vanilla.m_elementPrefab == null)
        {
            // The root is hidden, not destroyed, so the cells survive and reappear without a
            // rebuild.
            if (_root != null && _root.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(false);
            }

            return;
        }

        // Build runs only while there is no root. A failed Build leaves _root null, so the next
        // refresh tries again.
        if (_root == null && !Build(vanilla))
        {
            return;
        }

        if (!_root.gameObject.activeSelf)
        {
            _root.gameObject.SetActive(true);
        }

        Inventory          inventory = player.GetInventory();
        SlotLayout.Options options   = Runtime.Settings.Slots;

        if (!_styled)
        {
            // Styling is retried on every refresh until it succeeds once.
            _styled = StyleLikePower();
        }

        // Horizontal pitch between cell centres. For example, a 56-unit box plus 6 gives 62.
        float cell = _cellSide > 0f ? _cellSide + CellGap : vanilla.m_elementSpace;
        float step = _rowStep > 0f ? _rowStep : cell * 1.6f;
        if (!BarStart(out Vector2 start))
        {
            return;
        }

        foreach ((int[] bar, int row, bool below) in s_bars)
        {
            // Row 0 sits at the box's centre height. Each later row is one step higher, because UI
            // local y grows upward.
            float y = row * step;
            // n counts only shown cells, so hidden slots leave no gap. In the bar {8, 9, 10} with
            // 9 hidden, 8 is centred at 0.5 pitch and 10 at 1.5.
            int   n = 0;
            foreach (int i in bar)
            {
                // Never null here, because Build succeeded and filled every index listed in
                // s_bars.
                Cell   c          = _cells[i];
                SlotLayout.Position(i, out int x, out int iy);
                bool   layoutWithin = SlotLayout.IsShown(i, options);
                if (!layoutWithin)
                {
                    if (c.Go.activeSelf)
                    {
                        c.Go.SetActive(false);
                    }

                    continue;
                }

                ItemDrop.ItemData item = inventory.GetItemAt(x, iy);
                if (!c.Go.activeSelf)
                {
                    c.Go.SetActive(true);
                }

                var tr = (RectTransform)c.Go.transform;
                // Placed so the cell's rect centre lands on the slot point, whatever the prefab's pivot.
                var p = start + new Vector2((n++ + 0.5f) * cell, y);
                tr.localPosition = (Vector3)(p - Vector2.Scale(tr.rect.center, tr.localScale));
                // An empty inventory position still shows its cell, with icon, bar, amount and
                // marker hidden.
                if (item != null)
                {
                    Fill(c, item, player);
                }
                else
                {
                    Clear(c);
                }
            }
        }
    }

    // Where the bars start: right of whichever of the Forsaken power panel, its icon and its name
    // reaches furthest, at the height of the power's box.
    private bool BarStart(out Vector2 start)
    {
        start = Vector2.zero;
        Hud hud = Hud.instance;
        if (hud == null || hud.m_gpRoot == null)
        {
            return false;
        }

        // Starts at the lowest float and ends as the furthest right edge among the power root,
        // icon and name rects that exist.
        float      x   = float.MinValue;
        float      icY = 0f;
        Vector3[]  c   = new Vector3[4];
        foreach (RectTransform rt in new[] { (RectTransform)hud.m_gpRoot, hud.m_gpIcon != null ? hud.m_gpIcon.rectTransform : null, hud.m_gpName != null ? hud.m_gpName.rectTransform : null })
        {
            if (rt == null)
            {
                continue;
            }

            rt.GetWorldCorners(c);
            Vector2 a = _root.InverseTransformPoint(c[0]);
            Vector2 b = _root.InverseTransformPoint(c[2]);
            // Both corners are compared, so a rect flipped by negative scale still gives its right
            // edge.
            x             = Mathf.Max(x, Mathf.Max(a.x, b.x));
        }

        // The row is centred on the power's box rather than on the whole panel backdrop.
        Image box = hud.m_gpIcon != null ? PowerBox(hud) : null;
        (box != null ? box.rectTransform : (hud.m_gpIcon != null ? hud.m_gpIcon.rectTransform : hud.m_gpRoot)).GetWorldCorners(c);
        // The vertical centre of the box, or of the icon or power root when there is no box,
        // becomes the height of row 0.
        icY = _root.InverseTransformPoint((c[0] + c[2]) * 0.5f).y;

        // The result is always true once the power root exists, even if its rects have no size
        // yet.
        start = new Vector2(x + GapAfterPower, icY);
        return true;
    }

    /// <summary>
    /// Hides every per-item part of a cell whose inventory position is empty. Build guarantees all
    /// four parts exist.
    /// </summary>
    private static void Clear(Cell cell)
    {
        if (cell.Icon.gameObject.activeSelf)
        {
            cell.Icon.gameObject.SetActive(false);
        }

        if (cell.Durability.gameObject.activeSelf)
        {
            cell.Durability.gameObject.SetActive(false);
        }

        if (cell.Amount.gameObject.activeSelf)
        {
            cell.Amount.gameObject.SetActive(false);
        }

        if (cell.Equipped.activeSelf)
        {
            cell.Equipped.SetActive(false);
        }

        // Resetting the cached count forces Fill to rewrite the amount text when an item returns.
        cell.Stack = -1;
    }

    private static void Fill(Cell cell, ItemDrop.ItemData item, Player player)
    {
        if (!cell.Icon.gameObject.activeSelf)
        {
            cell.Icon.gameObject.SetActive(true);
        }

        // The icon is set on every refresh, so a different item moved into the slot shows at once.
        cell.Icon.sprite = item.GetIcon();

        // The durability bar shows only for items that use durability and are below their maximum.
        bool worn   = item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
        if (cell.Durability.gameObject.activeSelf != worn)
        {
            cell.Durability.gameObject.SetActive(worn);
        }

        if (worn)
        {
            if (item.m_durability <= 0f)
            {
                cell.Durability.SetValue(1f);
                // A broken item shows a full bar that alternates red and clear as sin(10·t)
                // changes sign, about every 0.31 s. It is sampled at each refresh.
                cell.Durability.SetColor(Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.clear);
            }
            else
            {
                cell.Durability.SetValue(item.GetDurabilityPercentage());
                cell.Durability.ResetColor();
            }
        }

        if (cell.Equipped.activeSelf != item.m_equipped)
        {
            cell.Equipped.SetActive(item.m_equipped);
        }

        // The amount shows only for stackable items, meaning a maximum stack above 1.
        bool many = item.m_shared.m_maxStackSize > 1;
        if (cell.Amount.gameObject.activeSelf != many)
        {
            cell.Amount.gameObject.SetActive(many);
        }

        // The text is rebuilt only when the count changes, for example to "7/20" for 7 of a
        // 20-stack.
        if (many && cell.Stack != item.m_stack)
        {
            cell.Amount.text = $"{item.m_stack}/{item.m_shared.m_maxStackSize}";
            cell.Stack       = item.m_stack;
        }

    }

    private bool Build(HotkeyBar vanilla)
    {
        // Parents under the HUD's root object, or beside the vanilla bar when that root is
        // missing.
        Transform host = Hud.instance.m_rootObject != null ? Hud.instance.m_rootObject.transform : vanilla.transform.parent;
        var bars = new GameObject("NCH_SlotBars", typeof(RectTransform))
        {
            layer = vanilla.gameObject.layer
        };
        _root         = (RectTransform)bars.transform;
        // Resets the styling state so the freshly cloned cells get measured and styled again.
        _styled       = false;
        _cellSide     = 0f;
        _styleTries   = 0;
        _root.SetParent(host, false);
        // Stretches the root over its whole parent with zero offsets, so it covers the host's full
        // rect.
        _root.anchorMin = Vector2.zero;
        _root.anchorMax = Vector2.one;
        _root.offsetMin = _root.offsetMax = Vector2.zero;

        foreach ((int[] bar, int row, bool below) in s_bars)
        {
            foreach (int i in bar)
            {
                var go = Instantiate(vanilla.m_elementPrefab, _root);
                var rt = (RectTransform)go.transform;
                // Anchors each cell to the bottom-left corner. DrawBars then places it with
                // localPosition.
                rt.anchorMin = rt.anchorMax = Vector2.zero;

                // The prefab's own children by name; the game's equipped marker is named "equiped".
                var cell = new Cell
                {
                    Go         = go,
                    Icon       = go.transform.Find("icon")?.GetComponent<Image>() as Image,
                    Durability = go.transform.Find("durability")?.GetComponent<GuiBar>(),
                    Amount     = go.transform.Find("amount")?.GetComponent<TMPro.TMP_Text>(),
                    Binding    = go.transform.Find("binding")?.GetComponent<TMPro.TMP_Text>(),
                    Equipped   = go.transform.Find("equiped")?.gameObject
                };

                // Icon, durability, amount and equipped marker are required, while the key label
                // is optional. Any required part missing destroys the whole root and returns
                // false.
                if (cell.Icon == null || cell.Durability == null || cell.Amount == null || cell.Equipped == null)
                {
                    Destroy(bars);
                    _root = null;
                    return false;
                }

                // The queued and selected markers are never shown here.
                go.transform.Find("queued")?.gameObject.SetActive(false);
                go.transform.Find("selected")?.gameObject.SetActive(false);

                // Set before Label runs, because Label reads it to decide whether to show a key.
                cell.AmountBelow = below;
                if (cell.Binding != null)
                {
                    cell.Binding.text = Label(cell, i);
                }

                // No transition and no clicks; the graphics keep their full colour.
                if (go.GetComponent<Button>() is { } button)
                {
                    button.transition  = Selectable.Transition.None;
                    button.interactable = false;
                    if (button.targetGraphic != null)
                    {
                        button.targetGraphic.canvasRenderer.SetColor(Color.white);
                    }
                }

                if (go.GetComponent<Image>() is { } bg)
                {
                    bg.canvasRenderer.SetColor(Color.white);
                }

                // Cells start hidden, and DrawBars shows only those whose slot is shown.
                go.SetActive(false);
                _cells[i] = cell;
            }
        }

        return true;
    }

    /// <summary>
    /// Rewrites the key labels after the shortcuts change. It does nothing before Build has created
    /// the cells.
    /// </summary>
    public static void KeysChanged(SlotBars bars)
    {
        if (bars == null || bars._root == null)
        {
            return;
        }

        // Cells that show their amount below get no key label.
        for (int i = 0; i < bars._cells.Length; i++)
        {
            if (bars._cells[i]?.Binding != null)
            {
                bars._cells[i].Binding.text = Label(bars._cells[i], i);
            }
        }
    }

    private static string Label(Cell cell, int index)
    {
        return cell.AmountBelow ? "" : KeyText(Keys[index]);
    }

    public static string KeyText(BepInEx.Configuration.KeyboardShortcut k)
    {
        if (k.MainKey == KeyCode.None)
        {
            return "";
        }

        // Number-row keys show as their digit, and other keys show as their enum name. LeftControl
        // with Alpha3 gives "Ctrl + 3", while F1 gives "F1".
        string main = k.MainKey >= KeyCode.Alpha0 && k.MainKey <= KeyCode.Alpha9 ? ((int)k.MainKey - (int)KeyCode.Alpha0).ToString() : k.MainKey.ToString();
        string mod  = "";
        foreach (KeyCode m in k.Modifiers)
        {
            // Left and right variants of Alt, Ctrl and Shift collapse to one word. Each modifier
            // is followed by " + " in the shortcut's own order.
            mod += (m is KeyCode.RightAlt or KeyCode.LeftAlt ? "Alt" : m is KeyCode.RightControl or KeyCode.LeftControl ? "Ctrl" : m is KeyCode.RightShift or KeyCode.LeftShift ? "Shift" : m.ToString()) + " + ";
        }

        return mod + main;
    }

    /// <summary>
    /// Handles to one cloned prefab's parts. Stack is the count last written to the amount text,
    /// and -1 means the text must be rewritten.
    /// </summary>
    private sealed class Cell
    {
        public GameObject          Go;
        public Image               Icon;
        public GuiBar              Durability;
        public TMPro.TMP_Text      Amount;
        public TMPro.TMP_Text      Binding;
        public GameObject          Equipped;
        public bool                AmountBelow;
        public int                 Stack = -1;
    }
}

// Swallows the game's button presses in the frames a slot hotkey fires, so the vanilla action
// behind the same key does not run on top.
[HarmonyPatch]
internal static class SlotHotkeyInputPatch
{
    /// <summary>
    /// Patches every ZInput.GetButtonDown overload whose first parameter is a string.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(ZInput), nameof(ZInput.GetButtonDown), m => Reflect.FirstParamIs<string>(m));

    private static void Postfix(ref bool __result)
    {
        // Only turns true into false. Because HotkeyFiring is cached per frame, many button
        // queries cost a single key scan.
        if (__result && SlotBars.HotkeyFiring)
        {
            __result = false;
        }
    }
}
