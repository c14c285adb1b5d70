using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxraRio.Addons;

/// <summary>
/// Recipe search in the crafting panel: a text field above the recipe list that filters
/// recipes by the item's display or prefab name as you type. Any failure leaves the
/// panel as it is.
/// </summary>
internal static class CraftSearch
{
    private const string FieldName = "NCH_RecipeSearch";
    private const float Gap = 4f;
    /// <summary>
    /// Invoked by reflection to rebuild the recipe column; null when the game has no such method,
    /// and Refresh then does nothing.
    /// </summary>
    private static readonly MethodInfo s_update = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
    /// <summary>
    /// The height the game sizes the recipe list from; shrunk once by the field's height so the
    /// list keeps fitting below it.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, float> s_baseSize = AccessTools.FieldRefAccess<InventoryGui, float>("m_recipeListBaseSize");

    /// <summary>
    /// s_query is the raw text kept across rebuilds; s_folded is its trimmed, folded form, and an
    /// empty s_folded means no filtering.
    /// </summary>
    private static string s_query = "", s_folded = "";
    private static GameObject? s_template;
    private static TMP_InputField? s_field;
    /// <summary>
    /// The panel the field was built for; a different InventoryGui instance gets a field of its
    /// own.
    /// </summary>
    private static InventoryGui? s_for;

    private static bool On => Runtime.Settings.Enabled && Runtime.Settings.CraftSearch;

    /// <summary>True while the search field has keyboard focus; game input is withheld then.</summary>
    public static bool Typing => s_field != null && s_field.isFocused && s_field.gameObject.activeInHierarchy;

    /// <summary>Keeps a hidden copy of the main menu's server list search field as the look
    /// for the recipe search field.</summary>
    public static void TakeTemplate()
    {
        // Only the first clone is kept; later menu starts leave it alone.
        if (s_template != null) return;
        foreach (var gui in Resources.FindObjectsOfTypeAll<ServerListGui>())
            if (AccessTools.Field(typeof(ServerListGui), "m_filterInputField")?.GetValue(gui) is Component server && server != null)
            {
                s_template = UnityEngine.Object.Instantiate(server.gameObject);
                s_template.name = "NCH_RecipeSearch_Template";
                s_template.SetActive(false);
                StripMenuOnly(s_template);
                // The template outlives the main menu scene so in-game panels can copy it.
                UnityEngine.Object.DontDestroyOnLoad(s_template);
                Log.Debug.Invoke($"Recipe search: the server list's search field kept as the template ({server.GetType().Name}, {((RectTransform)server.transform).rect.size}).");
                return;
            }
        Log.Debug.Invoke("Recipe search: no server list search field found on the main menu; the chat field's look is used instead.");
    }

    /// <summary>Removes the gamepad bindings (and their hints) the clone brought along; the
    /// field itself stays.</summary>
    private static void StripMenuOnly(GameObject go)
    {
        // Includes inactive children, so bindings on hidden parts are removed too.
        foreach (var gamePad in go.GetComponentsInChildren<UIGamePad>(true))
        {
            // A hint outside the clone belongs to the menu and is left alone; only the clone's own
            // hint goes.
            if (gamePad.m_hint != null && gamePad.m_hint.transform.IsChildOf(go.transform)) UnityEngine.Object.DestroyImmediate(gamePad.m_hint);
            UnityEngine.Object.DestroyImmediate(gamePad);
        }
    }

    /// <summary>A field that looks like the game's own: a copy of the kept template, or of
    /// the chat input when there is none.</summary>
    private static GameObject? MakeField()
    {
        var from = s_template;
        // Fallback look: the chat input, used only when no template was kept.
        if (from == null && Chat.instance != null)
            if (AccessTools.Field(typeof(Terminal), "m_input")?.GetValue(Chat.instance) is Component input && input != null) from = input.gameObject;
        if (from == null) return null;
        var field = UnityEngine.Object.Instantiate(from);
        StripMenuOnly(field);
        field.name = FieldName;
        field.SetActive(true);
        return field;
    }

