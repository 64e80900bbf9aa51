using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace ReefClient
{
    // The realm keeps every upgradable item at a set number of upgrade levels, so a piece
    // upgraded before its mod lowered the ceiling keeps its level at the workbench. Items
    // that can't be upgraded, and those already at or above the setting, are left alone.
    internal static class ReefUpgradeKeep
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MaxQuality;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("UpgradeKeep", "Enabled", true,
                "true = every upgradable item offers at least MaxQuality upgrade levels, so pieces upgraded before a mod lowered its ceiling keep their level. false = the items' own ceilings.");
            MaxQuality = config.Bind("UpgradeKeep", "MaxQuality", 4, new ConfigDescription(
                "Upgrade levels that an upgradable item (more than 1 level) is raised to when it has fewer. Items with more are left alone.",
                new AcceptableValueRange<int>(2, 10)));
        }

        private static void Apply(ObjectDB db, string where)
        {
            if (!Enabled.Value || db == null) return;
            int raised = 0, max = MaxQuality.Value;
            foreach (var go in db.m_items)
            {
                var item = go != null ? go.GetComponent<ItemDrop>() : null;
                if (item == null) continue;
                var sh = item.m_itemData.m_shared;
                if (sh.m_maxQuality > 1 && sh.m_maxQuality < max) { sh.m_maxQuality = max; raised++; }
            }
            if (raised > 0)
                ReefClientPlugin.Log.LogInfo($"upgrade keep ({where}): {raised} item(s) raised to {max} levels");
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class ObjectDBAwakePatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance)
            {
                try { Apply(__instance, "ObjectDB.Awake"); }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"upgrade keep: {e.GetType().Name}: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class ObjectDBCopyPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance)
            {
                try { Apply(__instance, "ObjectDB.CopyOtherDB"); }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"upgrade keep: {e.GetType().Name}: {e.Message}"); }
            }
        }

        // Re-apply when the local player spawns, in case the item database changed
        // after the two patches above ran.
        [HarmonyPatch(typeof(Player), "OnSpawned", new[] { typeof(bool) })]
        internal static class OnSpawnedPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance)
            {
                try { if (__instance == Player.m_localPlayer) Apply(ObjectDB.instance, "spawn"); }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"upgrade keep: {e.GetType().Name}: {e.Message}"); }
            }
        }
    }
}
