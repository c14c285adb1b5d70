// Stand-in for the game's breakable and burning things (WearNTear, TreeBase, TreeLog, Destructible,
// MineRock5, Fireplace, HoverText) and the creature health bars (EnemyHud): health kept in the
// object's ZDO, fuel that burns down with the world clock, and a bar per creature nearby.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>A building piece's health.</summary>
public class WearNTear : MonoBehaviour
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
    }
    private void OnDestroy() => s_allInstances.Remove(this);

    public float GetHealth() => m_nview.GetZDO().GetFloat("health", m_health);
    public float GetHealthPercentage() => Mathf.Clamp01(GetHealth() / m_health);
    public void Damage(float amount) => m_nview.GetZDO().Set("health", Math.Max(0f, GetHealth() - amount));

    /// <summary>Restores full health; false when there was nothing to repair.</summary>
    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        m_nview.GetZDO().Set("health", m_health);
        return true;
    }
}

/// <summary>Health kept in the ZDO, full until first hit.</summary>
public abstract class Breakable : MonoBehaviour
{
    public float m_health = 50f;
    protected ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>Full health at the world's level.</summary>
    public float GetMaxHealth() => m_health + Game.m_worldLevel * m_health * Game.instance.m_worldLevelMineHPMultiplier;
    public float GetHealth() => m_nview.GetZDO().GetFloat("health", GetMaxHealth());
    public void Damage(float amount) => m_nview.GetZDO().Set("health", GetHealth() - amount);
}

public class TreeBase : Breakable { }
public class TreeLog : Breakable { }
public class Destructible : Breakable { }

/// <summary>A big rock or ore deposit made of pieces, each with its own health, saved together.</summary>
public class MineRock5 : MonoBehaviour
{
    public float m_health = 50f;
    private readonly int m_areas = 4;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>Every piece's health; a piece that was never hit is at full health.</summary>
    public float[] GetAreaHealth()
    {
        byte[] saved = Convert.FromBase64String(m_nview.GetZDO().GetString("health", ""));
        float full = m_health + Game.m_worldLevel * m_health * Game.instance.m_worldLevelMineHPMultiplier;
        return Enumerable.Range(0, m_areas).Select(i => saved.Length >= 8 + i * 4 ? BitConverter.ToSingle(saved, 4 + i * 4) : full).ToArray();
    }

    public void Damage(int area, float amount)
    {
        float[] areas = GetAreaHealth();
        areas[area] -= amount;
        m_nview.GetZDO().Set("health", Convert.ToBase64String(BitConverter.GetBytes(areas.Length).Concat(areas.SelectMany(BitConverter.GetBytes)).ToArray()));
    }
}

/// <summary>The text an object shows under the crosshair.</summary>
public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";
    public string GetHoverText() => Localization.instance.Localize(m_text);
}

/// <summary>A fire: fuel in its ZDO burns down with the world clock unless it is infinite.</summary>
public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<float>("RPC_SetFuelAmount", (sender, fuel) => { if (m_nview.IsOwner()) m_nview.GetZDO().Set("fuel", fuel); });
    }

    private void Update() => UpdateFireplace();

    private void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong("lastTime", now);
        zdo.Set("lastTime", now);
        if (m_infiniteFuel) return;
        float burned = (float)TimeSpan.FromTicks(now - last).TotalSeconds / m_secPerFuel;
        zdo.Set("fuel", Math.Max(0f, zdo.GetFloat("fuel") - burned));
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public readonly List<string> m_triggers = new List<string>();
    public void SetTrigger(string name) => m_triggers.Add(name);
}

/// <summary>The health bars over creatures near the player: a boss's and the mount's always, another's
/// for m_hoverShowDuration seconds after it was hovered or hit.</summary>
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        public RectTransform m_healthFast;
        public bool m_isMount;
        public float m_hoverTimer = 99999f;
    }

    public float m_maxShowDistance = 30f;
    public float m_hoverShowDuration = 60f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() { instance = this; }
    private void LateUpdate() => UpdateHuds(Player.m_localPlayer, Time.deltaTime);

    /// <summary>Shows a creature's bar, as when it is hit or hovered.</summary>
    public void ShowHud(Character c)
    {
        if (!m_huds.TryGetValue(c, out HudData hud)) m_huds[c] = hud = CreateHud(c);
        hud.m_hoverTimer = 0f;
    }

    private void UpdateHuds(Player player, float dt)
    {
        if (player == null) return;
        Character hovered = player.GetHoverCreature();
        if (hovered != null) ShowHud(hovered);
        if (player.m_mount != null) ShowHud(player.m_mount);
        foreach (Character c in Character.s_characters)
            if (c.IsBoss() && !m_huds.ContainsKey(c)) ShowHud(c);
        foreach (var pair in m_huds.ToList())
        {
            Character c = pair.Key;
            HudData hud = pair.Value;
            // A bar is made anew when its creature becomes or stops being the mount.
            if (c == null || c.GetHealth() <= 0f || Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance
                || hud.m_isMount != (c == player.m_mount))
            {
                Destroy(hud.m_gui);
                m_huds.Remove(c);
                continue;
            }
            if (c != hovered) hud.m_hoverTimer += dt;
            bool show = c.IsBoss() || c.IsPlayer() || hud.m_isMount || hud.m_hoverTimer < m_hoverShowDuration;
            if (hud.m_gui.activeSelf != show) hud.m_gui.SetActive(show);
            hud.m_healthFast.sizeDelta = new Vector2(100f * c.GetHealth() / c.GetMaxHealth(), 8f);
        }
    }

    private HudData CreateHud(Character c)
    {
        var gui = new GameObject("EnemyHud", typeof(RectTransform));
        gui.transform.SetParent(transform);
        var health = new GameObject("Health", typeof(RectTransform));
        health.transform.SetParent(gui.transform, false);
        ((RectTransform)health.transform).sizeDelta = new Vector2(100f, 8f);
        var fast = new GameObject("health_fast", typeof(RectTransform));
        fast.transform.SetParent(health.transform, false);
        var name = new GameObject("Name").AddComponent<TextMeshProUGUI>();
        name.transform.SetParent(gui.transform, false);
        name.rectTransform.anchoredPosition = new Vector2(0, 14);
        name.text = Localization.instance.Localize(c.m_name);
        bool isMount = Player.m_localPlayer != null && c == Player.m_localPlayer.m_mount;
        return new HudData { m_character = c, m_gui = gui, m_name = name, m_healthFast = (RectTransform)fast.transform, m_isMount = isMount };
    }
}
