/*
 * Holds the Harmony patches that connect the game to this mod's features. One makes the
 * teleport-everything global key read as set while portal items are on. Two set up teleport RPCs
 * and console commands when the game starts and when the terminal initialises. Most of the rest
 * pass inventory, equipment, death, grave and GUI events to InventorySlots. Nearly every hook
 * wraps its call in try/catch and logs a warning, so a failure leaves the game's own method to run
 * as usual. Paired Prefix and Finalizer hooks carry a value through __state, and Harmony runs
 * Finalizers even when the original throws, which closes the Begin/End brackets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;

namespace IxraRio.Addons;

[HarmonyPatch]
internal static class PortalItemsPatch
{
    /// <summary>
    /// Targets GetGlobalKey overloads that take exactly one GlobalKeys parameter.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey), m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(GlobalKeys));

    private static bool Prefix(GlobalKeys key, ref bool __result)
    {
        // While portal items are on, the game's teleport-everything key reads as set.
        if (key != GlobalKeys.TeleportAll || !TeleportCommands.PortalItemsOn)
        {
            // Returning true lets the game read the key as usual. Returning false below skips it
            // and uses the forced result.
            return true;
        }

        __result = true;
        return false;
    }
}

[HarmonyPatch]
internal static class TeleportRpcPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Game), "Start");

    /// <summary>
    /// Registers the teleport RPCs once the game has started. A failure is logged and startup goes
    /// on.
    /// </summary>
    private static void Postfix()
    {
        try
        {
            TeleportCommands.RegisterRpcs();
        }
        catch (Exception ex)
        {
            Log.Warn("/tp player messages could not be set up: " + ex.Message);
        }
    }
}

[HarmonyPatch]
internal static class TeleportCommandsPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Terminal), "InitTerminal");

    private static void Postfix()
    {
        try
        {
            // Each registration has its own try, so a failure in the teleport commands does not
            // stop /find from being registered.
            TeleportCommands.Register();
        }
        catch (Exception ex)
        {
            Log.Warn("Teleport markers could not be set up: " + ex.Message);
        }

        try
        {
            FindCommand.Register();
        }
        catch (Exception ex)
        {
            Log.Warn("/find could not be set up: " + ex.Message);
        }
    }
}

// The extra slots' hooks into the game: each patch hands one game method to InventorySlots.
[HarmonyPatch]
internal static class SlotsRowsPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Player), "SetInventoryRows");
    /// <summary>
    /// Hands the game's new row count to InventorySlots after the game applies it.
    /// </summary>
    private static void Postfix(Player __instance, int rows)
    {
        try { InventorySlots.AfterSetInventorySize(__instance, rows); }
        catch (Exception ex) { Log.Warn("Extra slots (inventory rows): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsImportPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Player), "Load");
    /// <summary>
    /// Runs after a character finishes loading, so InventorySlots sees the loaded inventory.
    /// </summary>
    private static void Postfix(Player __instance)
    {
        try { InventorySlots.AfterLoad(__instance); }
        catch (Exception ex) { Log.Warn("Extra slots (character load): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsKeepOnLoadPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Humanoid), "DropItemsOutsideInventory");
    private static void Prefix(Humanoid __instance, out int __state)
    {
        // -1 is what the Finalizer receives when BeforeDropInvalid throws.
        __state = -1;
        try { __state = InventorySlots.BeforeDropInvalid(__instance); }
        catch (Exception ex) { Log.Warn("Extra slots (keeping slot items): " + ex.Message); }
    }
    /// <summary>
    /// Runs even if the game's drop throws, so the value taken before the drop is always handed
    /// back.
    /// </summary>
    private static void Finalizer(Humanoid __instance, int __state)
    {
        try { InventorySlots.AfterDropInvalid(__instance, __state); }
        catch (Exception ex) { Log.Warn("Extra slots (keeping slot items): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsUtilityEffectsPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Humanoid), "UpdateEquipmentStatusEffects");
    private static void Postfix(Humanoid __instance)
    {
        // Only players are passed on. Other humanoids are ignored.
        try { if (__instance is Player player) InventorySlots.SyncUtilityEffects(player); }
        catch (Exception ex) { Log.Warn("Extra slots (utility effects): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsAddAtPatch
{
    /// <summary>
    /// Only the five-parameter AddItem overload whose first parameter is an item is patched.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Inventory), "AddItem",
        m => m.GetParameters().Length == 5 && Reflect.FirstParamIs<ItemDrop.ItemData>(m));
    /// <summary>
    /// The position check flag is passed by ref, so InventorySlots can change it before the game
    /// places the item.
    /// </summary>
    private static void Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y, ref bool skipValidPositionCheck)
    {
        try { InventorySlots.BeforeAddAt(__instance, item, x, y, ref skipValidPositionCheck); }
        catch (Exception ex) { Log.Warn("Extra slots (placing): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsFreeSpacePatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Inventory), "GetEmptySlots");
    /// <summary>
    /// Lets InventorySlots correct the game's count of free cells.
    /// </summary>
    private static void Postfix(Inventory __instance, ref int __result)
    {
        try { InventorySlots.FixEmptySlots(__instance, ref __result); }
        catch (Exception ex) { Log.Warn("Extra slots (free cells): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsHaveEmptyPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Inventory), "HaveEmptySlot");
    private static void Postfix(Inventory __instance, ref bool __result)
    {
        // Lets InventorySlots correct the game's answer to whether any cell is free.
        try { InventorySlots.FixHaveEmptySlot(__instance, ref __result); }
        catch (Exception ex) { Log.Warn("Extra slots (free cells): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsUsedPercentagePatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Inventory), "SlotsUsedPercentage");
    private static void Postfix(Inventory __instance, ref float __result)
    {
        // Lets InventorySlots correct the game's used-cells fraction.
        try { InventorySlots.FixUsedPercentage(__instance, ref __result); }
        catch (Exception ex) { Log.Warn("Extra slots (used cells): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsCanAddPatch
{
    /// <summary>
    /// Patches every CanAddItem overload whose first parameter is an item.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Inventory), "CanAddItem", Reflect.FirstParamIs<ItemDrop.ItemData>);
    private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
    {
        try { InventorySlots.FixCanAddItem(__instance, item, stack, ref __result); }
        catch (Exception ex) { Log.Warn("Extra slots (room check): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsDropPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(InventoryGrid), "DropItem");
    private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos,
        ref bool __result, out bool __state)
    {
        __state = false;
        try
        {
            // A refused drop skips the game's method and reports false. BeginPlacing is then never
            // called, and __state stays false, so the Finalizer makes no unmatched EndPlacing
            // call.
            if (!InventorySlots.AllowDrop(__instance, fromInventory, item, amount, pos))
            {
                __result = false;
                return false;
            }
            InventorySlots.BeginPlacing();
            // Marks that placing mode was entered, so the Finalizer ends it even if the game's
            // drop throws.
            __state = true;
        }
        catch (Exception ex) { Log.Warn("Extra slots (drop): " + ex.Message); }
        return true;
    }
    private static void Finalizer(bool __state)
    {
        if (__state) InventorySlots.EndPlacing();
    }
}

[HarmonyPatch]
internal static class SlotsGuiPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // One patch covers both Show and Hide, and the postfix tells them apart by the original
        // method's name.
        foreach (MethodBase method in Reflect.Methods(typeof(InventoryGui), "Show")) yield return method;
        foreach (MethodBase method in Reflect.Methods(typeof(InventoryGui), "Hide")) yield return method;
    }
    private static void Postfix(MethodBase __originalMethod)
    {
        try
        {
            // Any name other than Show is treated as Hide.
            if (__originalMethod.Name == "Show") InventorySlots.BeginGui();
            else InventorySlots.EndGui();
        }
        catch (Exception ex) { Log.Warn("Extra slots (inventory window): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsGridPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(InventoryGrid), "UpdateGui");
    private static void Prefix(InventoryGrid __instance, out bool __state)
    {
        __state = false;
        try
        {
            // __state is true only when BeforeDrawGrid asks for the after-step. The same Perf
            // feature times both halves.
            using (Perf.Measure(Perf.Feature.ExtraSlotsPanel)) __state = InventorySlots.BeforeDrawGrid(__instance);
        }
        catch (Exception ex) { Log.Warn("Extra slots (panel): " + ex.Message); }
    }
    private static void Finalizer(InventoryGrid __instance, bool __state)
    {
        // AfterDrawGrid runs only for grids that BeforeDrawGrid accepted.
        if (!__state) return;
        try
        {
            using (Perf.Measure(Perf.Feature.ExtraSlotsPanel)) InventorySlots.AfterDrawGrid(__instance);
        }
        catch (Exception ex) { Log.Warn("Extra slots (panel): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsEquipPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Humanoid), "EquipItem");
    /// <summary>
    /// Not wrapped in try. EndEquip in the Finalizer closes this bracket even when EquipItem
    /// throws.
    /// </summary>
    private static void Prefix() => InventorySlots.BeginEquip();
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
    {
        // Receives the game's own result, so it can tell whether the equip actually happened.
        try { InventorySlots.AfterEquip(__instance, item, __result); }
        catch (Exception ex) { Log.Warn("Extra slots (equip): " + ex.Message); }
    }
    private static void Finalizer() => InventorySlots.EndEquip();
}

[HarmonyPatch]
internal static class SlotsUnequipPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Humanoid), "UnequipItem");
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
    {
        try { InventorySlots.AfterUnequip(__instance, item); }
        catch (Exception ex) { Log.Warn("Extra slots (unequip): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsDeathPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Player), "OnDeath");
    /// <summary>
    /// Brackets the whole death handling with Begin and End. The Finalizer ends it even if OnDeath
    /// throws.
    /// </summary>
    private static void Prefix() => InventorySlots.BeginDying();
    private static void Finalizer() => InventorySlots.EndDying();
}

[HarmonyPatch]
internal static class SlotsGravePatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Inventory), "MoveInventoryToGrave");
    /// <summary>
    /// Runs after the game moves items from original into this grave inventory.
    /// </summary>
    private static void Postfix(Inventory __instance, Inventory original)
    {
        try { InventorySlots.AfterMoveToGrave(__instance, original); }
        catch (Exception ex) { Log.Warn("Extra slots (grave): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsGraveLoadPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Container), "Load");
    private static void Postfix(Container __instance)
    {
        // Runs after any container loads. InventorySlots receives every container, not only
        // graves.
        try { InventorySlots.AfterContainerLoad(__instance); }
        catch (Exception ex) { Log.Warn("Extra slots (grave): " + ex.Message); }
    }
}

[HarmonyPatch]
internal static class SlotsTakeAllPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Inventory), "MoveAll");
    private static void Prefix(Inventory __instance, Inventory fromInventory)
    {
        // Runs before the game moves all of fromInventory's items into this inventory.
        try { InventorySlots.BeforeMoveAll(__instance, fromInventory); }
        catch (Exception ex) { Log.Warn("Extra slots (take all): " + ex.Message); }
    }
}

// The grave is taken in one go whenever its items fit once slot items go back to their cells.
[HarmonyPatch]
internal static class GraveFitPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(TombStone), "FitsInInventory");
    private static bool Prefix(TombStone __instance, Player player, ref bool __result)
    {
        try
        {
            // With the feature off, the game decides the fit itself.
            if (!Runtime.Settings.Enabled || !Runtime.Settings.GraveTakeAll) return true;
            // Replaces the game's answer entirely with InventorySlots' own fit check for this
            // grave's container.
            __result = InventorySlots.GraveFits(__instance.GetComponent<Container>(), player);
            return false;
        }
        catch (Exception ex)
        {
            Log.Warn("Extra slots (grave fit): " + ex.Message);
            // After an error, the game's own check runs, so a failure never blocks looting.
            return true;
        }
    }
}

// Stack-all and move-all out of the player's inventory never take the slot items.
[HarmonyPatch]
internal static class SlotsStackAllPatch
{
    /// <summary>
    /// MoveAll is patched here as well as in SlotsTakeAllPatch, and both prefixes run on it.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (MethodBase method in Reflect.Methods(typeof(Inventory), "StackAll")) yield return method;
        foreach (MethodBase method in Reflect.Methods(typeof(Inventory), "MoveAll")) yield return method;
    }
    private static void Prefix(Inventory fromInventory, out List<ItemDrop.ItemData> __state)
    {
        __state = null;
        // The hidden items are kept in __state. It stays null when HideSlotItems throws.
        try { __state = InventorySlots.HideSlotItems(fromInventory); }
        catch (Exception ex) { Log.Warn("Extra slots (stack all): " + ex.Message); }
    }
    private static void Finalizer(Inventory fromInventory, List<ItemDrop.ItemData> __state)
    {
        // Always runs, even if the game's method throws, and hands back exactly the list that was
        // hidden, which may be null.
        try { InventorySlots.ShowSlotItems(fromInventory, __state); }
        catch (Exception ex) { Log.Warn("Extra slots (stack all): " + ex.Message); }
    }
}
