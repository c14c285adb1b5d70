using System;
using System.Collections.Generic;
using System.Reflection;
using IxraRio.Core;
using UnityEngine;

namespace IxraRio.Integration
{
    /// <summary>
    /// Lets a smelter, cooking station or fermenter work from the containers
    /// around it, the way the chest does.
    /// </summary>
    /// <remarks>
    /// Only an item the user did not carry is fetched. If the station did not
    /// use it, it is returned to the container it came from once the call has
    /// ended.
    /// </remarks>
    public static class StationSupply
    {
        /// <summary>
        /// Both the user setting and the runtime must be on; every entry point below checks this
        /// first and does nothing otherwise.
        /// </summary>
        private static bool Enabled =>
            Runtime.Settings.UseForStations && Runtime.Active;

        // The status a fermenter reports while it is empty and takes an
        // ingredient.
        private const int FermenterEmpty = 0;

        // The inputs a station accepts, by type and prefab. They are fixed in
        // its data, and resolving them walks its conversion list, so they are
        // worked out once per station rather than on every call. Cleared by
        // Reset.
        private static readonly Dictionary<string, string[]> s_inputsByPrefab =
            new Dictionary<string, string[]>(StringComparer.Ordinal);

        // Methods already looked up, by type and name, including those not
        // found.
        private static readonly
            Dictionary<string, MethodInfo> s_methods =
            new Dictionary<string, MethodInfo>(StringComparer.Ordinal);

        // The switch entries that a held use key repeats until the station
        // refuses.
        private static readonly HashSet<string> s_fillable = new
            HashSet<string>(StringComparer.Ordinal)
            {
                "OnAddOre",
                "OnAddFuel",
                "OnAddFuelSwitch",
                "OnAddFoodSwitch",
            };

        /// <summary>
        /// One fetched item, and who supplied it. Returned after the call.
        /// </summary>
        public sealed class Loan
        {
            public ContainerSource Source;
            public ItemDrop.ItemData Item;
            public Inventory Target;
            public string Name;
            public int Before;
        }

        // --- Called by the station before its own check runs -------------

        /// <summary>
        /// Fetches a station's fuel or input from a nearby container, when the
        /// user's own inventory has none and this is one of the entries that
        /// uses it. The returned loan is given back once the call has ended.
        /// </summary>
        public static Loan BeforeUse(object station, string method,
            object[] args)
        {
            if (!Enabled)
                return null;

            Humanoid user = null;
            ItemDrop.ItemData item = null;
            var def = false;

            // What the interact receives depends on the station, and a held
            // key is told apart from a press by a flag that comes after the
            // user.
            foreach (var arg in args)
            {
                if (arg is Humanoid h)
                    user = h;
                else if (arg is ItemDrop.ItemData d)
                    item = d;
            }

            // The flag is read by position only: the second argument, when it is a bool, marks a
            // held key rather than a press.
            if (args.Length > 1 && args[1] is bool mark)
                def = mark;

            // An item passed in means the player chose what to use, so nothing is fetched. Only
            // the local player is served, since the fetched item lands in that inventory.
            if (item != null || !(user is Player player) ||
                player != Player.m_localPlayer)
            {
                return null;
            }

            switch (station)
            {
                case Smelter s when method == "OnAddOre":
                    // When the queue size cannot be read, the check is skipped and a fetch is
                    // still tried. Example: with m_maxOre 10 and a queue of 10, nothing is
                    // fetched.
                    if (Call(s, "GetQueueSize", out int queue) &&
                        queue >= s.m_maxOre)
                    {
                        return null;
                    }
                    return Supply(player, Inputs(s));

                case Smelter s when method == "OnAddFuel":
                    if (s.m_fuelItem == null)
                        return null;
                    // Fuel is fetched only while at least one whole unit of room is left. Example:
                    // with m_maxFuel 20, a fuel level of 19.5 stops the fetch.
                    if (Call(s, "GetFuel", out float charcoal) &&
                        charcoal > s.m_maxFuel - 1f)
                    {
                        return null;
                    }
                    return Supply(player, Fuel(s.m_fuelItem));

                case CookingStation c when method == "OnInteract":
                    if (Call(c, "HaveDoneItem", out bool done) && done)
                        return null;

                    // A full station ignores the interact, and fetching an
                    // ingredient it cannot accept wastes the trip.
                    if (Call(c, "GetFreeSlot", out int slot) && slot < 0)
                        return null;
                    return Supply(player, Inputs(c));

                case CookingStation c when method == "OnAddFuelSwitch":
                    if (c.m_fuelItem == null)
                        return null;
                    if (Call(c, "GetFuel", out float stoked) &&
                        stoked > c.m_maxFuel - 1f)
                    {
                        return null;
                    }
                    return Supply(player, Fuel(c.m_fuelItem));

                case Fermenter f when method == "Interact":
                    // A held key passes through without fetching, and so does
                    // a barrel that is not empty.
                    if (def)
                        return null;
                    // The status is boxed as an enum, so it is converted to compare it with the
                    // empty value.
                    if (Call(f, "GetStatus", out object status) &&
                        Convert.ToInt32(status) != FermenterEmpty)
                    {
                        return null;
                    }
                    return Supply(player, Inputs(f));
            }

