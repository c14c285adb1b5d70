using System;
using UnityEngine;

using IxraRio.Core;
using IxraRio.Integration;

namespace IxraRio.Addons
{
    /// <summary>
    /// The world clock on the HUD. Style and placement are set again when the settings or the
    /// screen size change, the text when the minute or the day changes. After an exception the
    /// clock stays off for the rest of the session.
    /// </summary>
    internal sealed class ClockHud : MonoBehaviour
    {
        /// <summary>
        /// This is set from outside, and it hides the clock without touching its settings.
        /// </summary>
        public static bool ToggledOff;

        private HudText _hud;
        private int _minute = -1;
        private int _day = -1;
        private int _revision = -1;
        private int _screenW;
        private int _screenH;
        private bool _failed;

        private void Update()
        {
            using (Perf.Measure(Perf.Feature.Clock))
            {
                // After a failure Refresh is never called again this session, so the same
                // exception cannot repeat every frame.
                if (_failed) return;

                try
                {
                    Refresh();
                }
                catch (Exception ex)
                {
                    _failed = true;
                    _hud?.Show(false); // left up and not refreshed, it would show a wrong time
                    Log.Warn.Invoke("World clock disabled for this session: " + ex.Message);
                }
            }
        }

        private void Refresh()
        {
            var s = Runtime.Settings;
            // On any missing game object or hide condition the element is hidden and left alive,
            // ready for a quick show again.
            if (!s.Enabled || !s.ShowWorldClock || ToggledOff ||
                Player.m_localPlayer == null || EnvMan.instance == null || ZNet.instance == null ||
                Hud.instance == null || Hud.instance.m_userHidden || Runtime.OtherModShowsClock.Invoke()) { _hud?.Show(false); return; }

            if (_hud == null || !_hud.Alive)
            {
                _hud = HudText.Create("NCH_WorldClock");
                _revision = -1; // a fresh element has no colour or position yet
                if (_hud == null) return;
            }

            _hud.Show(true);

            // The clamped size is used for the style, the text and the placement height.
            var fontSize = Mathf.Clamp(s.ClockFontSize, 8, 96);

            // Style and position are rebuilt only when the settings revision or the screen size
            // changes.
            if (_revision != s.Revision || _screenW != Screen.width || _screenH != Screen.height)
            {
                _revision = s.Revision;
                _screenW = Screen.width;
                _screenH = Screen.height;
                _hud.SetStyle(fontSize, ParseColor(s.ClockColor, Color.white), s.ClockShadow);
                WorldClock.Position(s.ClockPosition, _screenW, _screenH, out var x, out var y);
                _hud.Place(x, y, _screenW, fontSize * 3f);
                // Resetting the cached minute forces the text to be rebuilt on this same frame.
                _minute = -1; // the template may have changed too
            }

            var minute = WorldClock.MinuteOfDay(EnvMan.instance.GetDayFraction());
            var day = EnvMan.instance.GetDay();
            // The text is rebuilt only when the minute or the day changes, not every frame.
            if (minute != _minute || day != _day)
            {
                _minute = minute;
                _day = day;
                _hud.SetText(WorldClock.Text(minute, day, s.ClockTimeFormat, s.ClockTemplate, s.ClockPeriodNames, fontSize));
            }
        }

        private static Color ParseColor(string hex, Color fallback)
        {
            if (string.IsNullOrEmpty(hex)) return fallback;
            // A missing leading '#' is added, so "ff0000" and "#ff0000" both parse. An unparseable
            // string gives the fallback colour.
            return ColorUtility.TryParseHtmlString(hex.StartsWith("#", StringComparison.Ordinal) ? hex : "#" + hex, out var c)
                ? c
                : fallback;
        }
    }
}
