using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using TMPro;
using UnityEngine;

namespace IxraRio.Addons;

/// <summary>
/// Creature health as plain numbers: a copy of the bar's name label, placed under the
/// bar, shows current and maximum health. Optionally only the hovered creature's bar
/// stays visible (bosses and players excepted); the others fade out and are hidden.
/// </summary>
internal static class CreatureHealth
{
    private static readonly FieldInfo? s_huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
    /// <summary>
    /// Keyed by reference, so hud entries are matched by identity and not by any equality they
    /// define.
    /// </summary>
    private static readonly Dictionary<object, Label> s_byHud = new(ReferenceComparer<object>.Instance);
    /// <summary>
    /// -1 forces a scan on the first call.
    /// </summary>
    private static int s_lastCount = -1, s_lastRevision = -1;

    private sealed class Label
    {
        public TextMeshProUGUI? Text; // ours, clone of the name label
        public TextMeshProUGUI? Name; // theirs, the label the numbers are built from
        public GameObject? Gui;       // theirs, the panel the numbers belong to
        public Character? Character;  // the panel's subject
        public object? Data;          // their hud entry, for the hover timer
        public bool Placed;
        public bool AlwaysShown;      // bosses and players: shown without focus
        public bool Fading;
        public CanvasGroup? Group;
        public float FadeStart;
        public int Cur = -1, Max = -1, Revision = -1;
    }

    private static FieldInfo? s_character, s_name, s_gui, s_isMount, s_hoverTimer;

    /// <summary>Runs after the game has updated its creature bars: steps running fades every
    /// frame and refreshes the numbers on a short interval.</summary>
    public static void AfterUpdateHuds(EnemyHud hud)
    {
        var settings = Runtime.Settings;
        if (s_huds is null) return;
        // The bar dictionary is looked up again only when the EnemyHud instance changes.
        if (!ReferenceEquals(hud, s_hudOwner))
        {
            s_hudOwner = hud;
            s_hudList = s_huds.GetValue(hud) as IDictionary;
        }
        var list = s_hudList;
        if (list is null) return;
        var now = Time.unscaledTime;
        // Fades step every frame, apart from the throttled scan, so they stay smooth.
        if (s_fading.Count > 0) StepFades(hud, now, settings);
        // The scan runs on its own clock, not every frame; a change in the number of bars
        // or in the settings scans at once.
        if (now < s_nextPass && list.Count == s_lastCount && settings.Revision == s_lastRevision) return;
        s_nextPass = now + CheckInterval;
        s_lastCount = list.Count;
        s_lastRevision = settings.Revision;
        var on = settings.Enabled && settings.CreatureHealth;
        // Entries for bars the game has dropped are cleared only when there are more than 32 of
        // them beyond the live count.
        if (s_byHud.Count > list.Count + 32) Prune(list);
        var player = Player.m_localPlayer;
        var focused = player != null ? player.GetHoverCreature() : null;

        foreach (var data in list.Values)
        {
            if (data is null) continue;
            // A failed Create is stored as null too, so that entry is not tried again each scan.
            if (!s_byHud.TryGetValue(data, out var label)) { label = Create(data); s_byHud[data] = label; }
            if (label == null || label.Text == null || label.Gui == null) continue;
            if (!on)
            {
                if (label.Text.gameObject.activeSelf) label.Text.gameObject.SetActive(false);
                continue;
            }
            if (!label.Text.gameObject.activeSelf) label.Text.gameObject.SetActive(true);
            var character = label.Character;
            if (character == null || HideUnlessFocused(hud, label, focused, settings)) continue;
            var max = character.GetMaxHealth();
            if (max <= 0f) continue;
            // Rounded up, less a small margin: 12.3 shows 13, 0.0004 shows 0, and a negative
            // health shows 0.
            var cur = (int)Math.Ceiling(Math.Max(0f, character.GetHealth()) - 0.001f);
            var max0 = (int)Math.Round(max);
            // The text is rewritten only when a shown number or the settings change.
            if (cur != label.Cur || max0 != label.Max || label.Revision != settings.Revision)
            {
                label.Cur = cur; label.Max = max0; label.Revision = settings.Revision;
                label.Text.text = ObjectHealth.Numbers(cur, max0, settings.ObjectHealthColours);
            }
            // Placing is tried only once the panel is active, and retried on later scans until it
            // succeeds.
            if (!label.Placed && label.Gui.activeInHierarchy)
                { label.Placed = PlaceUnderBar(label); label.Text.alpha = label.Placed ? 1f : 0f; }
        }
    }