            return null;
        }

        /// <summary>
        /// Loads a station by repeating the switch's own entry until it
        /// refuses, the way holding the use key on a chest loads it.
        /// </summary>
        /// <param name="sw">The station being used.</param>
        /// <param name="user">The player holding the use key.</param>
        /// <param name="added">
        /// True when at least one item was put in.
        /// </param>
        /// <returns>
        /// True when the station was one this fills; false to leave the call to
        /// the game.
        /// </returns>
        /// <remarks>
        /// The entry is called at most 200 times.
        /// </remarks>
        public static bool TryFill(Switch sw, Humanoid user, out bool added)
        {
            added = false;
            var s = Runtime.Settings;
            if (!s.Enabled || !s.FillStationsWithShift ||
                sw == null || sw.m_onUse == null)
            {
                return false;
            }

            if (!(user is Player player) || player != Player.m_localPlayer)
                return false;

            // Only a smelter's or a cooking station's add entry is repeated.
            // Anything else keeps its plain one-at-a-time meaning under the
            // hold.
            if (!(sw.m_onUse.Target is Smelter or CookingStation) ||
                !s_fillable.Contains(sw.m_onUse.Method.Name))
            {
                return false;
            }

            const int MaxItems = 200;
            int count = 0;
            // The entry returns false once the station refuses, which ends the loop. The cap stops
            // a station that never refuses.
            while (count < MaxItems && sw.m_onUse(sw, user, null))
                count++;

            added = count > 0;
            // A single item is the ordinary one-press case and is not logged.
            if (count > 1)
            {
                Log.Debug($"Filled {Utils.GetPrefabName(((Component)sw.m_onUse.Target).gameObject)} with " +
                    $"{count} items");
            }

            return true;
        }

        /// <summary>Puts a fetched item back in its container.</summary>
        /// <remarks>
        /// If the container cannot take it back, for instance because it was
        /// filled in the meantime, it stays in the inventory. That is the
        /// existing behaviour and nothing is lost.
        /// </remarks>
        public static void AfterUse(Loan loan)
        {
            if (loan == null)
                return;

            try
            {
                // Once the station has used the item, the count is back where
                // it was and there is nothing to return.
                if (loan.Target.CountItems(loan.Name, -1, false) <= loan.Before)
                    return;

                // A single copy travels back, taken before anything is
                // removed. The instance itself is removed while it is a lone
                // item in the inventory; otherwise one is removed by name.
                var copy = loan.Item.Clone();
                // The clone copies the current stack, so it is forced to one because only one item
                // was loaned.
                copy.m_stack = 1;

                // The loaned instance may have merged into an existing stack, and then removing
                // the instance would take the whole stack.
                if (loan.Target.ContainsItem(loan.Item) &&
                    loan.Item.m_stack == 1)
                {
                    loan.Target.RemoveItem(loan.Item);
                }
                else
                {
                    loan.Target.RemoveItem(loan.Name, 1, -1, false);
                }

                if (loan.Source.PutBack(copy))
                    return;

                // The copy goes back to the inventory so the item is never lost when the container
                // refuses it.
                loan.Target.AddItem(copy);
                Log.Debug($"Could not return {loan.Name} to its container; " +
                    "left it in the inventory.");
            }
            catch (Exception e)
            {
                Log.Warn($"Returning {loan.Name} to its container failed: " +
                    e.Message);
            }
        }

        /// <summary>
        /// Prepares the nearby containers for a station's fuel or its inputs
        /// while the player hovers over it.
        /// </summary>
        public static void Warm(object station, string method)
        {
            if (!Enabled)
                return;

            string[] accepted;
            switch (station)
            {
                case Smelter s:
                    // Any hover other than the fuel hover is treated as an input hover.
                    accepted = method == "OnHoverAddFuel"
                        ? Fuel(s.m_fuelItem)
                        : Inputs(s);
                    break;

                case CookingStation c:
                    accepted = method == "OnHoverFuelSwitch"
                        ? Fuel(c.m_fuelItem)
                        : Inputs(c);
                    break;

                case Fermenter f:
                    accepted = Inputs(f);
                    break;

                default:
                    return;
            }

            // Preparing ahead lets a container that is not ready serve a later use.
            foreach (var name in accepted)
                Runtime.PrepareFor(name);
        }

        // --- Finding and moving one item ---------------------------------