    /// <summary>Creates the field above the recipe list the first time a panel is updated and
    /// moves the list down to make room. Later calls show it again if it was hidden; with the
    /// feature off it is hidden.</summary>
    public static void Ensure(InventoryGui gui)
    {
        if (!On)
        {
            if (s_field != null) s_field.gameObject.SetActive(false);
            return;
        }
        // Already built for this panel: it is only reshown, so the list is never moved down twice.
        if (s_field != null && s_for == gui)
        {
            if (!s_field.gameObject.activeSelf) s_field.gameObject.SetActive(true);
            return;
        }
        var list = gui.m_recipeListRoot != null ? gui.m_recipeListRoot.parent as RectTransform : null;
        var column = list != null ? list.parent as RectTransform : null;
        // The field goes into the list's parent column; without that column nothing is placed.
        if (column == null) return;

        var go = MakeField();
        if (go == null) return;
        var field = go.GetComponent<TMP_InputField>();
        // Only a TMP_InputField is accepted, since the listeners and text below need one.
        if (field == null) { UnityEngine.Object.Destroy(go); return; } // refuse anything stranger — the text must be something that's typed

        var corners = new Vector3[4];
        list!.GetWorldCorners(corners);
        // World corners run bottom-left, top-left, top-right, bottom-right, so index 1 is the
        // list's top-left and index 2 its top-right.
        var bottomLeft = column.InverseTransformPoint(corners[1]);
        var topRight = column.InverseTransformPoint(corners[2]);

        // The list's width, placed at its top-left corner; the list is then moved down below it.
        var height = Mathf.Max(gui.m_recipeListSpace > 0 ? gui.m_recipeListSpace : 30f, 28f);
        var rect = (RectTransform)go.transform;
        rect.SetParent(column, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        // Pivot at top-left, so the local position below pins the field's top-left to the list's
        // top-left.
        rect.pivot = new Vector2(0, 1);
        rect.localScale = Vector3.one;
        rect.sizeDelta = new Vector2(topRight.x - bottomLeft.x, height);
        rect.localPosition = new Vector3(bottomLeft.x, bottomLeft.y, 0);

        // Everything moves down by the field's height plus the gap; a height of 30 drops the list
        // 34.
        var drop = height + Gap;
        list.offsetMax -= new Vector2(0, drop);
        if (gui.m_recipeListScroll != null) ((RectTransform)gui.m_recipeListScroll.transform).offsetMax -= new Vector2(0, drop);
        // Clamped at zero so a short list never gets a negative base size.
        s_baseSize(gui) = Mathf.Max(0, s_baseSize(gui) - drop);

        // The clone brings the source field's handlers along; they are removed so typing only
        // filters recipes.
        field.onValueChanged.RemoveAllListeners();
        field.onSubmit.RemoveAllListeners();
        field.onEndEdit.RemoveAllListeners();
        field.onSelect.RemoveAllListeners();
        field.onDeselect.RemoveAllListeners();
        field.text = s_query;
        field.characterLimit = 40;
        field.lineType = TMP_InputField.LineType.SingleLine;
        if (field.placeholder is TMP_Text placeholder)
        {
            var text = Localization.instance.Localize("$menu_search");
            // A result starting with "[" is treated as an untranslated key and replaced by
            // "Search".
            placeholder.text = text != null && !text.StartsWith("[") ? text : "Search";
        }
        field.onValueChanged.AddListener(OnChanged);
        // Enter just drops focus; the filter already follows every keystroke.
        field.onSubmit.AddListener(_ => field.DeactivateInputField());
        s_field = field;
        s_for = gui;
        Log.Debug.Invoke($"Recipe search: field placed above the recipe list ({rect.sizeDelta.x:0} x {height:0}), list moved down {drop:0}.");
    }

    private static void OnChanged(string text)
    {
        s_query = text ?? "";
        // Folded the same way as the recipe names, so matching sees both sides alike.
        s_folded = TeleportMarkerStore.Fold(s_query.Trim());
        Refresh();
    }

    /// <summary>Rebuild the recipe column against the current filter.</summary>
    private static void Refresh()
    {
        var gui = InventoryGui.instance;
        // Rebuilding is skipped while the inventory is closed or there is no local player.
        if (gui == null || s_update == null || Player.m_localPlayer == null || !InventoryGui.IsVisible()) return;
        try { s_update.Invoke(gui, new object[] { false }); }
        catch (Exception ex) { Log.Debug.Invoke($"Recipe search: refresh failed: {ex.Message}"); }
    }

    /// <summary>The recipe-column filter: true adds the recipe's row. Any snag shows it rather
    /// than hiding it.</summary>
    public static bool Shows(Recipe recipe)
    {
        // With no query, no recipe item or the feature off every recipe shows, so an empty field
        // lists everything.
        if (!On || s_folded.Length == 0 || recipe?.m_item == null) return true;
        // Matches either the localized display name or the prefab name.
        return RecipeSearch.Matches(Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name), s_folded)
            || RecipeSearch.Matches(recipe.m_item.name, s_folded);
    }

