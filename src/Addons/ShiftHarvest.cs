using System.Collections.Generic;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using UnityEngine;

namespace IxraRio.Addons;

internal static class ShiftHarvest
{
    public static bool TryHarvest(Pickable clicked, Humanoid character, bool repeat, bool alt, out bool result)
    {
        result = false;
        // Our own picks while harvesting don't start another harvest.
        if (s_running || !alt || repeat) return false;
        var settings = Runtime.Settings;
        if (!settings.Enabled || !settings.ShiftHarvest) return false;
        if (!(character is Player player) || player != Player.m_localPlayer) return false;
        if (clicked == null || !clicked.CanBePicked()) return false;

        bool crop = clicked.m_harvestable;
        bool fruit = !crop && settings.HarvestBushes && IsFruit(clicked);
        if (!crop && !fruit) return false;

        Collect(clicked, player.transform.position, settings.HarvestRadius, crop);
        // n covers the clicked plant: 0 means not even one crop can be paid for, and 1 leaves the
        // single pick to the game.
        int n = HarvestPlan.Count(player.GetStamina(), settings.HarvestStaminaPerCrop, s_targets.Count,
            settings.HarvestMaxCrops);
        if (n <= 1)
        {
            if (n == 0 && Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
            // Returning false lets the original interaction run as usual.
            return false; // one crop, or not enough stamina for two: nothing changes
        }

        s_running = true;
        int done = 0;
        try
        {
            for (int i = 0; i < n; i++)
            {
                var pickable = s_targets[i];
                // A plant can be gone or already picked by the time its turn comes; it is skipped
                // and not charged.
                if (pickable == null || !pickable.CanBePicked()) continue;
                // The same call pressing E makes (the clicked one first), so the rewards are the game's own.
                pickable.Interact(player, false, false);
                player.UseStamina(settings.HarvestStaminaPerCrop);
                done++;
            }
        }
        finally
        {
            s_running = false;
        }
        if (done > 1)
            player.Message(MessageHud.MessageType.TopLeft,
                crop ? $"Harvested {done} crops" : $"Picked {done} bushes");
        result = true; // swallow the original call
        return true;
    }

    /// A fruit bush or a stack of berries: picked, regrowing, and the berries are food. Told from
    /// other pickables by the item it gives - mushrooms are food too, but they are not on a bush.
    private static readonly Dictionary<GameObject, bool> s_fruitItems = new();

    private static bool IsFruit(Pickable p)
    {
        // Crops and pickables that don't respawn are never counted as fruit.
        if (p.m_harvestable || p.m_respawnTimeMinutes <= 0f || p.m_itemPrefab == null) return false;
        // The answer is cached per item prefab, because GetComponent and the name check would
        // otherwise run for every hit of every harvest.
        if (s_fruitItems.TryGetValue(p.m_itemPrefab, out bool known)) return known;
        var item = p.m_itemPrefab.GetComponent<ItemDrop>();
        known = item != null &&
                (item.m_itemData.m_shared.m_food > 0f || item.m_itemData.m_shared.m_foodStamina > 0f ||
                 item.m_itemData.m_shared.m_foodEitr > 0f) &&
                p.m_itemPrefab.name.IndexOf("mushroom", System.StringComparison.OrdinalIgnoreCase) < 0;
        s_fruitItems[p.m_itemPrefab] = known;
        return known;
    }

    /// Ripe pickables around the clicked one, the clicked one first: the same type (crops or fruit),
    /// within the radius. Crops are searched in the piece and item layers, bushes and berry stacks
    /// also in the default and static layers.
    private static void Collect(Pickable clicked, Vector3 from, float radius, bool crop)
    {
        // The masks are built once on first use; a mask of 0 means not built yet.
        if (s_cropMask == 0)
        {
            s_cropMask = LayerMask.GetMask("piece", "piece_nonsolid", "item");
            s_bushMask = LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "piece_nonsolid", "item");
        }
        int mask = crop ? s_cropMask : s_bushMask;
        int n = Physics.OverlapSphereNonAlloc(clicked.transform.position,
            Mathf.Clamp(radius, 1f, 50f), s_hits, mask, QueryTriggerInteraction.Collide);

        s_targets.Clear();
        s_seen.Clear();
        s_targets.Add(clicked);
        s_seen.Add(clicked);
        for (int i = 0; i < n; i++)
        {
            // A collider can sit on a child object, so the Pickable is looked up in its parents;
            // s_seen removes plants that have several colliders.
            var pickable = s_hits[i] != null ? s_hits[i].GetComponentInParent<Pickable>() : null;
            if (pickable == null || !s_seen.Add(pickable) || !pickable.CanBePicked()) continue;
            if (crop ? pickable.m_harvestable : IsFruit(pickable)) s_targets.Add(pickable);
        }
        // Index 0 (the clicked one) is left in place and the rest are sorted nearest to the player
        // first, so a stamina limit drops the farthest.
        s_targets.Sort(1, s_targets.Count - 1, new ByDistance(from));
    }

    private sealed class ByDistance : IComparer<Pickable>
    {
        private readonly Vector3 _from;
        public ByDistance(Vector3 from) => _from = from;

        public int Compare(Pickable a, Pickable b)
        {
            // Squared distances give the same order and need no square root.
            float da = (a.transform.position - _from).sqrMagnitude;
            return da.CompareTo((b.transform.position - _from).sqrMagnitude);
        }
    }

    private static readonly Collider[] s_hits = new Collider[1024];
    private static readonly List<Pickable> s_targets = new(128);
    private static readonly HashSet<Pickable> s_seen = new();
    private static int s_cropMask, s_bushMask;
    private static bool s_running;
}
