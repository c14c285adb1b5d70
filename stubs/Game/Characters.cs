// Stand-in for the game's characters and session (Character, Humanoid, Player, MessageHud, Game,
// PlayerProfile): the local player with a position and an inventory, requirements checked by
// counting that inventory, and messages recorded where a host can read them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    public static MessageHud instance;

    private void Awake() { instance = this; }

    /// <summary>Shows a message to every player.</summary>
    public void MessageAll(MessageType type, string text) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)type, text);

    private void Start() => ZRoutedRpc.instance?.Register<int, string>("ShowMessage", (sender, type, text) => Show((MessageType)type, text));

    /// <summary>Every message shown to the player, oldest first.</summary>
    public static readonly List<string> Shown = new List<string>();
    public static event Action<string> OnShown;

    public static void Show(MessageType type, string text)
    {
        text = Localization.instance.Localize(text);
        Shown.Add(text);
        OnShown?.Invoke(type + ": " + text);
    }
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    public bool m_boss;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected readonly SEMan m_seman = new SEMan();
    public SEMan GetSEMan() => m_seman;

    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    /// <summary>Sets the health; at zero the character dies.</summary>
    public void SetHealth(float health)
    {
        m_nview.GetZDO().Set("health", Mathf.Clamp(health, 0f, m_health));
        if (health <= 0f) OnDeath();
    }
    public bool IsDead() => GetHealth() <= 0f;
    protected virtual void OnDeath() => Destroy(gameObject);
    public bool IsBoss() => m_boss;
    public bool IsPlayer() => this is Player;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool fromServer = false) => MessageHud.Show(type, msg);
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    /// <summary>The item in the right hand: a weapon or a tool.</summary>
    public ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    public Inventory GetInventory() => m_inventory;

    protected readonly List<ItemDrop.ItemData> m_equipQueue = new List<ItemDrop.ItemData>();
    /// <summary>An equip that waits for its animation.</summary>
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_equipQueue.Contains(item);
    public void RemoveEquipAction(ItemDrop.ItemData item) => m_equipQueue.Remove(item);

    private ref ItemDrop.ItemData SlotFor(ItemDrop.ItemData.ItemType type, out bool found)
    {
        found = true;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch: return ref m_rightItem;
            case ItemDrop.ItemData.ItemType.Shield: return ref m_leftItem;
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            case ItemDrop.ItemData.ItemType.Helmet: return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Shoulder: return ref m_shoulderItem;
            case ItemDrop.ItemData.ItemType.Utility: return ref m_utilityItem;
            case ItemDrop.ItemData.ItemType.Trinket: return ref m_trinketItem;
            case ItemDrop.ItemData.ItemType.Ammo: return ref m_ammoItem;
            default:
                // No slot: the reference is never written through, only one must be returned.
                found = false;
                return ref m_leftItem;
        }
    }

    /// <summary>Wears or wields an item of the inventory in its place, taking off what was there.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        ref ItemDrop.ItemData slot = ref SlotFor(item.m_shared.m_itemType, out bool found);
        if (!found) return false;
        if (slot != null && slot != item) UnequipItem(slot, false);
        SlotFor(item.m_shared.m_itemType, out _) = item;
        item.m_equipped = true;
        UpdateEquipmentStatusEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        ref ItemDrop.ItemData slot = ref SlotFor(item.m_shared.m_itemType, out bool found);
        if (found && slot == item) slot = null;
        item.m_equipped = false;
        UpdateEquipmentStatusEffects();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList()) UnequipItem(item, false);
    }

    /// <summary>Gives the effects of the worn gear and takes off those of gear no longer worn.</summary>
    private void UpdateEquipmentStatusEffects()
    {
        var now = new HashSet<StatusEffect>(m_inventory.GetAllItems()
            .Where(i => i.m_equipped && i.m_shared.m_equipStatusEffect != null).Select(i => i.m_shared.m_equipStatusEffect));
        foreach (StatusEffect gone in m_equipmentStatusEffects.Where(e => !now.Contains(e))) m_seman.RemoveStatusEffect(gone.NameHash());
        foreach (StatusEffect added in now) m_seman.AddStatusEffect(added);
        m_equipmentStatusEffects = now;
    }

    /// <summary>Uses an item: eats or drinks a consumable (one of the stack), equips gear or takes it off.</summary>
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory = inventory ?? m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return false;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
            inventory.RemoveItem(item, 1);
            Message(MessageHud.MessageType.TopLeft, (shared.m_isDrink ? "Drank " : "Ate ") + Localization.instance.Localize(shared.m_name));
            return true;
        }
        if (item.m_equipped)
        {
            UnequipItem(item);
            return true;
        }
        return EquipItem(item);
    }

    /// <summary>Drops the items that lie outside the inventory's grid, as after loading a character.</summary>
    protected void DropItemsOutsideInventory()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            if (item.m_gridPos.x < m_inventory.GetWidth() && item.m_gridPos.y < m_inventory.GetHeight()) continue;
            m_inventory.RemoveItem(item);
            ItemDrop.DropItem(item, item.m_stack, transform.position, Quaternion.identity);
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public enum PlacementStatus { Valid, Invalid, PrivateZone, MoreSpace, NeedCultivated }

    /// <summary>Where the crosshair meets the ground; whoever hosts the game aims with it.</summary>
    public Vector3 m_placementPoint;
    private GameObject m_placementGhost;
    private Piece m_selectedPiece;
    private PlacementStatus m_placementStatus;
    private bool m_placementGhostValid;
    public float m_stamina = 100f, m_maxStamina = 100f, m_eitr = 100f;

    private long m_playerID = 1;
    /// <summary>Building costs nothing (the game's no-cost switch).</summary>
    public bool m_noPlacementCost;
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers() => s_players;

    private bool m_teleporting;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private float m_teleportTimer;

    public bool IsTeleporting() => m_teleporting;

    /// <summary>Whether every carried item may pass a portal.</summary>
    public bool IsTeleportable() =>
        (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)) || m_inventory.GetAllItems().All(i => i.m_shared.m_teleportable);
    public bool IsTeleportable(bool ignoreItems) => ignoreItems || IsTeleportable();

    /// <summary>Starts a teleport; the player arrives after a moment (longer for a distant one).</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_teleportTimer = distantTeleport ? 2f : 0.5f;
        return true;
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting || (m_teleportTimer -= dt) > 0f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }

    /// <summary>The character's own data, saved with it.</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxCarryWeight = 300f;
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    /// <summary>Whether the keys act on the player (not while typing or in a menu).</summary>
    private bool TakeInput() =>
        !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !Minimap.InTextInput();

    /// <summary>Changes how many rows the inventory has.</summary>
    public void SetInventoryRows(int rows)
    {
        m_inventory.SetHeight(rows);
        m_inventory.Changed(true, true);
    }

    /// <summary>Dies: takes everything off and leaves the inventory in a grave.</summary>
    protected override void OnDeath()
    {
        UnequipAllItems();
        if (m_inventory.NrOfItems() == 0) return;
        // Built inactive, so the grave is a named grave with its TombStone when its parts wake.
        var grave = new GameObject(m_name + "_tombstone");
        grave.SetActive(false);
        grave.transform.position = transform.position;
        grave.AddComponent<ZNetView>();
        grave.AddComponent<TombStone>();
        var container = grave.AddComponent<Container>();
        container.m_name = "Grave";
        grave.SetActive(true);
        grave.GetComponent<ZNetView>().GetZDO().Set("creator", m_playerID);
        container.GetInventory().MoveInventoryToGrave(m_inventory);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        m_inventory.Save(pkg);
    }

    /// <summary>Reads the character's data and inventory back, then drops what lies outside the grid.</summary>
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
        DropItemsOutsideInventory();
    }

    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id, string name)
    {
        m_playerID = id;
        m_name = name;
    }
    public string GetPlayerName() => m_name;
    public bool NoCostCheat() => m_noPlacementCost;

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown) { if (!m_knownMaterial.Contains(name)) return false; }
            else if (m_inventory.CountItems(name) < req.m_amount) return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover) return recipe.m_resources.All(r => r.m_resItem == null || m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name));
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (piece.m_requireOnlyOneIngredient) { if (m_inventory.CountItems(name) >= need) return true; }
            else if (need > 0 && m_inventory.CountItems(name) < need) return false;
        }
        return !piece.m_requireOnlyOneIngredient;
    }

    /// <summary>Learns the materials and recipes that the inventory now makes possible.</summary>
    public void UpdateKnownRecipesList()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        if (ObjectDB.instance == null) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_item != null && HaveRequirements(recipe, true, 1)) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    public float GetStamina() => m_stamina;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void UseStamina(float v) => m_stamina = Math.Max(0f, m_stamina - v);
    public void UseEitr(float v) => m_eitr = Math.Max(0f, m_eitr - v);

    /// <summary>Takes a piece in hand to build: its ghost follows the placement point.</summary>
    public void SetSelectedPiece(Piece piece)
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
        m_selectedPiece = piece;
        if (piece == null) return;
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Instantiate(piece.gameObject);
            m_placementGhost.name = piece.gameObject.name;
            // A ghost only shows the piece: what it would do in the world is taken off.
            foreach (MonoBehaviour mb in m_placementGhost.GetComponentsInChildren<MonoBehaviour>(true))
                if (!(mb is Piece || mb is Plant)) DestroyImmediate(mb);
            m_placementGhost.layer = LayerMask.NameToLayer("ghost");
            m_placementGhost.SetActive(true);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        UpdatePlacementGhost(false);
    }

    public bool InPlaceMode() => m_selectedPiece != null;

    /// <summary>What the crosshair is on; whoever hosts the game aims with it.</summary>
    public GameObject m_hovering;
    /// <summary>The creature the player rides, if any; whoever hosts the game sets it.</summary>
    public Character m_mount;
    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hovering != null ? m_hovering.GetComponentInParent<Character>() : null;
    public Piece GetHoveringPiece() => InPlaceMode() && m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
    public void FaceLookDirection() { }

    /// <summary>Repairs the piece under the crosshair with the tool, paying stamina, eitr and durability.</summary>
    private void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece piece = GetHoveringPiece();
        WearNTear wear = piece != null ? piece.GetComponent<WearNTear>() : null;
        if (wear == null || !PrivateArea.CheckAccess(piece.transform.position, 0f, true)) return;
        if (!wear.Repair())
        {
            Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(piece.m_name) + " needs no repair");
            return;
        }
        UseStamina(GetBuildStamina());
        UseEitr(toolItem.m_shared.m_attack.m_attackEitr);
        if (toolItem.m_shared.m_useDurability) toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        m_zanim?.SetTrigger(toolItem.m_shared.m_attack.m_attackAnimation);
        Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(piece.m_name) + " repaired");
    }

    /// <summary>Uses the tool in hand on what the crosshair is on: the hammer repairs.</summary>
    public void RepairHovered() => Repair(m_rightItem, GetHoveringPiece());

    private void Update()
    {
        UpdateTeleport(Time.deltaTime);
        // The Use button uses what the crosshair is on; with AltPlace held, in its other way.
        if (this == m_localPlayer && m_hovering != null && ZInput.GetButtonDown("Use"))
            m_hovering.GetComponentInParent<Interactable>()?.Interact(this, false, ZInput.GetButton("AltPlace"));
        if (this == m_localPlayer && m_placementGhost != null) UpdatePlacementGhost(false);
    }

    /// <summary>Moves the ghost to the placement point on the ground and says whether it can be placed there.</summary>
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        Vector3 p = m_placementPoint;
        if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
        m_placementGhost.transform.position = p;
        m_placementGhost.transform.rotation = transform.rotation;
        Plant plant = m_placementGhost.GetComponent<Plant>();
        Heightmap hm = Heightmap.FindHeightmap(p);
        if (hm == null) m_placementStatus = PlacementStatus.Invalid;
        else if (plant != null && plant.m_needCultivatedGround && !hm.IsCultivated(p)) m_placementStatus = PlacementStatus.NeedCultivated;
        else if (!PrivateArea.CheckAccess(p, 0f, flashGuardStone)) m_placementStatus = PlacementStatus.PrivateZone;
        else m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    /// <summary>The stamina one use of the building tool in hand costs.</summary>
    private float GetBuildStamina() => m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;

    /// <summary>Places the selected piece at its ghost (or in front of the player) when the spot and its cost allow, and pays it.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost != null && m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "Invalid placement");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        Vector3 at = m_placementGhost != null ? m_placementGhost.transform.position : transform.position + transform.forward * 2f;
        PlacePiece(piece, at, transform.rotation, true, true);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        UseStamina(GetBuildStamina());
        return true;
    }

    /// <summary>Puts a new copy of the piece into the world, built by this player.</summary>
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool flashGuardStone)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        placed.name = piece.gameObject.name;
        placed.layer = piece.gameObject.layer;
        placed.SetActive(true);
        placed.GetComponent<Piece>()?.SetCreator(GetPlayerID());
    }

    /// <summary>Whether the player may take the piece down.</summary>
    public bool CheckCanRemovePiece(Piece piece) => piece != null && piece.m_canBeRemoved;

    /// <summary>Rebuilds the list of pieces the tool in hand can build.</summary>
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        PieceTable table = m_rightItem?.m_shared.m_buildPieces;
        if (table != null) m_availablePieces.AddRange(table.m_pieces.Where(p => p != null).Select(p => p.GetComponent<Piece>()).Where(p => p != null));
    }
    public readonly List<Piece> m_availablePieces = new List<Piece>();

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class PlayerProfile
{
    private readonly long m_playerID;
    private readonly string m_filename;
    public PlayerProfile(long playerID, string filename = "tester")
    {
        m_playerID = playerID;
        m_filename = filename;
    }
    public string GetFilename() => m_filename;
    public string GetName() => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : m_filename;
    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public float m_worldLevelMineHPMultiplier = 1f;
    private PlayerProfile m_playerProfile = new PlayerProfile(1);

    private static bool m_pause;

    private void Awake() { instance = this; }
    private void Start() { }

    /// <summary>The game clock stops while the game is paused.</summary>
    private void Update() => Time.timeScale = IsPaused() ? 0f : 1f;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public static bool IsPaused() => m_pause;
    public static void Pause(bool pause) => m_pause = pause;

    /// <summary>Writes the local character to its save file.</summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool logout)
    {
        if (Player.m_localPlayer == null) return;
        var pkg = new ZPackage();
        Player.m_localPlayer.Save(pkg);
        SaveSystem.WriteSave(SaveDataType.Character, m_playerProfile.GetFilename(), pkg.GetArray());
    }

    /// <summary>Leaves the world for the main menu.</summary>
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (save) ZNet.instance?.SaveWorldAndPlayerProfiles();
        m_loggedOut = true;
        if (changeToStartScene) UnityEngine.SceneManagement.SceneManager.LoadScene("start");
    }
    public static bool m_loggedOut;
}
