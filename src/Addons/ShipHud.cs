using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using UnityEngine;

namespace IxraRio.Addons;

internal sealed class ShipHud : MonoBehaviour
{
    /// <summary>
    /// The text is rebuilt at most four times a second; style and position only change with the
    /// settings or the screen size.
    /// </summary>
    private const float RefreshEvery = 0.25f;
    private static readonly Color Parchment = new(1f, 0.93f, 0.80f);

    private HudText _hud;
    private int _revision = -1;
    private float _nextText;
    private int _screenW, _screenH;
    private bool _failed;

    private void Update()
    {
        using var perf = Perf.Measure(Perf.Feature.ShipStatus);
        // After the first exception the overlay stays off for the session, so the log isn't
        // flooded every frame.
        if (_failed) return;
        try { Refresh(); }
        catch (System.Exception e)
        {
            _failed = true;
            _hud?.Show(false);
            Log.Warn("Ship status disabled for this session: " + e.Message);
        }
    }

    private void Refresh()
    {
        var settings = Runtime.Settings;
        var ship = settings.Enabled && settings.ShowShipStatus && Player.m_localPlayer != null &&
                   Hud.instance != null && !Hud.instance.m_userHidden && EnvMan.instance != null
            ? Ship.GetLocalShip()
            : null;
        if (ship == null)
        {
            _hud?.Show(false);
            return;
        }

        // The HUD object can be destroyed along with the HUD, e.g. on logout; a new one needs its
        // style applied again, hence the reset of _revision.
        if (_hud == null || !_hud.Alive)
        {
            _hud = HudText.Create("NCH_ShipStatus");
            _revision = -1;
            if (_hud == null) return;
        }
        _hud.Show(true);

        if (_revision != settings.Revision || _screenW != Screen.width || _screenH != Screen.height)
        {
            _revision = settings.Revision;
            _screenW = Screen.width;
            _screenH = Screen.height;
            _hud.SetStyle(Mathf.Clamp(settings.ShipFontSize, 8, 64), Parchment, shadow: true);
            WorldClock.Position(settings.ShipPosition, _screenW, _screenH,
                out float x, out float y);
            _hud.Place(x, y, _screenW, settings.ShipFontSize * 6f);
            // Makes the new style show the text right away instead of after the next interval.
            _nextText = 0f;
        }

        float now = Time.time;
        if (now < _nextText) return;
        _nextText = now + RefreshEvery;

        var forward = ship.transform.forward;
        var at = ship.transform.position;
        _hud.SetText(ShipStatus.Text(
            ship.GetSpeed(),
            (int)ship.GetSpeedSetting(),
            ShipStatus.Heading(forward.x, forward.z),
            ship.GetWindAngleFactor(),
            settings.ShipShowWind,
            at.x, at.z,
            settings.ShipShowPosition));
    }
}
