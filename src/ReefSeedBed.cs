using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReefClient
{
    // SeedBed's beds join the bulk harvest: planting is vanilla and the harvest goes through
    // Reef Client. Taking the seeds of one bed with the harvest modifier held takes them from
    // every bed within the harvest radius too.
    //
    // SeedBed is a soft dependency: its bed (SeedBed.Germination) is found by name and patched
    // by hand, only when the mod is loaded.
    internal static class ReefSeedBed
    {
        private const string SeedBedGuid = "blacks7ar.SeedBed";

        internal static ConfigEntry<bool> BulkHarvest;

        private static Type bedType;
        private static MethodInfo bedInteract;
        private static bool sweeping;

        internal static void Bind(ConfigFile config)
        {
            BulkHarvest = config.Bind("SeedBed", "BulkHarvest", true,
                "true = holding the harvest modifier key while you take the seeds of a SeedBed bed also takes them from every bed within the harvest radius. false = one bed at a time.");
        }

        internal static void Patch(Harmony harmony)
        {
            try
            {
                if (!Chainloader.PluginInfos.ContainsKey(SeedBedGuid))
                {
                    ReefClientPlugin.Log.LogInfo("seedbed: SeedBed not installed, nothing to patch");
                    return;
                }
                bedType = AccessTools.TypeByName("SeedBed.Germination");
                bedInteract = bedType == null ? null : AccessTools.Method(bedType, "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
                if (bedInteract == null)
                {
                    ReefClientPlugin.Log.LogWarning("seedbed: SeedBed.Germination.Interact not found — beds not joined to the bulk harvest (the mod changed shape)");
                    return;
                }
                harmony.Patch(bedInteract, postfix: new HarmonyMethod(typeof(ReefSeedBed), nameof(InteractPostfix)));
                ReefClientPlugin.Log.LogInfo("seedbed: SeedBed beds join the bulk harvest");
            }
            catch (Exception e) { ReefClientPlugin.Log.LogWarning($"seedbed: {e.GetType().Name}: {e.Message}"); }
        }

        // A press on one bed with the modifier held interacts with the other beds within the
        // radius the same way; those do not sweep again.
        private static void InteractPostfix(Component __instance, Humanoid user, bool hold, bool alt)
        {
            if (sweeping) return;
            try
            {
                if (!BulkHarvest.Value || hold || user == null || user != Player.m_localPlayer) return;
                if (!ZInput.GetKey(ReefHarvest.ModifierKey.Value, false)) return;
                sweeping = true;
                var beds = new HashSet<Component> { __instance };
                int n = 0;
                foreach (var col in Physics.OverlapSphere(__instance.transform.position, ReefHarvest.Radius.Value))
                {
                    if (n >= ReefHarvest.MaxPerHarvest.Value) break;
                    var bed = col.GetComponentInParent(bedType);
                    if (bed == null || !beds.Add(bed)) continue;
                    bedInteract.Invoke(bed, new object[] { user, hold, alt });
                    n++;
                }
                if (n > 0)
                    ReefClientPlugin.Log.LogInfo($"seedbed: {n} more bed(s) within {ReefHarvest.Radius.Value:0.#} m");
            }
            catch (Exception e) { ReefClientPlugin.Log.LogWarning($"seedbed: {e.GetType().Name}: {e.Message}"); }
            finally { sweeping = false; }
        }
    }
}
