using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IxraRio.Core;
using UnityEngine;

namespace IxraRio.Integration
{
	/// <summary>
	/// Counts deliveries this peer has sent to crafting stations whose results have not come back yet. This keeps
	/// further deliveries from going to a station that those pending deliveries will already fill.
	/// </summary>
	public static class StationCapacity
	{
		/// <summary>
		/// Seconds a sent delivery is remembered as pending.
		/// </summary>
		public const float Window = 10f;

		// Per station, per input slot (0 = items, 1 = fuel).
		private sealed class Pending
		{
			public float Base;       // the station's fill level when this run of deliveries began
			public int Sent;         // deliveries sent since Base was taken
			public float At;
		}

		/// <summary>
		/// Keyed by object identity, not by any equality the station types define.
		/// </summary>
		private static readonly Dictionary<object, Pending[]> s_pending = new Dictionary<object, Pending[]>(ReferenceComparer<object>.Instance);
		private static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>(StringComparer.Ordinal);

		/// Reset at initialisation (the pendings are keyed by station objects, which other worlds will not have).
		public static void Reset()
		{
			s_pending.Clear();
		}

		/// How many more deliveries of this kind the station can take, pending ones included (int.MaxValue when the
		/// station or method is not tracked).
		public static int Room(object station, string method)
		{
			if (!Observe(station, method, out float used, out float capacity, out int input)) return int.MaxValue;

			var usedNow = used;
			var pending = Get(station, input, false);
			// Within the window, the higher of the observed level and Base + Sent counts. Example:
			// Base 3, Sent 2, observed 4, capacity 10 gives room 10 - 5 = 5.
			if (pending != null && Time.time - pending.At < Window)
				usedNow = Math.Max(used, pending.Base + pending.Sent);

			// The small margin keeps a level a hair above a whole number from costing a whole
			// delivery. Example: 10 - 7.00003 floors to 3 instead of 2.
			return (int)Math.Floor(capacity - usedNow + 0.0001f);
		}

		/// Whether the station is full once the pending deliveries are counted, although it still has room on its own.
		/// "counted" is whether the station's fill level can be observed at all.
		public static bool FullWithPending(object station, string method, out bool counted, out float usedBefore)
		{
			counted = Observe(station, method, out float used, out float capacity, out int input);
			usedBefore = used;

			if (!counted)
				return false;

			// A station that is already full on its own count is not reported as full because of
			// pending deliveries.
			if (Math.Floor(capacity - used + 0.0001f) <= 0) return false;    // the station refuses this one anyway

			return Room(station, method) <= 0;
		}

		/// Records a delivery sent to the station, given the fill level observed before it was sent.
		public static void Sent(object station, string method, float usedBefore)
		{
			if (!Observe(station, method, out _, out _, out int input)) return;

			var pending = Get(station, input, true);
			var now = Time.time;
			// A new run starts when the last one expired or the observed level has reached what
			// the run accounts for. Example: Base 3, Sent 2 and usedBefore 5 rebase to 5, and this
			// delivery becomes Sent 1.
			if (now - pending.At >= Window || usedBefore >= pending.Base + pending.Sent)
			{
				pending.Base = usedBefore;
				pending.Sent = 0;
			}
			pending.Sent++;
			pending.At = now;
		}

		private static Pending Get(object station, int input, bool create)
		{
			if (!s_pending.TryGetValue(station, out Pending[] slots))
			{
				if (!create) return null;
				// Clearing everything also forgets pending runs of stations still in this world.
				// Those fall back to their observed level.
				if (s_pending.Count > 128) s_pending.Clear();   // stations from worlds that have been left
				s_pending[station] = slots = new Pending[2];
			}

			// MinValue makes a new entry count as expired, so its first delivery sets Base.
			if (slots[input] == null && create) slots[input] = new Pending {At = float.MinValue};
			return slots[input];
		}

		private static bool Observe(object station, string method, out float used, out float capacity, out int input)
		{
			used = capacity = 0;
			input = 0;

			switch (station)
			{
				case Smelter smelter when method == "OnAddOre":
					if (!Call(smelter, "GetQueueSize", out int queued)) return false;
					used = queued;
					capacity = smelter.m_maxOre;
					return true;

				case Smelter smelter when method == "OnAddFuel":
					if (smelter.m_fuelItem == null || !Call(smelter, "GetFuel", out float fuel)) return false;
					used = fuel;
					capacity = smelter.m_maxFuel;
					input = 1;
					return true;

				case CookingStation cooking when method == "OnAddFuelSwitch":
					if (cooking.m_fuelItem == null || !Call(cooking, "GetFuel", out float cookingFuel)) return false;
					used = cookingFuel;
					capacity = cooking.m_maxFuel;
					input = 1;
					return true;

				case CookingStation cooking when method == "OnInteract" || method == "OnAddFoodSwitch":
					// A finished item waiting to be taken makes the interaction a pickup, not a delivery.
					if ((Call(cooking, "HaveDoneItem", out bool done) && done) || cooking.m_slots == null || !CountFilledSlots(cooking, out int filled))
						return false;
					used = filled;
					capacity = cooking.m_slots.Length;
					return true;

				case Fermenter fermenter when method == "Interact":
					if (!Call(fermenter, "GetStatus", out object status)) return false;
					int state = Convert.ToInt32(status);
					if (state == 3) return false;
					used = state == 0 ? 0 : 1;
					capacity = 1;
					return true;

				default:
					return false;
			}
		}

		/// How many slots hold an item.
		private static bool CountFilledSlots(CookingStation cooking, out int filled)
		{
			filled = 0;

			MethodInfo getSlot = Method(cooking.GetType(), "GetSlot", m => m.GetParameters().Length == 5);
			if (getSlot == null) return false;

			var args = new object[5];
			for (var slot = 0; slot < cooking.m_slots.Length; slot++)
			{
				args[0] = slot;
				getSlot.Invoke(cooking, args);
				// Each call rewrites the out argument, so reusing args never carries a name over
				// from the previous slot.
				if (!string.IsNullOrEmpty(args[1] as string)) filled++;
			}

			return true;
		}

		private static bool Call<T>(object target, string name, out T value)
		{
			value = default;

			MethodInfo method = Method(target.GetType(), name, m => m.GetParameters().Length == 0);
			if (method == null) return false;

			// A method returning a type other than T counts as not found.
			if (!(method.Invoke(target, null) is T returned)) return false;
			value = returned;
			return true;
		}

		private static MethodInfo Method(Type type, string name, Func<MethodInfo, bool> filter)
		{
			var key = type.FullName + "." + name;
			// Misses are cached as null, so the warning is logged once per type and method. The
			// filter is not part of the key, so the first lookup's filter decides.
			if (s_methods.TryGetValue(key, out MethodInfo method)) return method;

			foreach (MethodInfo candidate in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
			{
				if (candidate.Name != name || !filter(candidate)) continue;
				method = candidate;
				break;
			}

			if (method == null) Log.Warn.Invoke(type.Name + "." + name + " not found; station limits for it are left to the game.");
			s_methods[key] = method;
			return method;
		}
	}
}
