// Stand-in for the game's terrain and growing things (ZoneSystem, GlobalKeys, Heightmap, Location,
// Plant, Pickable, Tameable, ZDOVars, EffectList), what the crosshair is on (Hoverable,
// Interactable, Hud) and the named buttons (ZInput): flat ground with cultivated spots, plants that
// grow with the world clock, and pickables that give their item and grow back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum GlobalKeys { NoBuildCost, NoWorkbench, TeleportAll }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>The world's keys (boss defeated, no build cost...), set by whoever hosts the world.</summary>
    public readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() { instance = this; }

    /// <summary>The ground under a point: the height of the heightmap there, or the water level off every map.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        return hm != null ? hm.m_height : m_waterLevel;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

/// <summary>A square of flat ground with its centre at the object's position; cultivated spots are remembered per metre.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_width = 64f;
    public float m_height = 32f;
    private readonly HashSet<(int, int)> m_cultivated = new HashSet<(int, int)>();

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h &&
        Math.Abs(point.x - h.transform.position.x) <= h.m_width / 2 && Math.Abs(point.z - h.transform.position.z) <= h.m_width / 2);

    private static (int, int) Cell(Vector3 p) => (Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.z));
    public bool IsCultivated(Vector3 worldPos) => m_cultivated.Contains(Cell(worldPos));

    /// <summary>Cultivates every metre cell within the radius, as the cultivator does.</summary>
    public void Cultivate(Vector3 center, float radius)
    {
        for (float x = -radius; x <= radius; x += 1f)
            for (float z = -radius; z <= radius; z += 1f)
                if (x * x + z * z <= radius * radius) m_cultivated.Add(Cell(center + new Vector3(x, 0, z)));
    }
}

/// <summary>A place in the world; inside one that forbids building nothing can be placed.</summary>
public class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        s_allLocations.Any(l => l && l.m_noBuild && Vector3.Distance(l.transform.position, point) < l.m_exteriorRadius);
}

/// <summary>Keys of values in an object's data.</summary>
public static class ZDOVars
{
    public static readonly string s_pickedTime = "picked_time";
    public static readonly string s_tameTimeLeft = "TameTimeLeft";
    public static readonly string s_plantTime = "plantTime";
}

/// <summary>Effects played at a spot; here none are made.</summary>
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID zdoid = default) =>
        new GameObject[0];
}

/// <summary>A sapling or crop: it grows into one of its grown prefabs once its grow time has passed.</summary>
public class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, NotCultivated }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growRadius = 0.5f;
    public bool m_needCultivatedGround;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    private ZNetView m_nview;
    private Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L) m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    public Status GetStatus() => m_status;
    private float GetGrowTime() => m_growTime;
    private double TimeSincePlanted() =>
        m_nview == null || !m_nview.IsValid() ? 0 : (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L))).TotalSeconds;

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Heightmap hm = Heightmap.FindHeightmap(transform.position);
        m_status = m_needCultivatedGround && (hm == null || !hm.IsCultivated(transform.position)) ? Status.NotCultivated : Status.Healthy;
        if (m_status == Status.Healthy && TimeSincePlanted() > GetGrowTime() && m_grownPrefabs.Length > 0) Grow();
    }

    private void Grow()
    {
        GameObject grown = Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        grown.SetActive(true);
        grown.GetComponent<Piece>()?.SetCreator(m_nview.GetZDO().GetLong("creator", 0L));
        Destroy(gameObject);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name) + (m_status == Status.Healthy ? " ( Healthy )" : " ( " + m_status + " )");
}

/// <summary>Something to pick: it gives its item, then stays empty until its respawn time has passed (a crop is gone).</summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_harvestable;
    public float m_respawnTimeMinutes;
    public string m_overrideName = "";
    public GameObject m_hideWhenPicked;
    private ZNetView m_nview;
    private bool m_picked;
    private int m_enabled = 1;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        SetPicked(m_nview.GetZDO().GetBool("picked"));
    }

    private void Update() => UpdateRespawn();

    private void UpdateRespawn()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        var picked = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L));
        if ((ZNet.instance.GetTime() - picked).TotalMinutes > m_respawnTimeMinutes) SetPicked(false);
    }

    public bool CanBePicked() => !m_picked && m_enabled != 0;
    public bool GetPicked() => m_picked;

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("picked", picked);
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked() || m_nview == null || !m_nview.IsValid()) return false;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        if (drop != null)
        {
            ItemDrop.ItemData item = Inventory.NewItem(m_itemPrefab);
            item.m_stack = m_amount;
            character.GetInventory().AddItem(item);
        }
        m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        SetPicked(true);
        if (m_respawnTimeMinutes <= 0f) Destroy(gameObject);
        return true;
    }

    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName
        : m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name;

    public string GetHoverText() => m_picked ? "" : Localization.instance.Localize(GetHoverName() + "\n[E] Pick up");
}

/// <summary>A wild creature that becomes tame after being fed for its taming time.</summary>
public class Tameable : MonoBehaviour, Hoverable
{
    public float m_tamingTime = 1800f;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed");

