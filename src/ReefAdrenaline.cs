using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReefClient
{
    // Adrenaline: how the gauge drains once the fight stops. The Player prefab holds two
    // curves, m_adrenalineDegen (points lost per second) and m_adrenalineDegenDelay
    // (seconds without a gain before the drain starts), from a nearly empty to a full
    // gauge. Vanilla: drain 1→4 pt/s, pause 10→6 s. Reef replaces both with linear
    // curves built from the config.
    //
    // Migration: a ConfigVersion below 2 rewrites the four values to their defaults
    // once, then the file belongs to the player.
    internal static class ReefAdrenaline
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> DrainEmpty;    // points/second when nearly empty
        internal static ConfigEntry<float> DrainFull;     // points/second when full
        internal static ConfigEntry<float> PauseEmpty;    // seconds of pause when nearly empty
        internal static ConfigEntry<float> PauseFull;     // seconds of pause when full
        internal static ConfigEntry<int> ConfigVersion;   // 1 = older values, 2 = current

        private const int CurrentVersion = 2;
        private static bool loggedOriginal;

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Adrenaline", "Enabled", true,
                "Change how the adrenaline gauge drains once you stop fighting. Vanilla: 1 to 4 points per second after a 10 to 6 s pause.");
            DrainEmpty = cfg.Bind("Adrenaline", "DrainPerSecondWhenEmpty", 0.3f,
                "Points lost per second when the gauge is nearly empty. Vanilla 1.");
            DrainFull = cfg.Bind("Adrenaline", "DrainPerSecondWhenFull", 1f,
                "Points lost per second when the gauge is full. Vanilla 4.");
            PauseEmpty = cfg.Bind("Adrenaline", "PauseSecondsWhenEmpty", 30f,
                "Seconds without a gain before the gauge starts draining, when it is nearly empty. Vanilla 10.");
            PauseFull = cfg.Bind("Adrenaline", "PauseSecondsWhenFull", 18f,
                "Seconds without a gain before the gauge starts draining, when it is full. Vanilla 6.");
            ConfigVersion = cfg.Bind("Adrenaline", "ConfigVersion", 1,
                "Do not edit. Records which set of Reef values this section holds. A section older than the current set is rewritten once at startup, so a change of realm numbers reaches a config file that was already written.");
            Migrate();
        }

        // Runs at bind time, before the Awake patch reads the fields. Below version 2
        // the four values are reset to their defaults and the version is raised.
        private static void Migrate()
        {
            try
            {
                int old = ConfigVersion.Value;
                if (old >= CurrentVersion) return;
                string was = Show();
                DrainEmpty.Value = (float)DrainEmpty.DefaultValue;
                DrainFull.Value = (float)DrainFull.DefaultValue;
                PauseEmpty.Value = (float)PauseEmpty.DefaultValue;
                PauseFull.Value = (float)PauseFull.DefaultValue;
                ConfigVersion.Value = CurrentVersion;
                ReefClientPlugin.Log.LogInfo($"adrenaline: config v{old} -> v{CurrentVersion} (was {was}, now {Show()})");
            }
            catch (Exception e) { ReefClientPlugin.Log.LogWarning($"adrenaline migrate: {e.GetType().Name}: {e.Message}"); }
        }

        private static string Show() => $"drain {DrainEmpty.Value}/{DrainFull.Value} per s, pause {PauseEmpty.Value}/{PauseFull.Value} s";

        // A curve's keys as "[time→value, ...]" for the log.
        private static string Describe(AnimationCurve curve)
        {
            if (curve == null) return "null";
            var keys = curve.keys; var parts = new string[keys.Length];
            for (int i = 0; i < keys.Length; i++) parts[i] = $"{keys[i].time:0.##}→{keys[i].value:0.##}";
            return $"[{string.Join(", ", parts)}]";
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        internal static class AwakePatch
        {
            private static void Postfix(Player __instance)
            {
                try
                {
                    if (!Enabled.Value) return;
                    if (!loggedOriginal) { loggedOriginal = true; ReefClientPlugin.Log.LogInfo($"adrenaline: prefab decay curve {Describe(__instance.m_adrenalineDegen)} ; delay curve {Describe(__instance.m_adrenalineDegenDelay)} ; max {__instance.m_maxAdrenaline}"); }
                    float drainLo = Mathf.Clamp(DrainEmpty.Value, 0f, 100f), drainHi = Mathf.Clamp(DrainFull.Value, 0f, 100f);
                    float pauseLo = Mathf.Clamp(PauseEmpty.Value, 0f, 600f), pauseHi = Mathf.Clamp(PauseFull.Value, 0f, 600f);
                    __instance.m_adrenalineDegen = AnimationCurve.Linear(0f, drainLo, 1f, drainHi);
                    __instance.m_adrenalineDegenDelay = AnimationCurve.Linear(0f, pauseLo, 1f, pauseHi);
                    ReefClientPlugin.Log.LogInfo($"adrenaline: drain {drainLo}→{drainHi} /s, pause {pauseLo}→{pauseHi} s (empty→full)");
                }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"adrenaline: {e.GetType().Name}: {e.Message}"); }
            }
        }
    }
}
