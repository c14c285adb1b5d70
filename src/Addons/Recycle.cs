/*
 * Lets the player recycle or delete the item being dragged in the inventory screen, either with a
 * hotkey or with a button cloned from the armour box. Two Harmony postfixes drive it: after
 * InventoryGui shows, AfterShow finds, makes, restyles or hides the button, and after each drag
 * update, AfterUpdateItemDrag watches the key. Both paths end in TrashDragged, which reads the
 * game's private drag state, looks up the item's recipe and asks RecycleMath how many crafts are
 * used and what comes back. It then ends the drag and removes the item either at once or after a
 * yes/no popup. Items without a usable recipe go to NothingBack instead, and returned resources go
 * to the inventory, a nearby chest or the ground.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxraRio.Addons {

    /// <summary>
    /// Lets you throw away unwanted gear, and get some of its resources back, without going to a work bench.
    ///
    /// Drag an item in the inventory and press the Trash key (Delete by default, rebindable), or click the new button placed below the armour.
    /// You are asked to confirm when the item is upgraded or when part of the stack stays behind.
    ///
    /// Back rather than everything: you get a share of the item's recipe, at the item's level. What does not fit in the inventory goes to a
    /// nearby chest when that is wanted, or to the ground at your feet.
    /// </summary>
    internal static class Recycle {

        /// <summary>
        /// Name given to the cloned button so that FindOrMake can find it again under the player
        /// panel with Transform.Find.
        /// </summary>
        private const String ButtonName = "NCH_Trash";

        private static GameObject s_button;
        /// <summary>
        /// Settings revision the button was last styled for; -1 means it has not been styled yet.
        /// </summary>
        private static Int32 s_buttonRevision = -1;
        /// <summary>
        /// Cached only once a sprite is found; while it stays null, TrashIcon.Sprite is asked again
        /// for each new button.
        /// </summary>
        private static Sprite s_icon;

        /// <summary>
        /// Field references into InventoryGui's private drag state (the dragged item, the inventory
        /// it came from, and the amount), read on every key press or click.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> s_dragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> s_dragInventory = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, Int32> s_dragAmount = AccessTools.FieldRefAccess<InventoryGui, Int32>("m_dragAmount");

        /// <summary>
        /// True only while the mod and recycling are both enabled and no other mod reports that it
        /// recycles.
        /// </summary>
        public static Boolean Active {
            get {
                ModSettings settings = Runtime.Settings;
                return settings.Enabled && settings.Recycle && !Runtime.OtherModRecycles();
            }
        }

        /// <summary>
        /// Public and static so it can be rebound from elsewhere; KeyCode.None turns the hotkey
        /// off.
        /// </summary>
        public static KeyCode Key = KeyCode.Delete;

        public static void AfterShow(InventoryGui gui) {
            ModSettings settings = Runtime.Settings;

            if (!Active || !settings.RecycleButton) {
                if (s_button != null) {
                    s_button.SetActive(false);
                }
                return;
            }

            // Unity's == also treats a destroyed object as null, so a button lost with a rebuilt
            // panel, or one sitting under a different panel, is found again or made anew.
            if (s_button == null || s_button.transform.parent != gui.m_player.transform) {
                s_button = FindOrMake(gui);
            }
            // FindOrMake returns null when the armour box is missing, and then there is nothing to
            // show.
            if (s_button == null) {
                return;
            }

            // Restyles only when the settings revision has moved on. A newly made button
            // has revision -1, so it always gets styled once.
            if (s_buttonRevision != settings.Revision) {
                Style(settings);
            }

            if (!s_button.activeSelf) {
                s_button.SetActive(true);
            }
        }

        /// <summary>
        /// Returns the existing button if the panel already has one; otherwise clones the armour
        /// box, swaps its icon and lays a clickable layer over it.
        /// </summary>
        private static GameObject FindOrMake(InventoryGui gui) {
            Transform panel = gui.m_player.transform;

            // the panel is kept between openings: reuse the button made before
            Transform existing = panel.Find(ButtonName);
            if (existing != null) {
                return existing.gameObject;
            }

            Transform armour = panel.Find("Armor");
            if (armour == null) {
                Log.Warn("Recycle: the inventory's armour box was not found; no Trash button.");
                return null;
            }

            // a copy of the armour box, so it gets the same frame and look
            Transform copy = UnityEngine.Object.Instantiate(armour, panel);
            copy.name = ButtonName;
            if (copy is RectTransform rt) {
                // Moves the copy 78 units down from the armour box so that it sits below it.
                rt.anchoredPosition -= new Vector2(0f, 78f);
            }

            Transform ic = copy.Find("armor_icon");
            Image icon = ic != null ? ic.GetComponent<Image>() : null;
            if (icon != null) {
                if (s_icon == null) {
                    s_icon = TrashIcon.Sprite;
                }
                if (s_icon != null) {
                    icon.sprite = s_icon;
                    icon.overrideSprite = null;
                    icon.preserveAspect = true;
                }
            }

            // A transparent Image stretched over the whole copy gives the Button a click area the
            // size of the box; with alpha 0 it stays invisible but still receives raycasts.
            GameObject hit = new GameObject("hit", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform hr = (RectTransform) hit.transform;
            hr.SetParent(copy, false);
            hr.anchorMin = Vector2.zero;
            hr.anchorMax = Vector2.one;
            hr.offsetMin = hr.offsetMax = Vector2.zero;
            Image hi = hit.GetComponent<Image>();
            hi.color = new Color(0f, 0f, 0f, 0f);
            hi.raycastTarget = true;
            Button button = hit.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            // Reads InventoryGui.instance at click time instead of capturing gui, so the click
            // acts on whichever instance exists then.
            button.onClick.AddListener(() => {
                if (InventoryGui.instance != null) {
                    TrashDragged(InventoryGui.instance);
                }
            });

            // Forces Style to run on the next AfterShow for this new button.
            s_buttonRevision = -1;
            return copy.gameObject;
        }

        /// <summary>
        /// Records the revision before looking for the label, so a copy without an "ac_text" label
        /// is not searched again on every opening.
        /// </summary>
        private static void Style(ModSettings s) {
            s_buttonRevision = s.Revision;

            Transform label = s_button.transform.Find("ac_text");
            TMPro.TMP_Text text = label != null ? label.GetComponent<TMPro.TMP_Text>() : null;
            if (text == null) {
                return;
            }
            text.text = s.RecycleLabel;
            // Accepts colours written with or without a leading '#': "ff0000" becomes "#ff0000",
            // which is red, and text that cannot be parsed falls back to white.
            text.color = ColorUtility.TryParseHtmlString(s.RecycleLabelColor.StartsWith("#") ? s.RecycleLabelColor : "#" + s.RecycleLabelColor, out Color c)
                ? c
                : Color.white;
        }

        public static void AfterUpdateItemDrag(InventoryGui gui) {
            // Runs only while something is being dragged, so the key does nothing otherwise.
            if (!Active || s_dragItem(gui) == null) {
                return;
            }
            KeyCode key = Key;
            // GetKeyDown is true only on the frame of the press, so one press trashes once; the
            // key is ignored while CraftSearch reports typing.
            if (key != KeyCode.None && !CraftSearch.Typing && BepInEx.UnityInput.Current.GetKeyDown(key)) {
                TrashDragged(gui);
            }
        }

        private static void TrashDragged(InventoryGui gui) {
            if (!Active) {
                return; // the panel might have been hidden since the key went down
            }
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = s_dragItem(gui);
            Inventory inv = s_dragInventory(gui);
            // A drag amount of zero or less is treated as one.
            Int32 amount = Math.Max(1, s_dragAmount(gui));
            // Drops out if the drag state is stale, for example when the item is no longer in the
            // inventory it was dragged from.
            if (player == null || item?.m_shared == null || inv == null || !inv.ContainsItem(item)) {
                return;
            }

            String name = Localization.instance.Localize(item.m_shared.m_name);

            if (item.m_shared.m_questItem) {
                player.Message(MessageHud.MessageType.Center, name + " can't be thrown away.");
                return;
            }

            Recipe recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
            if (recipe == null || recipe.m_resources == null || recipe.m_resources.Length == 0) {
                NothingBack(gui, player, inv, item, amount, name, name + " can't be recycled.");
                return;
            }

            // Recipes that yield several items per craft can only be undone in whole crafts. For
            // example, if Crafts gives 1 for 25 dragged arrows with 20 per craft, then 20 are used
            // and 5 are the leftover.
            Int32 perCraft = Math.Max(1, recipe.m_amount);
            Int32 crafts = RecycleMath.Crafts(amount, perCraft);
            Int32 leftover = amount - (crafts * perCraft);
            // With no whole craft possible, the leftover is the whole dragged amount, and it goes
            // to NothingBack.
            if (crafts == 0) {
                NothingBack(gui, player, inv, item, leftover, name, "Recycling " + name + " needs " + perCraft + " at once.");
                return;
            }

            List<RecycleMath.Requirement> reqs = new List<RecycleMath.Requirement>();
            Dictionary<String, GameObject> prefabs = new Dictionary<String, GameObject>();
            // Builds RecycleMath's input and keeps each prefab by name, so the names in the result
            // can be mapped back to GameObjects for messages and for Give. Entries with no
            // resource item are skipped.
            foreach (Piece.Requirement r in recipe.m_resources) {
                if (r?.m_resItem == null) continue;
                String prefab = r.m_resItem.gameObject.name;
                // A resource counts as an upgrade part when its prefab name or item name contains
                // "Upgrader", in any letter case.
                Boolean upgrade = prefab.IndexOf("Upgrader", StringComparison.OrdinalIgnoreCase) >= 0 || (r.m_resItem.m_itemData?.m_shared?.m_name ?? "").IndexOf("Upgrader", StringComparison.OrdinalIgnoreCase) >= 0;
                reqs.Add(new RecycleMath.Requirement(prefab, r.m_amount, r.m_amountPerLevel, r.m_recover, upgrade));
                prefabs[prefab] = r.m_resItem.gameObject;
            }

            // The return depends on the item's quality, the number of crafts and the configured
            // percentage.
            List<KeyValuePair<String, Int32>> back = RecycleMath.Returns(reqs, item.m_quality, crafts, Runtime.Settings.RecyclePercent);
            // Built once here so that the popup, the message and the log all show the same list.
            String got = back.Count > 0 ? String.Join(", ", back.ConvertAll(kv => kv.Value + " " + Localization.instance.Localize(prefabs[kv.Key].GetComponent<ItemDrop>().m_itemData.m_shared.m_name)).ToArray()) : "nothing back";
            Int32 used = crafts * perCraft;

            // End the drag before asking or removing anything.
            EndDrag(gui);

            Boolean upgraded = item.m_quality > 1;
            // A level-1 item whose whole dragged amount is used is recycled without asking.
            if (leftover <= 0 && !upgraded) {
                Finish();
                return;
            }

            // Ask first when part of the stack stays behind or the item is upgraded.
            String what = upgraded ? name + " (level " + item.m_quality + ")" : used + " " + name;
            // Mentions the leftover only when some of the stack is not used.
            String left = leftover > 0 ? " The other " + leftover + " stay in your inventory." : "";
            UnifiedPopup.Push(new YesNoPopup(
                "Recycle?",
                "Recycle " + what + " for " + got + "?" + left,
                () => {
                    UnifiedPopup.Pop();
                    Finish();
                },
                () => {
                    UnifiedPopup.Pop();
                    Log.Debug($"Recycle: {used}x {item.m_shared.m_name} of {amount} not recycled (cancelled).");
                },
                false
            ));

            // Runs either at once or from the popup's Yes, using the values worked out above. It
            // checks again because the inventory may have changed while the popup was open.
            void Finish() {
                if (!inv.ContainsItem(item) || item.m_stack < used) {
                    // the item was moved or used up while the popup was open
                    return;
                }

                // The item is removed before resources are handed out, so its slot is already free
                // for them.
                Remove(player, inv, item, used);

                Boolean overflow = false;
                foreach (KeyValuePair<String, Int32> kv in back) {
                    // Overflow is true when any one resource did not fully fit in the inventory.
                    overflow |= Give(player, prefabs[kv.Key], kv.Value);
                }

                player.Message(MessageHud.MessageType.Center, "Recycled " + name + ": " + got + (overflow ? " (no room: some went to a chest or your feet)" : ""));
                Log.Debug($"Recycled {used}x {item.m_shared.m_name} (quality {item.m_quality}, {Runtime.Settings.RecyclePercent:0}%): {got}{(overflow ? "; some did not fit" : "")}.");
                if (leftover > 0) {
                    Log.Debug($"Recycle: {leftover}x {item.m_shared.m_name} left over, kept in the inventory.");
                }
            }
        }

        /// <summary>
        /// Handles items that give nothing back, following the RecycleWithoutRecipe setting. Delete
        /// removes count items at once; Never only shows the reason and leaves the drag alone; any
        /// other value ends the drag and asks first.
        /// </summary>
        private static void NothingBack(InventoryGui gui, Player player, Inventory inv, ItemDrop.ItemData item, Int32 count, String name, String why) {
            ModSettings.NoRecipe mode = Runtime.Settings.RecycleWithoutRecipe;
            if (mode == ModSettings.NoRecipe.Delete) {
                Remove(player, inv, item, count);
                EndDrag(gui);
                player.Message(MessageHud.MessageType.Center, "Deleted " + name + (count > 1 ? " x" + count : "") + ".");
            } else if (mode == ModSettings.NoRecipe.Never) {
                player.Message(MessageHud.MessageType.Center, why);
            } else {
                EndDrag(gui);
                AskDelete(player, inv, item, count, name, why);
            }
        }

        /// <summary>
        /// Confirmation popup for deleting without any return. Count was fixed when the popup
        /// opened, so on Yes it is clamped to the current stack, which may have shrunk in the
        /// meantime.
        /// </summary>
        private static void AskDelete(Player player, Inventory inv, ItemDrop.ItemData item, Int32 count, String name, String why) {
            String what = count > 1 ? " x" + count : "";
            UnifiedPopup.Push(new YesNoPopup(
                "Delete item?",
                why + " Delete " + name + what + "?",
                () => {
                    UnifiedPopup.Pop();
                    if (!inv.ContainsItem(item)) {
                        return;
                    }
                    // For example, with count 10 and a stack that has since dropped to 4, only 4
                    // are removed.
                    Int32 n = Math.Min(count, item.m_stack);
                    Remove(player, inv, item, n);
                    player.Message(MessageHud.MessageType.Center, "Deleted " + name + (n > 1 ? " x" + n : "") + ".");
                    Log.Debug($"Recycle: deleted {n}x {item.m_shared.m_name} after confirmation.");
                },
                () => {
                    UnifiedPopup.Pop();
                    Log.Debug("Recycle: " + item.m_shared.m_name + " not deleted (cancelled).");
                },
                false
            ));
        }

        private static void Remove(Player player, Inventory inv, ItemDrop.ItemData item, Int32 count) {
            // An equipped item, or one with a pending equip action, is unequipped first so that
            // the player is not left holding an item that has been removed.
            if (item.m_equipped || player.IsEquipActionQueued(item)) {
                player.RemoveEquipAction(item);
                player.UnequipItem(item, triggerEquipEffects: false);
            }
            // A count equal to or above the stack removes the whole item; a smaller count only
            // reduces the stack.
            if (count >= item.m_stack) {
                inv.RemoveItem(item);
            } else {
                inv.RemoveItem(item, count);
            }
        }

        /// <summary>
        /// Puts a recycled resource back: the player's inventory first, a nearby chest after that when that is
        /// wanted, and on the ground at your feet for whatever still does not fit. Returns whether anything did not
        /// fit in the inventory.
        /// </summary>
        private static Boolean Give(Player player, GameObject prefab, Int32 count) {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) {
                return false;
            }
            // Treats a max stack of 0 as 1, so each pass takes at least one item and the loop
            // ends.
            Int32 stack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            Inventory inv = player.GetInventory();
            Boolean overflow = false;
            // Hands out stack-sized chunks one at a time. For example, 120 with a max stack of 50
            // gives chunks of 50, 50 and 20, so early chunks may land in the inventory and later
            // ones elsewhere.
            while (count > 0) {
                Int32 n = Math.Min(count, stack);
                count -= n;
                if (inv.CanAddItem(prefab, n)) {
                    inv.AddItem(prefab.name, n, 1, 0, 0L, "");
                    continue;
                }
                overflow = true;
                // Only a chest that can hold the whole chunk is chosen; otherwise the chunk is
                // dropped.
                Inventory chest = Runtime.Settings.RecycleOverflowToChest ? ChestWithRoom(prefab, n) : null;
                if (chest != null) {
                    chest.AddItem(prefab.name, n, 1, 0, 0L, "");
                } else {
                    // The drop copies the prefab's item data with the chunk size and the current
                    // world level, and lands half a unit in front of the player and one unit up.
                    ItemDrop.ItemData d = drop.m_itemData.Clone();
                    d.m_dropPrefab = prefab;
                    d.m_stack = n;
                    d.m_worldLevel = (Byte) Game.m_worldLevel;
                    ItemDrop.DropItem(d, n, player.transform.position + (player.transform.forward * 0.5f) + Vector3.up, Quaternion.identity);
                }
            }
            return overflow;
        }

        /// <summary>
        /// A nearby usable storage container, not on a vehicle, with room for the whole stack. The chest index is
        /// brought up to date first.
        /// </summary>
        private static Inventory ChestWithRoom(GameObject prefab, Int32 n) {
            Runtime.EnsureFresh();
            IReadOnlyList<IStorageSource> nearby = Runtime.Index.Nearby;
            // Returns the first suitable container in the index's order, not the one with the most
            // room.
            for (Int32 i = 0; i < nearby.Count; i++) {
                if (!(nearby[i] is ContainerSource container) || !container.IsAlive || !container.IsReady || !container.IsUsable || container.IsVehicle) {
                    continue;
                }
                Inventory inv = container.Container.GetInventory();
                if (inv != null && inv.CanAddItem(prefab, n)) {
                    return inv;
                }
            }
            return null;
        }

        private static void EndDrag(InventoryGui gui) {
            // Clears the dragged item and refreshes the crafting panel.
            try {
                // SetupDragItem with nulls clears the dragged item, and UpdateCraftingPanel
                // redraws the crafting panel. If either method was not found, that call is
                // skipped, and exceptions are only logged.
                s_setupDrag?.Invoke(gui, new object[] { null, null, 1 });
                s_updateCrafting?.Invoke(gui, new object[] { false });
            } catch (Exception e) {
                Log.Debug($"Recycle: {e.Message}");
            }
        }

        /// <summary>
        /// Looked up once when the class is first used; the null-conditional calls in EndDrag cover
        /// a failed lookup.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
        private static readonly System.Reflection.MethodInfo s_updateCrafting = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
    }

    [HarmonyPatch]
    internal static class RecycleShowPatch {
        /// <summary>
        /// Patches every method that Reflect.Methods returns for InventoryGui's "Show".
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
            return Reflect.Methods(typeof(InventoryGui), "Show");
        }

        /// <summary>
        /// Runs after Show; any exception is logged at debug level instead of escaping into the
        /// game's Show.
        /// </summary>
        private static void Postfix(InventoryGui __instance) {
            try {
                Recycle.AfterShow(__instance);
            } catch (Exception e) {
                Log.Debug($"Recycle (button): {e.Message}");
            }
        }
    }

    [HarmonyPatch]
    internal static class RecycleDragPatch {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
            // Patches the methods Reflect.Methods returns for "UpdateItemDrag", which runs while
            // the inventory handles dragging.
            return Reflect.Methods(typeof(InventoryGui), "UpdateItemDrag");
        }

        /// <summary>
        /// Catches hotkey errors the same way, so a failure in Recycle is only logged and the drag
        /// update carries on.
        /// </summary>
        private static void Postfix(InventoryGui __instance) {
            try {
                Recycle.AfterUpdateItemDrag(__instance);
            } catch (Exception e) {
                Log.Debug($"Recycle (hotkey): {e.Message}");
            }
        }
    }
}
