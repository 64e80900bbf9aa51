using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ReefClient
{
    // Farming in the realm: planting is vanilla and the harvest goes through Reef
    // Client, so Advize-PlantEasily is stood down when it is still installed.
    //
    // Standing down is a switch, not a removal: ModActive=false on PlantEasily's own
    // config turns the mod off. Pressing F8 in game wakes it again for the session when
    // someone wants its grid back.
    internal static class ReefFarming
    {
        private const string PlantEasilyGuid = "advize.PlantEasily";

        internal static ConfigEntry<bool> StandDownPlantEasily;
        private static bool done;

        internal static void Bind(ConfigFile config)
        {
            StandDownPlantEasily = config.Bind("Farming", "StandDownPlantEasily", true,
                "true = if Advize-PlantEasily is still installed, switch it off at startup ([General] ModActive). The realm plants vanilla and harvests through Reef Client instead. Press F8 in game to wake it for your session if you really want its grid back.");
        }

        // Does its work on the first call; later calls return at once. Never throws:
        // an uncaught exception would abort the caller's whole Update.
        internal static void TickOnce()
        {
            if (done) return;
            // Set before the work runs, so a failure or early return is not retried on every later
            // call.
            done = true;
            try
            {
                if (StandDownPlantEasily == null || !StandDownPlantEasily.Value) return;
                // Lookup is by plugin GUID. A missing entry or a null Instance means the plugin is
                // not loaded, and nothing is changed.
                if (!Chainloader.PluginInfos.TryGetValue(PlantEasilyGuid, out PluginInfo info) || info?.Instance == null)
                {
                    ReefClientPlugin.Log.LogInfo("farming: PlantEasily not installed — vanilla planting, Reef harvest");
                    return;
                }
                // Only the [General] ModActive bool is touched. If that entry is gone, the other
                // plugin is left running.
                if (!info.Instance.Config.TryGetEntry<bool>(new ConfigDefinition("General", "ModActive"), out var active))
                {
                    ReefClientPlugin.Log.LogWarning("farming: PlantEasily has no [General] ModActive any more — not switching it off (the mod was reorganised; this file needs a look)");
                    return;
                }
                // Nothing is written when the plugin is already off.
                if (!active.Value) { ReefClientPlugin.Log.LogInfo("farming: PlantEasily already off"); return; }
                // This writes the other plugin's own ConfigEntry, not a copy of it.
                active.Value = false;
                ReefClientPlugin.Log.LogInfo("farming: PlantEasily switched off (ModActive=false) — vanilla planting, Reef harvest. F8 wakes it for this session if you want its grid back.");
            }
            catch (Exception e) { ReefClientPlugin.Log.LogWarning($"farming: {e.GetType().Name}: {e.Message}"); }
        }
    }
}
