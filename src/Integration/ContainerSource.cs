/*
 * Wraps one container as a storage source for counting, taking and returning items. Readiness is
 * layered: IsAlive needs a live net view and an inventory, IsUsable adds the settings filters and
 * a periodic access check, IsReady means the local client owns the ZDO, and Reachable also accepts
 * containers whose ownership could be obtained. Edits go through BeginEdit, which requires
 * ownership and reloads the container, and EndEdit, which saves it after a change. When the ZDO
 * belongs to someone else, Request asks for it by RPC at most once per interval, and TakeLater
 * reserves items in DeferredTakes in the meantime.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using IxraRio.Core;
using UnityEngine;

namespace IxraRio.Integration
{
    // One container as a storage source.
    public sealed class ContainerSource : IStorageSource
    {
        /// <summary>
        /// When a delegate is null, the null-conditional calls in BeginEdit and EndEdit skip Load
        /// or Save.
        /// </summary>
        private static readonly Action<Container> s_save = Reflect.InstanceAction<Container>("Save");
        private static readonly Action<Container> s_load = Reflect.InstanceAction<Container>("Load");
        private static readonly Func<Container, long, bool> s_checkAccess = Reflect.InstanceFunc<Container, long, bool>("CheckAccess");
        // The container the local player has open in the inventory window.
        private static readonly Func<InventoryGui, Container> s_currentContainer = Reflect.FieldGetter<InventoryGui, Container>("m_currentContainer");
        private static readonly List<ItemDrop.ItemData> s_scratch = new List<ItemDrop.ItemData>(16);

        /// <summary>
        /// Settings are read through this delegate on every check, so replacing it changes which
        /// settings the sources use.
        /// </summary>
        public static Func<ModSettings> SettingsProvider = () => Runtime.Settings;

        private const float RequestInterval = 2f;
        private readonly Container _container;
        private ZNetView _nview;
        private string _prefabName;
        private readonly bool _isTombstone;
        private readonly bool _isVehicle;   // no ZNetView of its own
        private bool _accessOk;
        private const float AccessRecheck = 3f;
        /// <summary>
        /// Starts at negative infinity so the first request is never throttled; _accessCheckedAt
        /// does the same for the first access check.
        /// </summary>
        private float _lastRequest = float.NegativeInfinity;
        /// <summary>
        /// -1 means not read yet; afterwards it is 1 for player-built and 0 otherwise.
        /// </summary>
        private int _playerBuilt = -1;
        private float _accessCheckedAt = float.NegativeInfinity;

        public ContainerSource(Container container)
        {
            _container = container;
            _isTombstone = container.GetComponent<TombStone>() != null;
            // A vehicle's storage has no net view of its own and later resolves to one on a
            // parent.
            _isVehicle = container.GetComponent<ZNetView>() == null;
        }

        public Container Container { get { return _container; } }

        private ZNetView NView
        {
            get
            {
                // Looked up lazily through the parents and kept once found.
                if (_nview == null && _container != null) _nview = _container.GetComponentInParent<ZNetView>();
                return _nview;
            }
        }

        public bool IsVehicle { get { return _container != null && _isVehicle; } }

        public bool IsAlive
        {
            get
            {
                if (_container == null) return false;
                ZNetView nv = NView;
                return nv != null && nv.IsValid() && _container.GetInventory() != null;
            }
        }

        public bool IsUsable
        {
            get
            {
                if (!IsAlive || _isTombstone) return false;
                ModSettings s = SettingsProvider();
                ZDO zdo = NView.GetZDO();
                // Whether the container is player-built is read once and then cached for the life
                // of this source.
                if (s.OnlyPlayerBuilt)
                {
                    // "creator" is only added on placement.
                    if (_playerBuilt < 0) _playerBuilt = zdo.GetLong("creator", 0L) != 0L ? 1 : 0;
                    if (_playerBuilt == 0) return false;
                }
                if (!s.IncludeVehicles && _isVehicle) return false;
                // A container the local player has open is never skipped as in use.
                if (s.SkipContainersInUse && !IsOpenByLocalPlayer())
                {
                    if (zdo.GetInt("InUse", 0) == 1 || _container.IsInUse()) return false;
                }
                // Access is rechecked periodically.
                float now = Time.time;
                // Access is rechecked at most every 3 s, or whenever the clock reads earlier than
                // the last check; without a local player the id is 0.
                if (now - _accessCheckedAt >= AccessRecheck || now < _accessCheckedAt)
                {
                    _accessCheckedAt = now;
                    Player player = Player.m_localPlayer;
                    long id = player != null ? player.GetPlayerID() : 0L;
                    _accessOk = s_checkAccess != null && s_checkAccess(_container, id) &&
                                (!s.RespectWards || PrivateArea.CheckAccess(_container.transform.position, 0f, false, false));
                }
                return _accessOk;
            }
        }

        public bool IsReady { get { return IsAlive && NView.IsOwner(); } }

        // Owned now, or obtainable: a vehicle's storage only while nobody owns it.
        private bool Reachable
        {
            get
            {
                // When the container isn't owned, it is reachable only if taking ownership is
                // enabled; a vehicle's storage also needs to have no owner, since Request never
                // asks an owner for it.
                if (IsReady) return true;
                if (!SettingsProvider().TakeOwnership) return false;
                return !IsVehicle || !NView.GetZDO().HasOwner();
            }
        }

        public void Prepare()
        {
            Request(force: false);
        }

        private void Request(bool force)
        {
            // Does nothing for containers that are dead, already owned or unusable, or when taking
            // ownership is disabled.
            if (!IsAlive || IsReady || !SettingsProvider().TakeOwnership || !IsUsable) return;
            ZNetView nv = NView;

            ZDO zdo = nv.GetZDO();
            if (!zdo.HasOwner())
            {
                // Free: claimed at once, without the RPC round-trip.
                nv.ClaimOwnership();
                return;
            }
            // A vehicle's storage is not requested from its owner.
            if (IsVehicle) return;

            // One request per container at a time.
            float now = Time.time;
            // Within 2 s of the last request, a still-pending request blocks even a forced call,
            // while a forced call with nothing pending goes through. With the last request at 10 s
            // and now at 11 s: pending means skipped; not pending and forced means sent.
            if (OwnershipRequests.IsPending(_container) && now - _lastRequest < RequestInterval) return;
            if (!force && now - _lastRequest < RequestInterval) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;
            // The time and the pending entry are recorded before the RPC, so repeated calls are
            // throttled straight away.
            _lastRequest = now;
            OwnershipRequests.Add(_container);
            nv.InvokeRPC("RPC_RequestStack", player.GetPlayerID());
            Perf.OwnershipRequests++;
            Log.Debug("Asked the owner for " + PrefabName + " at " + Position);
        }

        private bool IsOpenByLocalPlayer()
        {
            InventoryGui inv = InventoryGui.instance;
            // Compares by reference with the inventory window's container field; false if the
            // field getter is null.
            return inv != null && s_currentContainer != null && s_currentContainer(inv) == _container;
        }

        public Vec3 Position
        {
            get { Vector3 p = _container.transform.position; return new Vec3(p.x, p.y, p.z); }
        }

        public string PrefabName
        {
            get
            {
                if (_prefabName != null) return _prefabName;
                ZNetView nv = NView;
                // Utils.GetPrefabName strips the "(Clone)" suffix.
                return _prefabName = Utils.GetPrefabName(nv != null ? nv.gameObject : _container.gameObject);
            }
        }

        // On each change of the stored stacks (not of the settings).
        public uint Revision
        {
            // Used as the data revision by the hover cache; 0 when there is no valid net view.
            get { ZNetView nv = NView; return nv != null && nv.IsValid() ? nv.GetZDO().DataRevision : 0u; }
        }

        /// <summary>
        /// A quality of -1 matches any quality; items whose world level is below the game's current
        /// one never match.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData it, string itemName, int quality)
        {
            if (it == null || it.m_shared == null || it.m_shared.m_name != itemName) return false;
            if (quality >= 0 ? it.m_quality != quality : false) return false;
            return it.m_worldLevel >= Game.m_worldLevel;
        }

        public int Count(string itemName, int quality)
        {
            Inventory inv = _container.GetInventory();
            // Returns 0 unless the inventory exists and the container is owned or obtainable, so
            // counts include containers not owned yet.
            if (inv == null || !Reachable) return 0;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            int total = 0;
            for (int i = 0; i < all.Count; i++)
                if (Matches(all[i], itemName, quality)) total += all[i].m_stack;
            return total;
        }

        /// <summary>
        /// Returns null unless the local client owns the container; the container is reloaded
        /// before its inventory is returned, and a failing Load is only logged.
        /// </summary>
        private Inventory BeginEdit()
        {
            if (!IsReady) return null;
            try { s_load?.Invoke(_container); } catch (Exception e) { Log.Debug("Container.Load failed: " + e.Message); }
            return _container.GetInventory();
        }

        private void EndEdit()
        {
            try { s_save?.Invoke(_container); } catch (Exception e) { Log.Debug("Container.Save failed: " + e.Message); }
        }

        public int Take(string itemName, int amount, int quality)
        {
            if (amount <= 0) return 0;
            Inventory inv = BeginEdit();
            if (inv == null) return 0;

            // Smallest stacks first: they are the ones to clear.
            s_scratch.Clear();
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++) if (Matches(all[i], itemName, quality)) s_scratch.Add(all[i]);
            // Stacks of 20, 5 and 12 with an amount of 15 sort to 5, 12, 20: all 5 are taken, then
            // 10 of the 12.
            s_scratch.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));

            int taken = 0;
            for (int i = 0; i < s_scratch.Count && taken < amount; i++)
            {
                ItemDrop.ItemData it = s_scratch[i];
                int n = Math.Min(it.m_stack, amount - taken);
                if (n <= 0) continue;
                if (inv.RemoveItem(it, n)) taken += n;   // a failing stack does not block the ones below
            }
            s_scratch.Clear();
            // The container is saved only when something was removed.
            if (taken > 0)
            {
                EndEdit();
                Log.Debug("Took " + taken + "x " + itemName + " from " + PrefabName + " at " + Position);
            }
            return taken;
        }

        // For a container owned by someone else: taken at once if ownership can be claimed now,
        // else reserved until its owner hands it over.
        public int TakeLater(string itemName, int amount, int quality)
        {
            // Returns 0 for containers the local client already owns, and for dead or unreachable
            // ones.
            if (amount <= 0 || !IsAlive || IsReady || !Reachable) return 0;

            // Amounts already reserved here are subtracted: with 10 in the container, 4 reserved
            // and 8 asked, 6 are claimable.
            int claimable = Math.Min(amount, Count(itemName, quality) - DeferredTakes.Reserved(this, itemName, quality));
            if (claimable <= 0) return 0;

            // A forced request claims a free ZDO at once; if that made this client the owner, the
            // items are taken now.
            Request(force: true);
            if (IsReady) return Take(itemName, claimable, quality);

            // Otherwise the amount is reserved and returned as taken, although it is still in the
            // container.
            DeferredTakes.Add(this, itemName, quality, claimable);
            Log.Debug("Reserved " + claimable + "x " + itemName + " in " + PrefabName + " at " + Position + " until its owner hands it over");
            return claimable;
        }

        // A single unit for a station's input slot, taken from the smallest stack.
        public ItemDrop.ItemData TakeOne(string itemName)
        {
            Inventory inv = BeginEdit();
            if (inv == null) return null;

            ItemDrop.ItemData best = null;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            // Quality is ignored; the smallest matching stack wins, and on equal sizes the first
            // in inventory order is kept.
            for (int i = 0; i < all.Count; i++) if (Matches(all[i], itemName, -1) && (best == null || all[i].m_stack < best.m_stack)) best = all[i];
            if (best == null) return null;

            // The clone is made before the removal, so the returned unit keeps the item's data
            // with a stack of 1.
            ItemDrop.ItemData unit = best.Clone();
            unit.m_stack = 1;
            // If the removal fails, nothing is saved and null is returned.
            if (!inv.RemoveItem(best, 1)) return null;
            EndEdit();
            Log.Debug("Took 1x " + itemName + " from " + PrefabName + " at " + Position + " for a station");
            return unit;
        }

        // Puts an item back into this container.
        public bool PutBack(ItemDrop.ItemData item)
        {
            Inventory inv = BeginEdit();
            // False when the container isn't owned or the inventory can't take the item; it is
            // saved only on success.
            if (inv == null || !inv.AddItem(item)) return false;
            EndEdit();
            return true;
        }
    }
}
