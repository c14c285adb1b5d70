/*
 * Opens and edits chests that another peer owns. When the game refuses to open such a chest, the
 * client sends its player ID to the owner. The owner checks access, pushes the chest's ZDO and
 * replies, and a yes marks the chest as viewed, loads it and shows the screen. Clicks that would
 * change the chest are stored as closures and ownership is requested until the owner hands it
 * over, after which the clicks are replayed in order. All of this lives in a per-session State,
 * and Tick must run regularly to time out requests, apply granted edits and drop a view that has
 * ended.
 */
using System.Collections.Generic;
using HarmonyLib;
using IxraRio.Core;
using UnityEngine;

namespace IxraRio.Integration
{
	/// <summary>
	/// Lets a player open and edit a chest that another peer owns. Opening asks the owner over an RPC, and the owner
	/// checks access. Edits are queued as clicks: the owner hands the chest over, and the clicks are then replayed
	/// locally against the chest.
	/// </summary>
	public static class SharedContainers
	{
		/// <summary>
		/// Register binds all four names on every peer, so requester and owner must use the same
		/// strings.
		/// </summary>
		public const string RpcOpen = "NCH_SharedOpen";
		public const string RpcOpenReply = "NCH_SharedOpenReply";
		public const string RpcEdit = "NCH_SharedEdit";
		public const string RpcEditReply = "NCH_SharedEditReply";

		/// Seconds a client waits for the owner's answer before saying the chest is in use.
		public const float OpenTimeout = 1.5f;

		/// Seconds an edit request waits for ownership before the clicks are dropped — a dropped RPC or a deaf client
		/// must never leave clicks queued against a chest the client does not hold.
		public const float EditTimeout = 2.5f;

		/// Seconds between asking for ownership again while clicks are still waiting for it.
		public const float ResendInterval = 0.5f;

		/// <summary>
		/// Inventory-screen clicks that can be intercepted; Replay maps each back to the
		/// InventoryGui method that handles it.
		/// </summary>
		public enum GuiAction
		{
			Select = 0,
			RightClick = 1,
			TakeAll = 2,
			StackAll = 3,
			DropOutside = 4
		}

		/// <summary>
		/// Cached result of Current for s_lastSession, cleared by Reset.
		/// </summary>
		private static State s_last;

		/// <summary>
		/// Game members reached by reflection. s_checkAccess, s_load and s_setupDrag are
		/// null-checked before use, so a missing one makes Allows deny or skips that step; the
		/// field refs are used without a check.
		/// </summary>
		private static readonly AccessTools.FieldRef<Container, bool> s_inUse =
			AccessTools.FieldRefAccess<Container, bool>("m_inUse");
		private static readonly System.Func<Container, long, bool> s_checkAccess =
			Reflect.InstanceFunc<Container, long, bool>("CheckAccess");
		private static readonly System.Reflection.MethodInfo s_load = AccessTools.Method(typeof(Container), "Load");
		private static readonly AccessTools.FieldRef<InventoryGui, Container> s_current =
			AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
		private static readonly AccessTools.FieldRef<InventoryGui, GameObject> s_dragGo =
			AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
		private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> s_dragItem =
			AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
		private static readonly AccessTools.FieldRef<InventoryGui, Inventory> s_dragInventory =
			AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
		private static readonly System.Reflection.MethodInfo s_setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

		public static bool Active
		{
			get { return Runtime.Settings.Enabled && Runtime.Settings.SharedContainers; }
		}

		/// <summary>
		/// One session's requests: the chest opened through sharing, a pending open, and the edit
		/// queue with its target. EditGranted and the deadlines belong to EditTarget and are reset
		/// whenever the target changes.
		/// </summary>
		private sealed class State
		{
			public Container Viewing;
			public Container OpenPending;
			public float OpenDeadline;

			public Container EditTarget;
			public bool EditGranted;
			public float EditDeadline;
			public float NextSend;
			/// <summary>
			/// Each entry is one intercepted click; TryApplyEdits runs them in the order they were
			/// queued.
			/// </summary>
			public readonly List<System.Action> Edits = new List<System.Action>();
		}

		private static readonly Dictionary<long, State> s_states = new Dictionary<long, State>();
		/// <summary>
		/// Marks "no session cached yet", together with s_last being null.
		/// </summary>
		private static long s_lastSession = long.MinValue;

		private static State Current
		{
			get
			{
				// One client can meet several servers, and a chest that was shared in one world means nothing in the
				// next — a different session is a different state.
				var session = ZDOMan.GetSessionID();
				if (session == s_lastSession && s_last != null) return s_last;

				// Created lazily; states of earlier sessions stay in the dictionary until Reset.
				if (!s_states.TryGetValue(session, out State state)) s_states[session] = state = new State();
				s_lastSession = session;
				return s_last = state;
			}
		}

