// Stand-in for the game's menus, popups, glow, sky clock and ships (MaterialMan, UnifiedPopup,
// YesNoPopup, ServerListGui, UIGamePad, FejdStartup, EnvMan, Ship): plain state that a host or
// a test can read and answer.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>Shader values set on objects (a glow), kept per object until reset.</summary>
public class MaterialMan
{
    public static MaterialMan instance = new MaterialMan();
    private readonly Dictionary<(GameObject, int), Color> m_values = new Dictionary<(GameObject, int), Color>();

    public void SetValue(GameObject go, int nameID, Color value, bool updateChildren) => m_values[(go, nameID)] = value;
    public void ResetValue(GameObject go, int nameID) => m_values.Remove((go, nameID));
    public bool TryGetValue(GameObject go, int nameID, out Color value) => m_values.TryGetValue((go, nameID), out value);
}

public abstract class PopupBase
{
}

/// <summary>A question with Yes and No; a host or a test answers it.</summary>
public class YesNoPopup : PopupBase
{
    public readonly string m_header, m_text;
    private readonly Action m_yes, m_no;

    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText = true)
    {
        m_header = header;
        m_text = text;
        m_yes = yesCallback;
        m_no = noCallback;
    }

    public void Yes() => m_yes?.Invoke();
    public void No() => m_no?.Invoke();
}

public static class UnifiedPopup
{
    private static readonly List<PopupBase> s_stack = new List<PopupBase>();

    public static void Push(PopupBase popup) => s_stack.Add(popup);
    public static void Pop()
    {
        if (s_stack.Count > 0) s_stack.RemoveAt(s_stack.Count - 1);
    }
    public static PopupBase Current => s_stack.LastOrDefault();
}

/// <summary>The main menu's server list, with its search field.</summary>
public class ServerListGui : MonoBehaviour
{
    public TMP_InputField m_filterInputField;
}

/// <summary>A gamepad hint attached to a UI element.</summary>
public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

/// <summary>The start screen: it plays the intro cinematic unless the player skips it.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public bool m_introPlayed;

    private void Awake() { instance = this; }
    private void Start() => m_introPlayed = !PlatformPrefs.GetBool("SkipIntroCinematic");
}

/// <summary>The player's preferences, kept by key.</summary>
public static class PlatformPrefs
{
    private static readonly Dictionary<string, int> s_values = new Dictionary<string, int>();

    public static bool HasKey(string key) => s_values.ContainsKey(key);
    public static int GetInt(string key, int defaultValue = 0) => s_values.TryGetValue(key, out int v) ? v : defaultValue;
    public static void SetInt(string key, int value) => s_values[key] = value;
    public static bool GetBool(string key, bool defaultValue = false) => s_values.TryGetValue(key, out int v) ? v != 0 : defaultValue;
    public static void SetBool(string key, bool value) => s_values[key] = value ? 1 : 0;
    public static void DeleteKey(string key) => s_values.Remove(key);
}

/// <summary>The sky clock: days of m_dayLengthSec seconds of world time, and the wind.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    /// <summary>The direction the wind blows towards.</summary>
    public Vector3 m_windDir = Vector3.forward;

    private void Awake() { instance = this; }

    private double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
    public float GetDayFraction() => (float)(Now() % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => (int)(Now() / m_dayLengthSec);
}

/// <summary>A boat: its sail setting, its speed over the water and how well it takes the wind.</summary>
public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public static readonly List<Ship> s_currentShips = new List<Ship>();
    public readonly List<Player> m_players = new List<Player>();
    public Speed m_speed;
    public Vector3 m_velocity;

    private void Awake() => s_currentShips.Add(this);
    private void OnDestroy() => s_currentShips.Remove(this);

    /// <summary>The ship the local player is on, if any.</summary>
    public static Ship GetLocalShip() => s_currentShips.FirstOrDefault(s => s && s.m_players.Contains(Player.m_localPlayer));

    public float GetSpeed() => Vector3.Dot(m_velocity, transform.forward);
    public Speed GetSpeedSetting() => m_speed;

    /// <summary>1 with the wind straight behind, 0 straight against it.</summary>
    public float GetWindAngleFactor() =>
        EnvMan.instance == null ? 0f : Mathf.Clamp01(Vector3.Dot(transform.forward, EnvMan.instance.m_windDir.normalized) * 0.5f + 0.5f);
}