    /// <summary>With bars limited to the hovered creature, starts hiding or fading out any
    /// other bar. Returns true when the bar is going away, so its numbers are left alone.</summary>
    private static bool HideUnlessFocused(EnemyHud hud, Label label, Character? focused, ModSettings s)
    {
        // Bosses and players, or a hud with no hover timer, keep their bars.
        if (!s.CreatureBarsOnlyFocused || label.AlwaysShown || s_hoverTimer is null || label.Data is null) return false;
        // The hovered creature's bar and a panel already switched off are left alone.
        if (ReferenceEquals(label.Character, focused) || !label.Gui!.activeSelf) return false;
        if (label.Fading) return true;
        // A fade time of zero or less hides at once.
        if (s.CreatureBarFadeSeconds <= 0f) { Hide(hud, label); return true; }
        if (label.Group == null) label.Group = label.Gui!.GetComponent<CanvasGroup>() ?? label.Gui.AddComponent<CanvasGroup>();
        label.Fading = true;
        label.FadeStart = Time.unscaledTime;
        s_fading.Add(label);
        return true;
    }

    /// <summary>Steps every fading bar down to nothing; a bar hovered again, or the setting
    /// turned off, comes back at full opacity.</summary>
    private static void StepFades(EnemyHud hud, float now, ModSettings s)
    {
        var player = Player.m_localPlayer;
        var focused = player != null ? player.GetHoverCreature() : null;
        var duration = Mathf.Max(0.01f, s.CreatureBarFadeSeconds);
        // Runs backwards because entries are removed inside the loop.
        for (var i = s_fading.Count - 1; i >= 0; i--)
        {
            var label = s_fading[i];
            if (label.Gui == null || label.Group == null || label.Character == null) { s_fading.RemoveAt(i); continue; }
            if (ReferenceEquals(label.Character, focused) || !s.CreatureBarsOnlyFocused)
            { label.Group.alpha = 1f; label.Fading = false; s_fading.RemoveAt(i); continue; }
            // t runs from 0 to 1 over the fade; with 0.5 s and 0.25 s gone t is 0.5 and alpha 0.5.
            var t = (now - label.FadeStart) / duration;
            // Alpha goes back to 1 after hiding so the bar appears whole if the game shows it
            // again.
            if (t >= 1f) { Hide(hud, label); label.Group.alpha = 1f; label.Fading = false; s_fading.RemoveAt(i); continue; }
            var inv = 1f - t;
            label.Group.alpha = inv * inv * (3f - 2f * inv);  // smoothstep: soft at both ends
            s_hoverTimer!.SetValue(label.Data, 0f);  // keeps the game showing the bar while it fades
        }
    }

    /// <summary>Hides a bar: its hover timer is set past the show duration and its panel is
    /// switched off.</summary>
    private static void Hide(EnemyHud hud, Label label)
    { s_hoverTimer!.SetValue(label.Data, hud.m_hoverShowDuration + 1f); label.Gui!.SetActive(false); }

    private static Label? Create(object data)
    {
        // The field handles are looked up once, from the first entry's type.
        if (s_character is null)
        {
            var type = data.GetType();
            s_character = AccessTools.Field(type, "m_character");
            s_name = AccessTools.Field(type, "m_name");
            s_gui = AccessTools.Field(type, "m_gui");
            s_isMount = AccessTools.Field(type, "m_isMount");
            s_hoverTimer = AccessTools.Field(type, "m_hoverTimer");
        }
        if (s_character is null || s_name is null || s_gui is null) return null;
        // Mount bars get no numbers.
        if (s_isMount is not null && (bool)s_isMount.GetValue(data)) return null;
        if (s_gui.GetValue(data) is not GameObject gui || gui == null) return null;
        if (s_character.GetValue(data) is not Character character || character == null || s_name.GetValue(data) is not TextMeshProUGUI theirs) return null;
        var label = LabelFor(gui, theirs);
        if (label is not null)
        {
            label.Character = character;
            label.Data = data;
            label.AlwaysShown = character.IsBoss() || character.IsPlayer();
            label.Text!.alpha = 0f; // hidden until it's placed
        }
        return label;
    }