		/// Discards every session's state.
		public static void Reset()
		{
			s_states.Clear();
			s_last = null;
			s_lastSession = long.MinValue;
		}

		public static bool IsViewing(Container c)
		{
			return c != null && Current.Viewing == c;
		}

		public static int PendingEdits
		{
			get { return Current.Edits.Count; }
		}

		public static bool ShowsChestOwnedByOther(InventoryGui gui)
		{
			Container container = gui != null ? s_current(gui) : null;
			// Unity's bool conversion makes a destroyed chest count as false.
			return container && !container.IsOwner();
		}

		private static ZNetView SharedView(Container c)
		{
			if (!c) return null;
			var nv = c.GetComponent<ZNetView>();
			// Without a valid view no RPC can be sent, so callers take null as "not shareable" and
			// leave the chest to the game.
			if (nv == null || !nv.IsValid()) return null;
			return nv;
		}

		private static long LocalPlayerID
		{
			get
			{
				// With no game running, 0 is sent as the player ID.
				if (Game.instance == null) return 0L;
				return Game.instance.GetPlayerProfile().GetPlayerID();
			}
		}

		/// <summary>
		/// Must run for each chest on every peer: the owner answers requests through these handlers
		/// and the requester receives the replies through them.
		/// </summary>
		public static void Register(Container c)
		{
			ZNetView nv = SharedView(c);
			if (nv == null) return;

			nv.Register<long>(RpcOpen, (sender, playerID) => OnOpenRequest(c, nv, sender, playerID));
			nv.Register<bool>(RpcOpenReply, (sender, ok) => OnOpenReply(c, ok));
			nv.Register<long>(RpcEdit, (sender, playerID) => OnEditRequest(c, nv, sender, playerID));
			nv.Register<bool>(RpcEditReply, (sender, ok) => OnEditReply(c, ok));
		}

		private static bool Allows(Container c, long playerID)
		{
			// Runs on the owner with the requester's player ID, so an owner that has the feature
			// off refuses every request.
			return Active && s_checkAccess != null && s_checkAccess(c, playerID);
		}

		private static void OnOpenRequest(Container c, ZNetView nv, long sender, long playerID)
		{
			// A peer that is not the current owner ignores the request and sends no reply.
			if (!nv.IsOwner()) return;

			bool allowed = Allows(c, playerID);
			// The chest's ZDO is pushed to the requester before the reply, so ForceLoad on the
			// requester's side has the chest data to read.
			if (allowed) ZDOMan.instance.ForceSendZDO(sender, nv.GetZDO().m_uid);
			nv.InvokeRPC(sender, RpcOpenReply, allowed);
			Log.Debug.Invoke(string.Format("Shared chest: {0} {1} {2} with us", sender, allowed ? "opens" : "may not open", c.name));
		}

		private static void OnEditRequest(Container c, ZNetView nv, long sender, long playerID)
		{
			if (!nv.IsOwner()) return;

			bool allowed = Allows(c, playerID);
			// When the owner itself is the sender, ownership is already local and is not
			// transferred.
			if (allowed && sender != ZDOMan.GetSessionID())
			{
				ZDOMan.instance.ForceSendZDO(sender, nv.GetZDO().m_uid);
				// Once the requester's Tick sees IsOwner, it replays the queued clicks.
				nv.GetZDO().SetOwner(sender);
			}
			nv.InvokeRPC(sender, RpcEditReply, allowed);
			Log.Debug.Invoke(string.Format("Shared chest: {0} {1} {2} {3}", allowed ? "handed" : "kept", c.name, allowed ? "to" : "from", sender));
		}

		/// Called when the game refuses to open a chest; asks the owner instead. Returns whether the game's own
		/// refusal should go ahead.
		public static bool OnVanillaOpenRefused(Container c)
		{
			// Returning true lets the game's refusal stand: the feature is off, there is no
			// player, or the chest has no valid view.
			if (!Active || Player.m_localPlayer == null) return true;

			ZNetView nv = SharedView(c);
			if (nv == null) return true;

			State st = Current;
			// A repeat attempt sends nothing new but still suppresses the refusal; the first
			// request's deadline keeps running.
			if (st.OpenPending == c) return false;

			st.OpenPending = c;
			// Tick gives up after this: a request at 10.0s shows the in-use message once Time.time
			// passes 11.5s.
			st.OpenDeadline = Time.time + OpenTimeout;
			nv.InvokeRPC(RpcOpen, LocalPlayerID);
			return false;
		}

		private static void OnOpenReply(Container c, bool ok)
		{
			State st = Current;
			// A reply for another chest, or one that arrives after Tick timed out, opens nothing.
			if (st.OpenPending != c) return;
			st.OpenPending = null;

			if (!ok || Player.m_localPlayer == null || InventoryGui.instance == null)
			{
				Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse");
				return;
			}

			// Set before Show so that CanView and BeforeGuiAction accept a chest this peer does
			// not own.
			st.Viewing = c;
			ForceLoad(c);
			InventoryGui.instance.Show(c, 1);
		}

