// Stand-in for the game's inventory grid, equipment and status effects, graves and hotkey bar
// (InventoryGrid, InventoryElement, UIInputHandler, UITooltip, StatusEffect, SEMan, TombStone,
// HotkeyBar, GuiBar, Console, Menu, TextInput, Minimap): a grid that draws a cell per inventory
// slot, hands on clicks on a cell and takes dropped items, worn gear that gives its effect, and a
// grave that holds a dead player's items.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>One cell of an inventory grid.</summary>
public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public Vector2i m_pos;
    public UITooltip m_tooltip;
}

/// <summary>Clicks of the mouse on a piece of UI, handed to whoever listens.</summary>
public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onRightClick;

    /// <summary>A click on it with the left, or the right, mouse button.</summary>
    public void Click(bool right = false) => (right ? m_onRightClick : m_onLeftClick)?.Invoke(this);
}

/// <summary>The text shown while the mouse rests on a piece of UI.</summary>
public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

/// <summary>Draws a cell per slot of an inventory (width x height) and takes items dropped on a cell.</summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    /// <summary>A click on a cell, with the modifier key held (Shift splits, Ctrl moves across).</summary>
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    private void Awake()
    {
        var root = new GameObject("Root", typeof(RectTransform));
        root.transform.SetParent(transform, false);
        m_gridRoot = (RectTransform)root.transform;
    }

    public Inventory GetInventory() => m_inventory;
    public void SetInventory(Inventory inventory) => m_inventory = inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>Rebuilds the cells when the grid's size changed, then shows each cell's item.</summary>
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    m_elements.Add(CreateElement(x, y));
        }
        foreach (InventoryElement el in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(el.m_pos.x, el.m_pos.y);
            el.m_icon.enabled = item != null && item != dragItem;
            el.m_icon.sprite = item?.GetIcon();
            el.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            el.m_tooltip.m_text = item != null ? ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel) : "";
        }
    }

    private InventoryElement CreateElement(int x, int y)
    {
        var go = new GameObject("element", typeof(RectTransform));
        go.transform.SetParent(m_gridRoot, false);
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = new Vector2(64, 64);
        rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
        var el = go.AddComponent<InventoryElement>();
        el.m_pos = new Vector2i(x, y);
        el.m_icon = Child(go, "icon").AddComponent<Image>();
        el.m_amount = Child(go, "amount").AddComponent<TextMeshProUGUI>();
        Child(go, "binding").AddComponent<TextMeshProUGUI>();
        el.m_tooltip = go.AddComponent<UITooltip>();
        var input = go.AddComponent<UIInputHandler>();
        input.m_onLeftClick = OnLeftClick;
        input.m_onRightClick = OnRightClick;
        return el;
    }

    private void OnLeftClick(UIInputHandler clicked)
    {
        Vector2i pos = clicked.GetComponent<InventoryElement>().m_pos;
        Modifier mod = Input.GetKey(KeyCode.LeftShift) ? Modifier.Split : Input.GetKey(KeyCode.LeftControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);
    }

    private void OnRightClick(UIInputHandler clicked)
    {
        Vector2i pos = clicked.GetComponent<InventoryElement>().m_pos;
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>Drops amount of a dragged item on a cell: into it, onto a stack there, or swapped with what is there.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        bool other = at != null && (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || at.m_shared.m_maxStackSize == 1);
        if (other)
        {
            if (amount != item.m_stack) return false;
            Vector2i old = item.m_gridPos;
            if (fromInventory == m_inventory)
            {
                item.m_gridPos = pos;
                at.m_gridPos = old;
                m_inventory.Changed(true, true);
                return true;
            }
            m_inventory.RemoveItem(at);
            fromInventory.RemoveItem(item);
            if (m_inventory.AddItem(item, amount, pos.x, pos.y) && fromInventory.AddItem(at, at.m_stack, old.x, old.y)) return true;
            m_inventory.GetAllItems().Add(at);
            fromInventory.GetAllItems().Add(item);
            return false;
        }
        if (!m_inventory.AddItem(item, amount, pos.x, pos.y)) return false;
        if (fromInventory.ContainsItem(item) && item.m_gridPos != pos) fromInventory.RemoveItem(item, amount);
        return true;
    }
}

/// <summary>An effect on a character: from worn gear, food or a potion.</summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";

    /// <summary>A stable hash of the effect's name.</summary>
    public int NameHash()
    {
        unchecked
        {
            int h = 23;
            foreach (char c in name) h = h * 31 + c;
            return h;
        }
    }
}

/// <summary>The effects a character has.</summary>
public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) return have;
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(e => e.NameHash() == nameHash) > 0;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(e => e.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
}

/// <summary>A dead player's grave: a container holding their items.</summary>
public class TombStone : MonoBehaviour, Interactable
{
    private Container m_container;

    private void Awake() { m_container = GetComponent<Container>(); }

    /// <summary>Whether everything in the grave fits into the player's inventory by free cells and weight.</summary>
    private bool FitsInInventory(Player player)
    {
        Inventory grave = m_container.GetInventory(), inv = player.GetInventory();
        return grave.NrOfItems() <= inv.GetEmptySlots() && inv.GetTotalWeight() + grave.GetTotalWeight() <= player.GetMaxCarryWeight();
    }

    /// <summary>Takes everything back when it fits, else opens the grave.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (FitsInInventory(player))
        {
            player.GetInventory().MoveAll(m_container.GetInventory());
            if (m_container.GetInventory().NrOfItems() == 0) Destroy(gameObject);
            return true;
        }
        InventoryGui.instance.Show(m_container, 1);
        return true;
    }
}

/// <summary>The HUD's bar of the items on the number keys.</summary>
public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
}

/// <summary>A bar showing a value from 0 to 1.</summary>
public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public Color m_color = Color.white;
    private readonly Color m_originalColor = Color.white;

    public void SetValue(float value) => m_value = Mathf.Clamp01(value);
    public void SetColor(Color color) => m_color = color;
    public void ResetColor() => m_color = m_originalColor;
}

/// <summary>The developer console: prints lines like the chat.</summary>
public class Console : Terminal
{
    public static Console instance;
    public static bool m_visible;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() => m_visible;
    public void Print(string text) => AddString(text);
}

/// <summary>The in-game menu.</summary>
public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

/// <summary>The game's text entry popup (naming a sign, a portal...).</summary>
public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

/// <summary>The map: it takes typing while a pin is named.</summary>
public static class Minimap
{
    public static bool m_textInput;
    public static bool InTextInput() => m_textInput;
}
