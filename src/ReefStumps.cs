/*
 * Two Harmony prefixes share IsStump, which checks the setting and looks for "stub" anywhere in
 * the prefab name, ignoring case. The one on Destructible.Damage raises the hit's chop or pickaxe
 * damage to at least the stump's m_health before the damage is applied. The one on
 * DropOnDestroyed.OnDestroyed sets the drop chance to 1 just before the drops are handled.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace ReefClient
{
    // Clearing stumps is quick in the realm: a stump (a prefab whose name holds "stub")
    // breaks at the first hit of an axe or a pickaxe, and always drops what it holds.
    // Other objects, and hits with neither chop nor pickaxe damage, stay vanilla.
    internal static class ReefStumps
    {
        internal static ConfigEntry<bool> Enabled;
        private static bool loggedOnce;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Stumps", "Enabled", true,
                "true = a tree stump breaks at the first hit of an axe or a pickaxe and always drops what it holds. false = vanilla stumps.");
        }

        private static bool IsStump(UnityEngine.Component c) =>
            Enabled.Value && Utils.GetPrefabName(c.gameObject).IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0;

        [HarmonyPatch(typeof(Destructible), "Damage")]
        internal static class DamagePatch
        {
            private static void Prefix(Destructible __instance, HitData hit)
            {
                try
                {
                    if (hit == null || !IsStump(__instance)) return;
                    if (hit.m_damage.m_chop <= 0f && hit.m_damage.m_pickaxe <= 0f) return;
                    // Only damage types already in the hit are raised: chop 25 on a stump with
                    // health 40 becomes 40, chop 60 stays 60, and a pickaxe-only hit gains no
                    // chop.
                    if (hit.m_damage.m_chop > 0f) hit.m_damage.m_chop = Math.Max(hit.m_damage.m_chop, __instance.m_health);
                    if (hit.m_damage.m_pickaxe > 0f) hit.m_damage.m_pickaxe = Math.Max(hit.m_damage.m_pickaxe, __instance.m_health);
                    // Logs once per run, for the first stump hit.
                    if (!loggedOnce) { loggedOnce = true; ReefClientPlugin.Log.LogInfo($"stumps: {Utils.GetPrefabName(__instance.gameObject)} breaks at the first hit"); }
                }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"stumps: {e.GetType().Name}: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
        internal static class DropPatch
        {
            private static void Prefix(DropOnDestroyed __instance)
            {
                try
                {
                    if (IsStump(__instance) && __instance.m_dropWhenDestroyed != null) __instance.m_dropWhenDestroyed.m_dropChance = 1f;
                }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"stumps: {e.GetType().Name}: {e.Message}"); }
            }
        }
    }
}