        private static Loan Supply(Player player, string[] accepted)
        {
            if (accepted.Length == 0)
                return null;

            // A station takes one item per call, so one copy suffices.
            var inventory = player.GetInventory();

            // When the player carries any of them, nothing is fetched: the
            // station takes what the player already has.
            foreach (var name in accepted)
            {
                // The true argument presumably matches stacks further than the first hit; a
                // carried item of any accepted kind stops the fetch.
                if (inventory.HaveItem(name, true))
                    return null;
            }

            // The nearby index is refreshed before it is scanned so that containers that were
            // moved or destroyed are not taken from.
            Runtime.EnsureFresh();
            var nearby = Runtime.Index.Nearby;

            foreach (var name in accepted)
            {
                var prefab = ItemCatalog.PrefabFor(name);

                for (int i = 0; i < nearby.Count; i++)
                {
                    if (!(nearby[i] is ContainerSource source))
                        continue;
                    if (!source.IsAlive || !source.IsUsable)
                        continue;

                    // The same containers the tab would draw from: a chest it
                    // would not list is not taken from here either.
                    if (!Runtime.Rules.CanPull(source.PrefabName, prefab))
                        continue;
                    if (source.Count(name, -1) <= 0)
                        continue;

                    // A container that is not ready yet is prepared for a
                    // later use and skipped now.
                    if (!source.IsReady)
                    {
                        source.Prepare();
                        continue;
                    }

                    // The count is taken before the item is added, so AfterUse can tell whether
                    // the station consumed it.
                    int beforeCount = inventory.CountItems(name, -1, false);

                    var taken = source.TakeOne(name);
                    if (taken == null)
                        continue;

                    // When the inventory is full, the item goes back to its source and the whole
                    // fetch ends instead of trying another container.
                    if (!inventory.AddItem(taken))
                    {
                        source.PutBack(taken);
                        return null;
                    }

                    Perf.StationLoans++;
                    return new Loan
                    {
                        Source = source,
                        Item = taken,
                        Target = inventory,
                        Name = name,
                        Before = beforeCount,
                    };
                }
            }

            return null;
        }

        private static string[] Inputs(Smelter s) => Cached(s, () =>
        {
            var names = new List<string>();
            foreach (var c in s.m_conversion)
                AddName(names, c?.m_from);
            return names;
        });

        private static string[] Inputs(CookingStation s) => Cached(s, () =>
        {
            var names = new List<string>();
            foreach (var c in s.m_conversion)
                AddName(names, c?.m_from);
            return names;
        });

        private static string[] Inputs(Fermenter s) => Cached(s, () =>
        {
            var names = new List<string>();
            foreach (var c in s.m_conversion)
                AddName(names, c?.m_from);
            return names;
        });

        private static string[] Fuel(ItemDrop fuel)
        {
            var name = fuel?.m_itemData?.m_shared?.m_name;
            return string.IsNullOrEmpty(name)
                ? Array.Empty<string>()
                : new[] { name };
        }

        private static void AddName(List<string> list, ItemDrop d)
        {
            var name = d?.m_itemData?.m_shared?.m_name;
            if (!string.IsNullOrEmpty(name) && !list.Contains(name))
                list.Add(name);
        }

        private static string[] Cached(Component station,
            Func<List<string>> build)
        {
            // The key joins the type and the prefab, so two kinds of station that share a prefab
            // name still get their own lists.
            var key = $"{station.GetType().Name}/" +
                Utils.GetPrefabName(station.gameObject);

            if (!s_inputsByPrefab.TryGetValue(key, out var resolved))
            {
                // An empty list is cached too, so a station with no inputs is not resolved again.
                s_inputsByPrefab[key] = resolved = build().ToArray();
            }
            return resolved;
        }

        /// <summary>
        /// Calls a parameterless method the class declares and keeps what it
        /// returns.
        /// </summary>
        /// <remarks>
        /// Private members are reached this way. A method that is missing,
        /// fails, or returns another type gives false.
        /// </remarks>
        private static bool Call<T>(object target, string name, out T value)
        {
            value = default;
            var type = target.GetType();
            var key = type.FullName + "." + name;

            // A null result is stored as well, so a missing method is looked up only once.
            if (!s_methods.TryGetValue(key, out var m))
            {
                m = type.GetMethod(name,
                    BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance, null, Type.EmptyTypes, null);
                s_methods[key] = m;
            }

            if (m == null)
                return false;

            try
            {
                // A null result or one of another type leaves the default value in place and
                // returns false.
                if (m.Invoke(target, null) is T r)
                {
                    value = r;
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Debug($"{key}: {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// The method cache is kept, since methods stay the same for each type.
        /// </summary>
        public static void Reset() => s_inputsByPrefab.Clear();
    }
}
