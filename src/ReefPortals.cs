/*
 * Keeps each standing AdvancedPortal's allowlist equal to that of its prefab by patching
 * TeleportWorld.UpdatePortal. The first patched call resolves the AdvancedPortal type and its two
 * fields by reflection through Look, and later calls reuse the cached FieldInfos. When a standing
 * portal's AllowEverything flag or item list differs from its prefab's, the prefab's values are
 * copied over and the change is logged once per prefab name. A failed lookup or any exception
 * clears apType, which turns the patch off for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReefClient
{
    /// A portal that was already standing when the server's allowlist changed
    /// kept the list it was built with. AdvancedPortals applies a config change
    /// to the prefab only, so this copies the prefab's AllowedItems and
    /// AllowEverything onto each standing portal that differs from it.
    internal static class ReefPortals
    {
        internal static ConfigEntry<bool> AlignStandingPortals;

        /// <summary>
        /// Set at the start of Look, so the reflection lookup is tried once and a failed lookup is
        /// not retried.
        /// </summary>
        private static bool looked;
        private static Type apType;
        private static FieldInfo fAllowedItems;
        private static FieldInfo fAllowEverything;

        internal static void Bind(ConfigFile config)
        {
            AlignStandingPortals = config.Bind("Portals", "AlignStandingPortals", true,
                "true = a portal already standing in the world is put back on the " +
                "allowlist the server currently sends (AdvancedPortals only applies " +
                "a config change to the prefab, never to portals already placed). " +
                "false = AdvancedPortals' own behaviour, which is how iron kept crossing while the server said no.");
        }

        private static void Look()
        {
            looked = true;
            apType = AccessTools.TypeByName("AdvancedPortals.AdvancedPortal");
            if (apType == null)
            {
                ReefClientPlugin.Log.LogInfo("portals: AdvancedPortals not installed, nothing to align");
                return;
            }
            fAllowedItems = AccessTools.Field(apType, "AllowedItems");
            fAllowEverything = AccessTools.Field(apType, "AllowEverything");
            if (fAllowedItems == null || fAllowEverything == null)
            {
                // Because looked stays true, a null apType makes every later Prefix return early,
                // so a partial match never reaches the field reads.
                apType = null;
                ReefClientPlugin.Log.LogWarning("portals: AdvancedPortal changed shape (AllowedItems/AllowEverything not found) — not aligning");
                return;
            }
            ReefClientPlugin.Log.LogInfo("portals: aligning standing portals on the server's allowlist");
        }

        /// <summary>
        /// Order matters and case does not: ["Iron","Copper"] matches ["iron","copper"], but
        /// ["Copper","Iron"] does not. Two nulls are equal, while a null and an empty list are not.
        /// </summary>
        private static bool Same(List<string> a, List<string> b)
        {
            if (a == null || b == null) return a == b;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (!string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Prefab names already logged, so a realignment is reported once per name even though
        /// UpdatePortal keeps running for every portal.
        /// </summary>
        private static readonly HashSet<string> said = new HashSet<string>();

        // Runs first on every UpdatePortal, so the standing portal already holds
        // the prefab's allowlist by the time anything else reads it.
        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        internal static class UpdatePortalPatch
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(TeleportWorld __instance)
            {
                try
                {
                    if (AlignStandingPortals == null || !AlignStandingPortals.Value) return;
                    if (!looked) Look();
                    if (apType == null) return;

                    var mine = __instance.GetComponent(apType);
                    if (mine == null) return;                          // not an AdvancedPortal
                    var scene = ZNetScene.instance;
                    if (scene == null) return;

                    // The prefab holds the list the server currently sends.
                    string name = Utils.GetPrefabName(__instance.gameObject);
                    var prefab = scene.GetPrefab(name);
                    if (prefab == null) return;
                    var theirs = prefab.GetComponent(apType);
                    // If the component found on the prefab is the portal's own component, there is
                    // nothing to copy from.
                    if (theirs == null || ReferenceEquals(theirs, mine)) return;

                    var theirItems = fAllowedItems.GetValue(theirs) as List<string>;
                    var theirAll = (bool)fAllowEverything.GetValue(theirs);

                    var mineItems = fAllowedItems.GetValue(mine) as List<string>;
                    var mineAll = (bool)fAllowEverything.GetValue(mine);

                    // An unchanged portal returns here, so the copy and the log below run only
                    // when the two sides actually differ.
                    if (theirAll == mineAll && Same(theirItems, mineItems)) return;

                    // A fresh list keeps the standing portal from sharing the prefab's list
                    // object, and a null prefab list becomes an empty one.
                    fAllowedItems.SetValue(mine, theirItems == null ? new List<string>() : new List<string>(theirItems));
                    fAllowEverything.SetValue(mine, theirAll);
                    if (said.Add(name))
                        ReefClientPlugin.Log.LogInfo($"portals: {name} realigned -> {(theirAll ? "everything" : string.Join(", ", (theirItems ?? new List<string>()).ToArray()))} " +
                            $"(was {(mineAll ? "everything" : string.Join(", ", (mineItems ?? new List<string>()).ToArray()))})");
                }
                catch (Exception e)
                {
                    ReefClientPlugin.Log.LogWarning($"portals: {e.GetType().Name}: {e.Message}");
                    apType = null;
                }
            }
        }
    }
}