    /// <summary>Feeding takes the given seconds off the time left; at zero the creature is tame.</summary>
    public void Tame(float seconds)
    {
        ZDO zdo = m_nview.GetZDO();
        float left = Math.Max(0f, zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - seconds);
        zdo.Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0f) zdo.Set("tamed", true);
    }

    public string GetHoverText()
    {
        Character c = GetComponent<Character>();
        return Localization.instance.Localize(c != null ? c.m_name : name) + (IsTamed() ? " ( tame )" : " ( wild )");
    }
}

/// <summary>Something that shows a text when the crosshair is on it.</summary>
public interface Hoverable
{
    string GetHoverText();
}

/// <summary>Something the player uses with the Use button while the crosshair is on it.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    /// <summary>The whole HUD hidden by the player.</summary>
    public bool m_userHidden;
    /// <summary>The text under the crosshair.</summary>
    public TMPro.TextMeshProUGUI m_hoverName;
    /// <summary>The god power box: its root, icon, name (in the HUD's font) and cooldown.</summary>
    public RectTransform m_gpRoot;
    public UnityEngine.UI.Image m_gpIcon;
    public TMPro.TextMeshProUGUI m_gpName;
    public TMPro.TextMeshProUGUI m_gpCooldown;
    /// <summary>The HUD's root, which the hotkey bar lives under.</summary>
    public GameObject m_rootObject;

    private void Awake()
    {
        instance = this;
        m_hoverName = new GameObject("HoverName").AddComponent<TMPro.TextMeshProUGUI>();
        m_hoverName.transform.SetParent(transform);
        m_rootObject = new GameObject("root", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform);
        m_gpRoot = (RectTransform)new GameObject("GuardianPower", typeof(RectTransform)).transform;
        m_gpRoot.SetParent(m_rootObject.transform, false);
        m_gpRoot.anchoredPosition = new Vector2(60, 60);
        m_gpIcon = new GameObject("Icon").AddComponent<UnityEngine.UI.Image>();
        m_gpIcon.transform.SetParent(m_gpRoot, false);
        m_gpIcon.rectTransform.sizeDelta = new Vector2(64, 64);
        m_gpName = new GameObject("Name").AddComponent<TMPro.TextMeshProUGUI>();
        m_gpName.transform.SetParent(m_gpRoot, false);
        m_gpName.rectTransform.anchoredPosition = new Vector2(0, -44);
        m_gpName.font = new TMPro.TMP_FontAsset { name = "Norse" };
        m_gpCooldown = new GameObject("TimeText").AddComponent<TMPro.TextMeshProUGUI>();
        m_gpCooldown.transform.SetParent(m_gpRoot, false);
        var bar = new GameObject("HotKeyBar", typeof(RectTransform)).AddComponent<HotkeyBar>();
        bar.transform.SetParent(m_rootObject.transform, false);
        bar.m_elementPrefab = HotkeyElement();
        bar.m_elementPrefab.transform.SetParent(bar.transform, false);
    }

    private void Update() => UpdateCrosshair(Player.m_localPlayer, 0f);

    /// <summary>The hotkey bar's cell: icon, durability bar, amount, key binding and the worn mark.</summary>
    private static GameObject HotkeyElement()
    {
        var cell = new GameObject("HotkeyElement", typeof(RectTransform));
        cell.SetActive(false);
        ((RectTransform)cell.transform).sizeDelta = new Vector2(64, 64);
        cell.AddComponent<UnityEngine.UI.Image>();
        void Child(string name, Type component)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(cell.transform, false);
            if (component != null) go.AddComponent(component);
        }
        Child("icon", typeof(UnityEngine.UI.Image));
        Child("durability", typeof(GuiBar));
        Child("amount", typeof(TMPro.TextMeshProUGUI));
        Child("binding", typeof(TMPro.TextMeshProUGUI));
        Child("equiped", null);
        Child("queued", null);
        Child("selected", null);
        return cell;
    }

    /// <summary>Shows the hover text of what the player's crosshair is on.</summary>
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable text = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = text != null ? text.GetHoverText() : "";
    }

    public void StaminaBarEmptyFlash() { }
}

/// <summary>The game's named buttons, each bound to a key of the keyboard; a name with no key is never pressed.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_keys = new Dictionary<string, KeyCode>
    {
        ["Use"] = KeyCode.E,
        ["AltPlace"] = KeyCode.LeftShift,
    };

    private static KeyCode KeyOf(string name) => s_keys.TryGetValue(name, out KeyCode key) ? key : KeyCode.None;

    /// <summary>Presses or releases a button's key, for whoever hosts the game.</summary>
    public static void Press(string name) => Input.Press(KeyOf(name));
    public static void Release(string name) => Input.Release(KeyOf(name));

    public static bool GetButton(string name) => Input.GetKey(KeyOf(name));
    public static bool GetButtonDown(string name) => Input.GetKeyDown(KeyOf(name));
    public static bool GetButtonUp(string name) => Input.GetKeyUp(KeyOf(name));
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
}