    /// <summary>Each frame while the inventory is open: escape takes the keyboard back from
    /// the field.</summary>
    public static void Tick()
    {
        if (s_field == null || !s_field.isFocused) return;
        if (BepInEx.UnityInput.Current.GetKeyDown(KeyCode.Escape)) s_field.DeactivateInputField();
    }

    /// <summary>Menu closing: drop keyboard focus and clear this session's search, so the
    /// next menu opens with the whole list (and the field) empty.</summary>
    public static void Closed()
    {
        if (s_field != null && s_field.isFocused) s_field.DeactivateInputField();
        // Nothing typed: the text is left as it is, with no needless change.
        if (s_query.Length == 0) return;
        s_query = s_folded = "";
        // Cleared without notify so closing does not trigger a rebuild of a hidden panel.
        if (s_field != null) s_field.SetTextWithoutNotify("");
    }
}

/// <summary>Takes the field template once the main menu has started.</summary>
[HarmonyPatch]
internal static class CraftSearchTemplatePatch
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() =>
        IxraRio.Integration.Reflect.Methods(typeof(FejdStartup), "Start");
    private static void Postfix()
    { try { CraftSearch.TakeTemplate(); } catch (Exception ex) { Log.Debug.Invoke("Recipe search: template: " + ex.Message); } }
}

[HarmonyPatch]
internal static class CraftSearchPanelPatch
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() =>
        IxraRio.Integration.Reflect.Methods(typeof(InventoryGui), "UpdateCraftingPanel");
    private static void Prefix(InventoryGui __instance)
    { try { CraftSearch.Ensure(__instance); } catch (Exception ex) { Log.Warn.Invoke("Recipe search: " + ex.Message); } }
}

[HarmonyPatch]
internal static class CraftSearchFilterPatch
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() =>
        IxraRio.Integration.Reflect.Methods(typeof(InventoryGui), "AddRecipeToList");
    /// <summary>
    /// Returning false skips the game's AddRecipeToList, which leaves that recipe out of the list.
    /// </summary>
    private static bool Prefix(Recipe recipe)
    {
        try { return CraftSearch.Shows(recipe); }
        catch (Exception) { return true; }
    }
}

[HarmonyPatch]
internal static class CraftSearchClosePatch
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() =>
        IxraRio.Integration.Reflect.Methods(typeof(InventoryGui), "Hide");
    private static void Postfix()
    { try { CraftSearch.Closed(); } catch (Exception) { } }
}

[HarmonyPatch]
internal static class CraftSearchTickPatch
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() =>
        IxraRio.Integration.Reflect.Methods(typeof(InventoryGui), "Update");
    private static void Prefix()
    { try { CraftSearch.Tick(); } catch (Exception) { } }
}

/// <summary>Typing must not reach the controls: while the search field has focus, the
/// game's button and key queries report nothing pressed.</summary>
[HarmonyPatch]
internal static class CraftSearchKeysPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[] { "GetButtonDown", "GetButtonUp", "GetButton", "GetKeyDown", "GetKey", "GetKeyUp" })
            foreach (var method in Reflect.Methods(typeof(ZInput), name)) yield return method;
    }
    /// <summary>
    /// Only true results are cleared, so every query reads as unpressed while the player types.
    /// </summary>
    private static void Postfix(ref bool __result) { if (__result && CraftSearch.Typing) __result = false; }
}
