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
    public string m_name = "";
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.Show(type, msg);
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    private long m_playerID = 1;
    private bool m_noPlacementCost;
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id, string name)
    {
        m_playerID = id;
        m_name = name;
    }
    public string GetPlayerName() => m_name;
    public bool NoCostCheat() => m_noPlacementCost;
    public void SetNoPlacementCost(bool value) => m_noPlacementCost = value;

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

    /// <summary>Places a copy of the piece in front of the player when its cost is met, and pays it.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        Piece placed = Instantiate(piece, transform.position + transform.forward * 2f, transform.rotation);
        placed.gameObject.SetActive(true);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        return true;
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class PlayerProfile
{
    private readonly long m_playerID;
    public PlayerProfile(long playerID) { m_playerID = playerID; }
    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    private PlayerProfile m_playerProfile = new PlayerProfile(1);

    private void Awake() { instance = this; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}
