// Stand-in for the game's chests and inventory window (Container, TombStone, PrivateArea,
// InventoryGui, InventoryGrid): a chest's inventory is saved into its ZDO and read back, opening
// asks the chest's owner, and the window crafts and moves items for real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps a chest's inventory in its ZDO as a Base64 ZPackage under "items". It saves on each change
/// while this peer owns the object, and reloads whenever the ZDO's data revision moves. Opening
/// goes through RPCs in which the current owner grants or refuses and hands ownership to the asker.
/// PrivateArea decides ward access by distance and permission. InventoryGui shows the player's grid
/// and an open chest's grid, and moves, drags, crafts and upgrades items against the player's
/// inventory.
/// </summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public int m_width = 4;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    /// <summary>
    /// Nothing shown here reads this flag, so Interact never checks wards. The game's Container,
    /// with this set, refuses to open inside a ward where the player has no access.
    /// </summary>
    public bool m_checkGuardStone;
    /// <summary>The network object of the cart or ship this storage belongs to.</summary>
    public ZNetView m_rootObjectOverride;
    private bool m_inUse;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set("InUse", inUse ? 1 : 0);
    }
    public bool IsOwner() => m_nview.IsOwner();

    private bool CheckAccess(long playerID) =>
        m_privacy != PrivacySetting.Private || m_nview.GetZDO().GetLong("creator", 0L) == playerID;

    public string GetHoverText() => Localization.instance.Localize(m_name) + (m_inventory.NrOfItems() == 0 ? " ( empty )" : "");

    /// <summary>Asks the chest's owner to open it for the player.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        var player = character as Player;
        if (hold || player == null) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "You can't open this");
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = !(m_inUse || (InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen(this) && uid != ZDOMan.GetSessionID())) && CheckAccess(playerID);
        if (granted)
        {
            ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
            m_nview.GetZDO().SetOwner(uid);
        }
        m_nview.InvokeRPC(uid, "OpenResponse", granted);
    }

    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance?.Show(this, 1);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    /// <summary>On the owner: hands the chest over to the asking peer unless it is in use.</summary>
    private void RPC_RequestStack(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = !m_inUse && CheckAccess(playerID);
        if (granted)
        {
            ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
            m_nview.GetZDO().SetOwner(uid);
        }
        m_nview.InvokeRPC(uid, "RPC_StackResponse", granted);
    }

    private void RPC_StackResponse(long uid, bool granted)
    {
        if (!granted) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview != null && m_nview.IsOwner()) Save();
    }

    /// <summary>Writes the inventory, with each item's custom data, into the chest's ZDO.</summary>
    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("items", pkg.GetBase64());
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Reads the inventory back when the ZDO changed since the last read or write.</summary>
    private void Update()
    {
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        string saved = zdo.GetString("items");
        if (saved == "") return;
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(saved));
        }
        finally
        {
            m_loading = false;
        }
    }
}

/// <summary>A ward: inside its radius only its creator and the players it permits have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public long m_creator;
    public readonly HashSet<long> m_permitted = new HashSet<long>();

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>
    /// This stub ignores flash and wardCheck. The game's version flashes the ward's shield when it
    /// denies access and flash is true.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area || !area.m_enabled || Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (area.m_creator != id && !area.m_permitted.Contains(id)) return false;
        }
        return true;
    }
}

