// Stand-in for the game's crafting stations and switches (Switch, Smelter, CookingStation,
// Fermenter): each keeps its queue, fuel and slots in its ZDO and takes items from whoever uses it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A use point on a station: using it calls m_onUse with the item in hand, if any.</summary>
public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_onUse == null) return false;
        return m_onUse(this, character, null);
    }

    public string GetHoverText() => m_onHover != null ? m_onHover() : "";
}

internal static class StationItems
{
    /// <summary>The first item in the user's inventory that the test accepts.</summary>
    public static ItemDrop.ItemData Find(Humanoid user, Func<ItemDrop.ItemData, bool> accepts) =>
        user.GetInventory().GetAllItems().FirstOrDefault(accepts);

    public static string PrefabOf(ItemDrop.ItemData item) =>
        item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

    /// <summary>Puts one fuel item of the user's (or the one given) into a station's ZDO, unless it is full.</summary>
    public static bool AddFuel(ZNetView view, ItemDrop fuelItem, int maxFuel, Humanoid user, ItemDrop.ItemData item)
    {
        float fuel = view.GetZDO().GetFloat("fuel");
        if (fuel > maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        string name = fuelItem.m_itemData.m_shared.m_name;
        item = item ?? Find(user, i => i.m_shared.m_name == name);
        if (item == null || item.m_shared.m_name != name)
        {
            user.Message(MessageHud.MessageType.Center, "You have no " + name);
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        view.GetZDO().Set("fuel", fuel + 1f);
        return true;
    }
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register("RPC_AddFuel", sender => { if (m_nview.IsOwner()) m_nview.GetZDO().Set("fuel", GetFuel() + 1f); });
        if (m_addOreSwitch != null)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch != null)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
    }

    private bool IsItemAllowed(ItemDrop.ItemData item) =>
        m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);

    private void Update() => UpdateSmelter();

    /// <summary>Burns m_fuelPerProduct fuel every m_secPerProduct seconds of world time while it has
    /// ore to smelt, or all the time when it takes no ore (a hot tub); each burn smelts one ore.</summary>
    private void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        float progress = zdo.GetFloat("accTime") + (float)TimeSpan.FromTicks(now - zdo.GetLong("lastTime", now)).TotalSeconds;
        zdo.Set("lastTime", now);
        while (progress >= m_secPerProduct && GetFuel() >= m_fuelPerProduct && (m_maxOre == 0 || GetQueueSize() > 0))
        {
            progress -= m_secPerProduct;
            zdo.Set("fuel", GetFuel() - m_fuelPerProduct);
            if (m_maxOre == 0) continue;
            int queued = GetQueueSize();
            for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), GetQueuedOre(i));
            zdo.Set("queued", queued - 1);
            // Smelted ore only raises the "processed" count, and m_conversion's m_to is never
            // read. No product item is made, unlike the game's smelter, which spawns the converted
            // item at its output.
            zdo.Set("processed", zdo.GetInt("processed") + 1);
        }
        zdo.Set("accTime", GetFuel() >= m_fuelPerProduct ? progress : 0f);
    }

    private int GetQueueSize() => m_nview.GetZDO().GetInt("queued");
    private float GetFuel() => m_nview.GetZDO().GetFloat("fuel");
    public string GetQueuedOre(int index) => m_nview.GetZDO().GetString("item" + index, "");

    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        item = item ?? StationItems.Find(user, IsItemAllowed);
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "Nothing to process");
            return false;
        }
        if (!IsItemAllowed(item)) return false;
        user.GetInventory().RemoveItem(item, 1);
        ZDO zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        zdo.Set("item" + queued, StationItems.PrefabOf(item));
        zdo.Set("queued", queued + 1);
        return true;
    }

    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item) => StationItems.AddFuel(m_nview, m_fuelItem, m_maxFuel, user, item);

    private string OnHoverAddOre() => m_name + " ( " + GetQueueSize() + "/" + m_maxOre + " )";
    private string OnHoverAddFuel() => m_name + " ( " + m_fuelItem?.m_itemData.m_shared.m_name + " " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + " )";
}