		private static void OnEditReply(Container c, bool ok)
		{
			State st = Current;
			// A reply for a chest that is no longer the edit target, after a timeout or a switch,
			// is ignored.
			if (st.EditTarget != c) return;

			if (!ok)
			{
				FailEdits(st);
				return;
			}

			st.EditGranted = true;
			// Applies now if ownership has already arrived; otherwise Tick retries on each call.
			TryApplyEdits(st);
		}

		public static bool CanView(Container c)
		{
			if (!c) return false;

			// Recording the owner's own chest keeps it viewable if ownership is later handed to
			// another peer while the screen is open.
			if (c.IsOwner())
			{
				if (Active && SharedView(c) != null) Current.Viewing = c;
				return true;
			}

			// A chest this peer does not own is viewable only when it was opened through
			// OnOpenReply.
			return Active && Current.Viewing == c;
		}

		public static void BeforeLoad(Container c)
		{
			if (Active && s_inUse(c) && !c.IsOwner()) s_inUse(c) = false;
		}

		private static void ForceLoad(Container c)
		{
			// The in-use flag is cleared only for the Load call and restored in finally, even when
			// Load is missing or throws.
			bool wasInUse = s_inUse(c);
			s_inUse(c) = false;
			try
			{
				if (s_load == null) return;
				s_load.Invoke(c, null);
			}
			finally
			{
				s_inUse(c) = wasInUse;
			}
		}

		/// Called before the inventory screen handles a click. When the click would change a chest another peer owns,
		/// it is queued, ownership is requested, and the game's own handling is skipped.
		public static bool BeforeGuiAction(InventoryGui gui, GuiAction action, InventoryGrid grid, ItemDrop.ItemData item,
		                                   Vector2i pos, InventoryGrid.Modifier mod)
		{
			if (!Active || gui == null) return true;

			Container c = s_current(gui);
			State st = Current;
			// Only a chest that another peer owns and that was opened through sharing is
			// intercepted; every other click goes to the game.
			if (!c || c.IsOwner() || st.Viewing != c) return true;

			Inventory chestInventory = c.GetInventory();
			bool dragging = s_dragGo(gui);
			Inventory dragInventory = dragging ? s_dragInventory(gui) : null;
			ItemDrop.ItemData dragItem = dragging ? s_dragItem(gui) : null;
			bool onChestGrid = grid != null && grid.GetInventory() == chestInventory;

			bool touchesChest;
			switch (action)
			{
				// While dragging, a Select counts if the drag came from the chest or lands on its
				// grid. Without a drag, a Move click on an item always counts, a Drop click counts
				// only on the chest grid, and any other click passes through.
				case GuiAction.Select:
					if (dragging) touchesChest = dragInventory == chestInventory | onChestGrid;
					else if (item == null) touchesChest = false;
					else if (mod == InventoryGrid.Modifier.Move) touchesChest = true;
					else if (mod == InventoryGrid.Modifier.Drop) touchesChest = onChestGrid;
					else touchesChest = false;
					break;
				case GuiAction.RightClick:
					// Only right-clicks on an item in the chest grid count.
					touchesChest = item != null & onChestGrid;
					break;
				case GuiAction.DropOutside:
					touchesChest = dragging && dragInventory == chestInventory;
					break;
				default:
					// TakeAll and StackAll always change the chest.
					touchesChest = true;
					break;
			}

			if (!touchesChest) return true;

			// The drag's origin, slot and the item names are copied now, because the click runs
			// later and Replay uses them to find the same items again.
			bool dragFromChest = dragInventory == chestInventory;
			Vector2i dragPos = dragItem != null ? dragItem.m_gridPos : default(Vector2i);
			string dragName = dragItem != null ? dragItem.m_shared.m_name : null;
			string itemName = item != null ? item.m_shared.m_name : null;

			// Returning false skips the game's handling, so the click takes effect only when it is
			// replayed.
			st.Edits.Add(() => Replay(gui, c, action, grid, pos, mod, dragging, dragFromChest, dragPos, dragName, itemName));
			RequestEdit(st, c);
			return false;
		}

