using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ReefClient
{
    // A small day/night readout under the minimap. The day number and the countdown
    // come from ZNet's world time and EnvMan's day length; the clock face comes from
    // EnvMan.GetDayFraction.
    //
    // The game's phases: morning starts at 0.15, night at 0.85 of the day fraction.
    internal static class ReefClock
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ShowCountdown;
        internal static ConfigEntry<float> X;
        internal static ConfigEntry<float> Y;
        internal static ConfigEntry<float> Size;

        private const float NightStart = 0.85f, MorningStart = 0.15f;

        private static GameObject root;
        private static TMP_Text label;
        private static float nextRefresh;
        private static bool loggedDayLength;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Clock", "Enabled", true, "Show a small day/night clock under the minimap.");
            ShowCountdown = cfg.Bind("Clock", "ShowCountdown", true, "Append how long until night falls (or until dawn, at night).");
            X = cfg.Bind("Clock", "HudX", 0f, "Horizontal offset (px) from the bottom-centre of the small minimap.");
            Y = cfg.Bind("Clock", "HudY", -38f, "Vertical offset (px) from the bottom edge of the small minimap (negative = below). Default sits just under the favor counter.");
            Size = cfg.Bind("Clock", "HudSize", 20f, "Text height in px.");
        }

        // Main thread, once a frame. Waits for the small minimap to exist and drops its
        // references while the minimap is gone; the text refreshes twice a second.
        internal static void Tick()
        {
            if (!Enabled.Value) { if (root != null && root.activeSelf) root.SetActive(false); return; }
            var mm = Minimap.instance;
            // The label is a child of the small minimap and goes with it, so the references are
            // dropped and it is built again once the minimap is back.
            if (mm == null || mm.m_smallRoot == null) { root = null; label = null; return; }
            // Also rebuilds when HudSize changes. builtSize holds the raw setting, not the clamped
            // one, so an out-of-range value does not rebuild every frame.
            if (root == null || builtSize != Size.Value) { try { Build(mm); } catch (Exception e) { ReefClientPlugin.Log.LogWarning($"clock: {e.GetType().Name}: {e.Message}"); return; } }
            if (!root.activeSelf)
                root.SetActive(true);
            float now = Time.realtimeSinceStartup;
            // The text is recomposed at most every 0.5 s.
            if (now < nextRefresh) return;
            nextRefresh = now + 0.5f;
            try { label.text = Compose(); }
            catch (Exception e) { label.text = ""; ReefClientPlugin.Log.LogWarning($"clock text: {e.GetType().Name}: {e.Message}"); }
        }

        // "Day 3 · 14:20" plus "· night in 12 min" / "· dawn in 3 min" when the
        // countdown setting is on. Empty before EnvMan/ZNet exist.
        internal static string Compose()
        {
            var em = EnvMan.instance; var zn = ZNet.instance;
            if (em == null || zn == null) return "";
            double dayLength = em.m_dayLengthSec;
            if (dayLength <= 0) return "";
            if (!loggedDayLength) { loggedDayLength = true; ReefClientPlugin.Log.LogInfo($"clock: day length {dayLength} s (prefab value)"); }
            double t = zn.GetTimeSeconds();
            int day = (int)(t / dayLength);
            // Example: day length 1200 s and t = 3000 s give day 2 and a fraction of 0.5. The
            // countdown uses this fraction, not GetDayFraction.
            double dayFraction = t % dayLength / dayLength;
            // Repeat keeps the fraction in [0, 1), so the clock stays between 00:00 and 23:59. For
            // example, 0.6 gives 864 min, shown as 14:24.
            int minutes = (int)(Mathf.Repeat(em.GetDayFraction(), 1f) * 24f * 60f);
            string clock = (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
            string text = $"Day {day} · {clock}";
            if (!ShowCountdown.Value) return text;
            double seconds;
            string phase;
            if (dayFraction >= NightStart || dayFraction < MorningStart)
            {
                // After night start, the next dawn is at 0.15 of the following day, so the target
                // is 1.15. Example: fraction 0.9 and day length 1200 s give 0.25 × 1200 = 300 s,
                // shown as "5 min".
                seconds = ((dayFraction >= NightStart ? 1.0 + MorningStart : MorningStart) - dayFraction) * dayLength;
                phase = "dawn";
            }
            else
            {
                seconds = (NightStart - dayFraction) * dayLength;
                phase = "night";
            }
            return $"{text} · {phase} in {Span(seconds)}";
        }

        // Whole seconds (at least 1) under a minute, whole minutes rounded up above.
        private static string Span(double seconds)
        {
            // The result never shows "0 s": 0.3 s reads "1 s". At 61 s or more it rounds up to
            // minutes, so 61 s reads "2 min".
            if (seconds < 60) return Math.Max(1, (int)Math.Ceiling(seconds)) + " s";
            return (int)Math.Ceiling(seconds / 60) + " min";
        }

        // A label parented to the small minimap, anchored at its bottom centre. It
        // borrows the map's biome name font and colour when that text exists.
        private static float builtSize = -1f;

        private static void Build(Minimap mm)
        {
            // The old label is destroyed first, so a rebuild leaves only one clock under the
            // minimap.
            if (root != null) UnityEngine.Object.Destroy(root);
            float size = Mathf.Clamp(Size.Value, 8f, 64f);
            builtSize = Size.Value;
            root = new GameObject("ReefClock", typeof(RectTransform));
            var rect = root.GetComponent<RectTransform>();
            rect.SetParent(mm.m_smallRoot.transform, false);
            // The pivot is at the top, so the label hangs below the offset point.
            rect.anchorMin = new Vector2(0.5f, 0f); rect.anchorMax = new Vector2(0.5f, 0f); rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(X.Value, Y.Value);
            rect.sizeDelta = new Vector2(size * 14f, size * 1.2f);

            var child = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            var childRect = child.GetComponent<RectTransform>();
            childRect.SetParent(rect, false);
            childRect.anchorMin = Vector2.zero; childRect.anchorMax = Vector2.one;
            childRect.offsetMin = Vector2.zero; childRect.offsetMax = Vector2.zero;
            label = child.GetComponent<TextMeshProUGUI>();
            var src = mm.m_biomeNameSmall;
            if (src != null)
            {
                label.font = src.font; label.fontSharedMaterial = src.fontSharedMaterial; label.color = src.color;
            }
            else
                label.color = new Color(0.95f, 0.85f, 0.5f, 1f);
            label.fontSize = size * 0.85f;
            label.alignment = TextAlignmentOptions.Midline;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Clicks pass through the label to the UI beneath it.
            label.raycastTarget = false;
            label.text = "";
            // Forces the next Tick to fill the text right away instead of up to 0.5 s later.
            nextRefresh = 0f;
            ReefClientPlugin.Log.LogInfo($"clock built under the minimap (size {size}, offset {X.Value},{Y.Value})");
        }
    }
}
