/*
 * A Harmony prefix on Fireplace.UpdateFireplace writes the fireplace's maximum fuel into its ZDO
 * before the method runs, so each update's burn starts from full.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace ReefClient
{
    // Torches in the realm never burn out: before the game burns a torch's fuel, its owner
    // fills it back to the maximum. Every other fireplace burns as in vanilla.
    internal static class ReefTorches
    {
        internal static ConfigEntry<bool> Enabled;
        private static bool loggedOnce;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Torches", "Enabled", true,
                "true = torches (every fireplace whose prefab name holds 'torch') never run out of fuel. false = vanilla burn.");
        }

        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        internal static class UpdateFireplacePatch
        {
            private static void Prefix(Fireplace __instance)
            {
                try
                {
                    if (!Enabled.Value) return;
                    // The match ignores case and looks anywhere in the prefab name.
                    if (Utils.GetPrefabName(__instance.gameObject).IndexOf("torch", StringComparison.OrdinalIgnoreCase) < 0) return;
                    var nview = __instance.GetComponent<ZNetView>();
                    // Only the owner writes the fuel value; on other clients the prefix returns
                    // without a write.
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                    nview.GetZDO().Set(ZDOVars.s_fuel, __instance.m_maxFuel);
                    if (!loggedOnce) { loggedOnce = true; ReefClientPlugin.Log.LogInfo($"torches: {Utils.GetPrefabName(__instance.gameObject)} kept at full fuel ({__instance.m_maxFuel})"); }
                }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"torches: {e.GetType().Name}: {e.Message}"); }
            }
        }
    }
}