		private static void Replay(InventoryGui gui, Container c, GuiAction action, InventoryGrid grid, Vector2i pos,
		                           InventoryGrid.Modifier mod, bool dragging, bool dragFromChest, Vector2i dragPos,
		                           string dragName, string itemName)
		{
			// Dropped if the screen has closed or now shows another chest.
			if (!gui || s_current(gui) != c || Player.m_localPlayer == null) return;

			if (dragging)
			{
				if (!s_dragGo(gui)) return;

				Inventory inventory = dragFromChest ? c.GetInventory() : Player.m_localPlayer.GetInventory();
				ItemDrop.ItemData dragged = inventory.GetItemAt(dragPos.x, dragPos.y);
				// If the recorded slot now holds nothing or an item with another name, for example
				// because someone moved it, the drag is cancelled and the click is dropped.
				if (dragged == null || dragged.m_shared.m_name != dragName)
				{
					s_setupDrag?.Invoke(gui, new object[] {null, null, 1});
					return;
				}

				// Points the drag at the item that is now at the recorded slot.
				s_dragItem(gui) = dragged;
				s_dragInventory(gui) = inventory;
			}

			ItemDrop.ItemData target = grid != null ? grid.GetInventory().GetItemAt(pos.x, pos.y) : null;
			// A click on an item is dropped when that slot now holds a different item or is empty.
			if (!dragging && itemName != null && (target == null || target.m_shared.m_name != itemName)) return;

			string methodName;
			object[] args;
			switch (action)
			{
				case GuiAction.Select:
					methodName = "OnSelectedItem";
					args = new object[] {grid, target, pos, mod};
					break;
				case GuiAction.RightClick:
					methodName = "OnRightClickItem";
					args = new object[] {grid, target, pos};
					break;
				case GuiAction.TakeAll:
					methodName = "OnTakeAll";
					args = null;
					break;
				case GuiAction.StackAll:
					methodName = "OnStackAll";
					args = null;
					break;
				default:
					methodName = "OnDropOutside";
					args = null;
					break;
			}

			// The method is looked up by name on each replay; if it is not found, nothing happens.
			AccessTools.Method(typeof(InventoryGui), methodName)?.Invoke(gui, args);
		}

		private static void RequestEdit(State st, Container c)
		{
			// Only a new target restarts the deadline: clicks at 10.0s and 12.0s on the same chest
			// both fail at 12.5s if ownership never arrives.
			if (st.EditTarget != c)
			{
				st.EditTarget = c;
				st.EditGranted = false;
				st.EditDeadline = Time.time + EditTimeout;
				// Zero lets the first request go out at once.
				st.NextSend = 0f;
			}

			SendEditIfDue(st);
		}

		private static void SendEditIfDue(State st)
		{
			// Resends at most once per ResendInterval: a first request at 10.0s is repeated from
			// 10.5s, 11.0s and so on until granted or timed out.
			if (st.EditGranted || Time.time < st.NextSend) return;

			ZNetView nv = SharedView(st.EditTarget);
			if (nv == null) return;

			nv.InvokeRPC(RpcEdit, LocalPlayerID);
			st.NextSend = Time.time + ResendInterval;
		}

		private static void TryApplyEdits(State st)
		{
			Container c = st.EditTarget;
			// An approving reply can come before ownership does, so nothing runs until this peer
			// really owns the chest.
			if (!c || !c.IsOwner()) return;

			ForceLoad(c);
			// The queue and target are cleared before replay so the state is settled whatever a
			// click does; a click that throws is logged and the others still run.
			System.Action[] edits = st.Edits.ToArray();
			st.Edits.Clear();
			st.EditTarget = null;
			st.EditGranted = false;

			foreach (System.Action edit in edits)
			{
				try
				{
					edit();
				}
				catch (System.Exception e)
				{
					Log.Warn.Invoke("Shared chest: a click could not be applied (" + e.Message + ")");
				}
			}
		}

		private static void FailEdits(State st)
		{
			// No queued click runs; the player sees the in-use message.
			st.Edits.Clear();
			st.EditTarget = null;
			st.EditGranted = false;
			Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse");
		}

		public static void Tick()
		{
			// With no state yet, Current would create one needlessly.
			if (s_states.Count == 0) return;

			State st = Current;
			float now = Time.time;

			if (st.OpenPending != null)
			{
				// The second test also ends the wait when the chest was destroyed.
				if (now > st.OpenDeadline || !st.OpenPending)
				{
					st.OpenPending = null;
					Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse");
				}
			}

			if (st.EditTarget != null)
			{
				// A destroyed chest drops its queue without a message.
				if (!st.EditTarget)
				{
					st.Edits.Clear();
					st.EditTarget = null;
				}
				else if (st.EditTarget.IsOwner()) TryApplyEdits(st);
				else if (now > st.EditDeadline) FailEdits(st);
				else SendEditIfDue(st);
			}

			if (st.Viewing != null)
			{
				InventoryGui gui = InventoryGui.instance;
				// The view ends when the chest is destroyed, the screen closes or moves to another
				// chest, or the feature is switched off. The queued clicks are dropped too,
				// because Replay would reject them.
				if (!st.Viewing || gui == null || s_current(gui) != st.Viewing || !Active)
				{
					st.Viewing = null;
					st.Edits.Clear();
					st.EditTarget = null;
				}
			}
		}
	}
}