    private static Label? LabelFor(GameObject gui, TextMeshProUGUI theirs)
    {
        const string name = "NCH_HealthNumbers";
        // A label left on the panel from an earlier entry is reused, not cloned again.
        var existing = gui.transform.Find(name);
        var text = existing != null ? existing.GetComponent<TextMeshProUGUI>() : null;
        if (text == null)
        {
            // A clone of their own label: font, material and size already match the
            // panel instead of being guessed at.
            var clone = UnityEngine.Object.Instantiate(theirs.gameObject, theirs.transform.parent, false);
            clone.name = name;
            text = clone.GetComponent<TextMeshProUGUI>();
            if (text == null) return null;
            text.richText = true;
            // Two points larger than the name, with auto sizing off so it keeps that size.
            text.fontSize = theirs.fontSize + 2f;
            text.enableAutoSizing = false;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Top;
        }
        return new Label { Text = text, Name = theirs, Gui = gui };
    }

    /// <summary>Moves the numbers under the bar, centred on it, as far below it as the name
    /// sits above it. Returns false while the text isn't laid out yet.</summary>
    private static bool PlaceUnderBar(Label label)
    {
        var theirs = label.Name!;
        var text = label.Text!;
        var space = text.rectTransform.parent;
        var bar = label.Gui!.transform.Find("Health/health_slow") ?? label.Gui.transform.Find("Health/health_fast") ?? label.Gui.transform.Find("Health");
        // Returns true when the layout is unexpected, so placing is not tried again and the label
        // stays where it is.
        if (space == null || bar is not RectTransform barRect || theirs.rectTransform.parent != space) return true;
        theirs.ForceMeshUpdate();
        text.ForceMeshUpdate();
        if (theirs.textInfo.characterCount == 0 || text.textInfo.characterCount == 0) return false; // not laid out yet; next frame
        var corners = new Vector3[4];
        barRect.GetWorldCorners(corners);
        // Corner 0 is bottom-left and corner 1 top-left, so barTop is taken from the lower corner
        // and barBottom from the upper one.
        var barTop = space.InverseTransformPoint(corners[0]).y;
        var barBottom = space.InverseTransformPoint(corners[1]).y;
        var barCentre = space.InverseTransformPoint((corners[0] + corners[2]) * 0.5f).x;
        var nameBottom = space.InverseTransformPoint(theirs.rectTransform.TransformPoint(new Vector3(0, theirs.textBounds.min.y, 0))).y;
        // The gap between the name's lower edge and the bar is mirrored beneath the bar, never
        // negative.
        var gap = Mathf.Max(0, nameBottom - barBottom);
        var bounds = text.textBounds;
        var now = space.InverseTransformPoint(text.rectTransform.TransformPoint(new Vector3(bounds.center.x, bounds.max.y, 0)));
        // Moves the text so its top centre sits that gap below the bar, centred on it.
        text.rectTransform.anchoredPosition += new Vector2(barCentre - now.x, barTop - gap - now.y);
        return true;
    }

    private static void Prune(IDictionary list)
    {
        var live = new HashSet<object>(ReferenceComparer<object>.Instance);
        foreach (var data in list.Values) if (data is not null) live.Add(data);
        var dead = new List<object>();
        foreach (var pair in s_byHud) if (!live.Contains(pair.Key)) dead.Add(pair.Key);
        foreach (var key in dead) s_byHud.Remove(key);
    }

    private static float s_nextPass;
    private static EnemyHud? s_hudOwner;
    private static IDictionary? s_hudList;
    private static readonly List<Label> s_fading = new();

    // Seconds between two scans of the bars' numbers.
    private const float CheckInterval = 0.1f;
}

/// <summary>
/// Runs the health numbers after the game's own creature bar update.
/// </summary>
[HarmonyPatch]
internal static class CreatureHealthPatch
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() =>
        IxraRio.Integration.Reflect.Methods(typeof(EnemyHud), "UpdateHuds");
    private static void Postfix(EnemyHud __instance)
    {
        try { using var p = Perf.Measure(Perf.Feature.CreatureHealth); CreatureHealth.AfterUpdateHuds(__instance); }
        catch (Exception ex) { Log.Debug.Invoke("Creature health: " + ex.Message); }
    }
}