/// <summary>The inventory window: the player's grid, an open chest, the dragged item and crafting.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Recipe m_craftRecipe;
    public Button m_craftButton;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    /// <summary>The item the selected recipe upgrades; null when it makes a new one.</summary>
    public ItemDrop.ItemData m_craftUpgradeItem;
    /// <summary>The player's panel, with its armour box.</summary>
    public RectTransform m_player;
    /// <summary>The rows of the recipe list, inside its column.</summary>
    public RectTransform m_recipeListRoot;
    public Component m_recipeListScroll;
    public float m_recipeListSpace = 32f;
    private float m_recipeListBaseSize = 300f;
    /// <summary>The recipes listed, in order.</summary>
    public readonly List<Recipe> m_availableRecipes = new List<Recipe>();
    private Container m_currentContainer;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        m_playerGrid.transform.SetParent(transform);
        m_containerGrid = new GameObject("ContainerGrid").AddComponent<InventoryGrid>();
        m_containerGrid.transform.SetParent(transform);
        foreach (InventoryGrid grid in new[] { m_playerGrid, m_containerGrid })
        {
            grid.m_onSelected = OnSelectedItem;
            grid.m_onRightClick = OnRightClickItem;
        }
        m_craftButton = UiChild(transform, "Craft").gameObject.AddComponent<Button>();
        m_craftButton.onClick.AddListener(() => DoCrafting(Player.m_localPlayer));
        m_takeAllButton = UiChild(transform, "TakeAll").gameObject.AddComponent<Button>();
        m_takeAllButton.onClick.AddListener(OnTakeAll);
        m_stackAllButton = UiChild(transform, "StackAll").gameObject.AddComponent<Button>();
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_player = UiChild(transform, "Player");
        UiChild(m_player, "Bkg").gameObject.AddComponent<Image>();
        RectTransform armor = UiChild(m_player, "Armor");
        armor.gameObject.AddComponent<Image>();
        UiChild(armor, "armor_icon").gameObject.AddComponent<Image>();
        UiChild(armor, "ac_text").gameObject.AddComponent<TMPro.TextMeshProUGUI>().text = "0";
        RectTransform column = UiChild(transform, "Crafting");
        m_recipeListRoot = UiChild(UiChild(column, "RecipeList"), "Recipes");
        ((RectTransform)m_recipeListRoot.parent).sizeDelta = new Vector2(300f, 400f);
        m_recipeListScroll = UiChild(column, "RecipeScroll").gameObject.AddComponent<Image>();
    }

    private static RectTransform UiChild(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen(Container container) => m_currentContainer == container && container != null;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        UpdateCraftingPanel(false);
        m_playerGrid.SetInventory(Player.m_localPlayer?.GetInventory());
        m_player.gameObject.SetActive(true);
        m_currentContainer = container;
        if (container != null)
        {
            container.SetInUse(true);
            m_containerGrid.SetInventory(container.GetInventory());
        }
    }

    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer != null && m_currentContainer.IsOwner()) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
    }

    private void Update()
    {
        if (!m_visible || Player.m_localPlayer == null) return;
        UpdateContainer(Player.m_localPlayer);
        UpdateItemDrag();
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    /// <summary>Moves the dragged item's icon with the mouse.</summary>
    private void UpdateItemDrag()
    {
        if (m_dragGo) m_dragGo.transform.position = Input.mousePosition;
    }

    /// <summary>Lists the recipes the player knows that a station at hand can make.</summary>
    private void UpdateCraftingPanel(bool focusView)
    {
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item != null && player.m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name))
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
    }

    /// <summary>
    /// This stub only appends the recipe and ignores player, item and canCraft. The game builds a
    /// row for the recipe in the list and shows whether it can be crafted.
    /// </summary>
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft) => m_availableRecipes.Add(recipe);

    /// <summary>Closes the chest when this peer no longer owns it.</summary>
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        if (!m_currentContainer.IsOwner())
        {
            m_currentContainer = null;
            m_containerGrid.SetInventory(null);
        }
    }

    /// <summary>Crafts the selected recipe, or upgrades the selected item by one quality, when the player has what it takes.</summary>
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        if (recipe == null || recipe.m_item == null) return;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (upgrade != null && (!player.GetInventory().ContainsItem(upgrade) || quality > upgrade.m_shared.m_maxQuality)) return;
        if (!player.HaveRequirements(recipe, false, quality) && !player.NoCostCheat())
        {
            player.Message(MessageHud.MessageType.Center, "Missing requirements");
            return;
        }
        if (!player.NoCostCheat()) player.ConsumeResources(recipe.m_resources, quality);
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            return;
        }
        ItemDrop.ItemData made = Inventory.NewItem(recipe.m_item.gameObject);
        made.m_stack = recipe.m_amount;
        player.GetInventory().AddItem(made);
    }

    /// <summary>Fills a requirement row: the item's name and the amount needed, red when the inventory holds too few.</summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        if (req?.m_resItem == null) return false;
        int amount = req.GetAmount(quality);
        if (amount <= 0) return false;
        var text = elementRoot.Find("res_amount")?.GetComponent<TMPro.TMP_Text>();
        if (text != null)
        {
            text.text = amount.ToString();
            text.color = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < amount ? Color.red : Color.white;
        }
        var name = elementRoot.Find("res_name")?.GetComponent<TMPro.TMP_Text>();
        if (name != null) name.text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
        return true;
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        // This stub makes the dragged object an empty GameObject with no icon or amount. The game
        // instantiates its drag prefab showing the item's icon and stack.
        if (item != null) m_dragGo = new GameObject("DragItem");
    }

    /// <summary>Picks up an item, or drops the dragged one on the cell; a move takes it across at once.</summary>
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Inventory inventory = grid.GetInventory();
        if (inventory == null) return;
        if (mod == InventoryGrid.Modifier.Move && item != null)
        {
            Inventory other = inventory == m_playerGrid.GetInventory() ? m_containerGrid.GetInventory() : m_playerGrid.GetInventory();
            if (other != null && other.CanAddItem(item))
            {
                inventory.RemoveItem(item);
                other.AddItem(item);
            }
            return;
        }
        if (m_dragGo)
        {
            grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos);
            SetupDragItem(null, null, 1);
        }
        else if (item != null) SetupDragItem(item, inventory, item.m_stack);
    }

    /// <summary>Uses the item: eats or drinks it, or puts it on or off.</summary>
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    /// <summary>Moves everything from the open chest into the player's inventory.</summary>
    private void OnTakeAll()
    {
        Inventory from = m_currentContainer?.GetInventory(), to = Player.m_localPlayer?.GetInventory();
        if (from != null && to != null) to.MoveAll(from);
    }

    /// <summary>Moves the player's items that the open chest already holds into it.</summary>
    private void OnStackAll()
    {
        Inventory to = m_currentContainer?.GetInventory(), from = Player.m_localPlayer?.GetInventory();
        if (from != null && to != null) to.StackAll(from);
    }

    private void OnDropOutside()
    {
        if (m_dragGo && m_dragInventory != null) m_dragInventory.RemoveItem(m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }
}