public class CookingStation : MonoBehaviour, Hoverable
{
    public enum Status { NotDone, Done, Burnt }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_canOvercookItems = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFoodSwitch != null)
        {
            m_addFoodSwitch.m_onUse = OnAddFoodSwitch;
            m_addFoodSwitch.m_onHover = GetHoverText;
        }
        if (m_addFuelSwitch != null)
        {
            m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
            m_addFuelSwitch.m_onHover = OnHoverFuelSwitch;
        }
    }

    private ItemConversion GetConversion(string prefab) =>
        m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == prefab);

    private void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out int slotIndex)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat("slot" + slot, 0f);
        status = (Status)zdo.GetInt("slotstatus" + slot, 0);
        slotIndex = slot;
    }

    private void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
    }

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _, out _);
            if (item == "") return i;
        }
        return -1;
    }

    private bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            if (item != "" && status != Status.NotDone) return true;
        }
        return false;
    }

    private float GetFuel() => m_nview.GetZDO().GetFloat("fuel");
    public bool IsFireLit() => !m_useFuel || GetFuel() > 0f;

    private void Update() => UpdateCooking(Time.deltaTime);

    /// <summary>Cooks every slot by dt seconds while the fire burns: done at the cook time, burnt at twice it.</summary>
    private void UpdateCooking(float dt)
    {
        if (!m_nview.IsOwner() || !IsFireLit()) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float cooked, out Status status, out _);
            ItemConversion conversion = GetConversion(item);
            if (item == "" || status == Status.Burnt) continue;
            cooked += dt;
            float cookTime = conversion?.m_cookTime ?? 10f;
            if (m_canOvercookItems && cooked > cookTime * 2f) status = Status.Burnt;
            else if (cooked > cookTime) status = Status.Done;
            SetSlot(i, item, cooked, status);
        }
    }

    /// <summary>Takes a finished item off, or puts the first cookable item of the user's on a free slot.</summary>
    private bool OnInteract(Humanoid user)
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string done, out _, out Status status, out _);
            if (done == "" || status == Status.NotDone) continue;
            ItemConversion conversion = GetConversion(done);
            ItemDrop result = status == Status.Burnt || conversion == null ? m_overCookedItem : conversion.m_to;
            if (result != null)
            {
                user.GetInventory().AddItem(Inventory.NewItem(result.gameObject));
            }
            SetSlot(i, "", 0f, Status.NotDone);
            return true;
        }
        ItemDrop.ItemData item = StationItems.Find(user, it => GetConversion(StationItems.PrefabOf(it)) != null);
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "Nothing to cook");
            return false;
        }
        if (!IsFireLit())
        {
            user.Message(MessageHud.MessageType.Center, "Needs fire");
            return false;
        }
        int slot = GetFreeSlot();
        if (slot < 0)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        SetSlot(slot, StationItems.PrefabOf(item), 0f, Status.NotDone);
        return true;
    }

    private bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item) => OnInteract(user);

    private bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item) => StationItems.AddFuel(m_nview, m_fuelItem, m_maxFuel, user, item);

    public string GetHoverText() => HoverText();
    private string HoverText() => m_name;
    private string OnHoverFuelSwitch() => m_name + " ( " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + " )";
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 6;
    }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    private bool m_hasRoof = true;
    private bool m_exposed;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>
    /// This never returns Exposed, because m_hasRoof and m_exposed are never read. The game's
    /// fermenter checks for cover and reports its content as exposed when it has none.
    /// </summary>
    public Status GetStatus()
    {
        string content = m_nview.GetZDO().GetString("Content", "");
        if (content == "") return Status.Empty;
        return GetFermentationTime() >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    /// <summary>Seconds of game time since the content went in, -1 when empty.</summary>
    private double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong("StartTime", 0L);
        return start == 0 ? -1 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    /// <summary>Which conversion is inside, counted from 1; 0 when empty.</summary>
    private int GetContent()
    {
        string content = m_nview.GetZDO().GetString("Content", "");
        return content == "" ? 0 : m_conversion.FindIndex(c => c.m_from.gameObject.name == content) + 1;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        ZDO zdo = m_nview.GetZDO();
        switch (GetStatus())
        {
            case Status.Ready:
                ItemConversion done = m_conversion.FirstOrDefault(c => c.m_from.gameObject.name == zdo.GetString("Content"));
                if (done != null)
                    for (int i = 0; i < done.m_producedItems; i++)
                        user.GetInventory().AddItem(Inventory.NewItem(done.m_to.gameObject));
                zdo.Set("Content", "");
                zdo.Set("StartTime", 0L);
                return true;
            case Status.Empty:
                ItemDrop.ItemData item = StationItems.Find(user, it => m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == it.m_shared.m_name));
                if (item == null)
                {
                    user.Message(MessageHud.MessageType.Center, "Nothing to process");
                    return false;
                }
                user.GetInventory().RemoveItem(item, 1);
                zdo.Set("Content", StationItems.PrefabOf(item));
                zdo.Set("StartTime", ZNet.instance.GetTime().Ticks);
                return true;
            default:
                return false;
        }
    }

    public string GetHoverText() => m_name + " ( " + GetStatus() + " )";
}
