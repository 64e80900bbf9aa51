/*
 * Turns a lethal OnDeath into a downed state and back, through Harmony patches on Player plus a
 * per-frame Tick. The OnDeath prefix, on the owning client only, sets the ZDO flag, leaves the
 * player at 1 health, records a deadline in deadlines and returns false to skip vanilla death.
 * Tick later finds an expired deadline, clears the flag and calls OnDeath by reflection with
 * lettingDeathThrough set, so the prefix lets that call pass. When the local player presses Use on
 * a downed player, Tick sends the Reef_Revive RPC, which the Awake postfix registered on every
 * player. Hover text and guardian power only read the flag, and OnSpawned clears it for the local
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReefClient
{
    // Revive: a player whose health runs out goes down instead of dying. Another player who
    // looks at them and presses Use brings them back at a quarter of their health; when nobody
    // comes within DownedSeconds, death follows as in vanilla. A downed player who takes
    // another lethal hit dies.
    //
    // The downed state is a bool in the player's ZDO ("reef_downed"), so other players see it;
    // only the client that owns a player changes it.
    internal static class ReefRevive
    {
        /// <summary>
        /// Enabled is checked by the death, hover and power patches but not by Tick or the revive
        /// handler, so players already down when it turns false keep their deadline and can still
        /// be revived.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> DownedSeconds;

        private static readonly int DownedKey = "reef_downed".GetStableHashCode();
        /// <summary>
        /// A key compares equal to null once the player's object is destroyed; Tick drops such
        /// entries.
        /// </summary>
        private static readonly Dictionary<Player, float> deadlines = new Dictionary<Player, float>(); // downed players owned here → Time.time of death
        /// <summary>
        /// True only for the duration of Tick's reflective OnDeath call, so the prefix lets exactly
        /// that death through.
        /// </summary>
        private static bool lettingDeathThrough;
        private static readonly MethodInfo onDeath = AccessTools.Method(typeof(Player), "OnDeath");   // not public: called through reflection

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Revive", "Enabled", true,
                "true = a player whose health runs out goes down for DownedSeconds and can be revived by another player (look at them, press Use). false = vanilla death.");
            DownedSeconds = config.Bind("Revive", "DownedSeconds", 30f, new ConfigDescription(
                "Seconds a downed player waits for a revive before dying.", new AcceptableValueRange<float>(5f, 300f)));
        }

        internal static bool IsDown(Player p)
        {
            var nview = p != null ? p.GetComponent<ZNetView>() : null;
            // False for a null player or a missing or invalid view; reading the ZDO makes this
            // work for remote players too.
            return nview != null && nview.IsValid() && nview.GetZDO().GetBool(DownedKey);
        }

        // Clears the downed flag of a player owned here.
        private static void StandUp(Player p)
        {
            // Callers own the player: the death prefix and the revive handler check IsOwner,
            // deadlines only holds players downed here, and OnSpawned passes only the local
            // player.
            deadlines.Remove(p);
            p.GetComponent<ZNetView>().GetZDO().Set(DownedKey, false);
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        internal static class OnDeathPatch
        {
            private static bool Prefix(Player __instance)
            {
                try
                {
                    if (!Enabled.Value || lettingDeathThrough) return true;
                    var nview = __instance.GetComponent<ZNetView>();
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return true;
                    if (IsDown(__instance)) { StandUp(__instance); return true; }   // a second lethal hit: death
                    nview.GetZDO().Set(DownedKey, true);
                    // Health 1 keeps the player alive while down; the next lethal hit reaches
                    // OnDeath again and takes the IsDown branch.
                    __instance.SetHealth(1f);
                    // With Time.time at 100 and DownedSeconds at 30, the deadline is 130.
                    deadlines[__instance] = Time.time + DownedSeconds.Value;
                    __instance.Message(MessageHud.MessageType.Center, $"You are down: a friend can revive you within {DownedSeconds.Value:0} s");
                    ReefClientPlugin.Log.LogInfo($"revive: {__instance.GetPlayerName()} is down for {DownedSeconds.Value:0} s");
                    return false;
                }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"revive: {e.GetType().Name}: {e.Message}"); return true; }
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        internal static class AwakeRegisterPatch
        {
            /// <summary>
            /// The handler is registered on every player, owned or not, because ownership is only
            /// checked when the call arrives.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                try
                {
                    var nview = __instance.GetComponent<ZNetView>();
                    if (nview == null) return;
                    nview.Register("Reef_Revive", sender =>
                    {
                        // A call arriving after the player already stood up does nothing, so two
                        // rescuers pressing Use together revive once.
                        if (!nview.IsOwner() || !IsDown(__instance)) return;
                        StandUp(__instance);
                        // A player with max health 120 comes back at 30.
                        __instance.SetHealth(__instance.GetMaxHealth() / 4f);
                        __instance.Message(MessageHud.MessageType.Center, "You were revived");
                        ReefClientPlugin.Log.LogInfo($"revive: {__instance.GetPlayerName()} revived (from {sender})");
                    });
                }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"revive: {e.GetType().Name}: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(Player), "GetHoverText")]
        internal static class HoverTextPatch
        {
            private static void Postfix(Player __instance, ref string __result)
            {
                try
                {
                    // The local player never sees the prompt on themselves; it goes on its own
                    // line after any existing text.
                    if (!Enabled.Value || __instance == Player.m_localPlayer || !IsDown(__instance)) return;
                    __result = (string.IsNullOrEmpty(__result) ? "" : __result + "\n") + "[Use] Revive " + __instance.GetPlayerName();
                }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"revive: {e.GetType().Name}: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(Player), "StartGuardianPower")]
        internal static class GuardianPowerPatch
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                try
                {
                    if (!Enabled.Value || !IsDown(__instance)) return true;
                    __result = false;
                    __instance.Message(MessageHud.MessageType.Center, "You can't call on your power while down");
                    return false;
                }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"revive: {e.GetType().Name}: {e.Message}"); return true; }
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned", new[] { typeof(bool) })]
        internal static class OnSpawnedPatch
        {
            private static void Postfix(Player __instance)
            {
                // A flag left set from before the spawn is cleared, along with any deadline, so
                // the player does not start the new life down.
                try { if (__instance == Player.m_localPlayer && IsDown(__instance)) StandUp(__instance); }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"revive: {e.GetType().Name}: {e.Message}"); }
            }
        }

        // Per frame: a downed player whose time is up dies for real; the local player who
        // looks at a downed player and presses Use revives them.
        internal static void Tick()
        {
            try
            {
                // The due entries are copied with ToList because the loop removes from the
                // dictionary; with deadline 130, the entry is due on the first frame where
                // Time.time reaches 130.
                foreach (var down in deadlines.Where(d => d.Key == null || Time.time >= d.Value).ToList())
                {
                    deadlines.Remove(down.Key);
                    if (down.Key == null) continue;   // gone with its object
                    // The flag is cleared before the real death so the dead player is not shown as
                    // down.
                    StandUp(down.Key);
                    lettingDeathThrough = true;
                    // finally resets the bypass even when OnDeath throws, so later deaths go
                    // through the prefix again.
                    try { onDeath.Invoke(down.Key, null); }
                    finally { lettingDeathThrough = false; }
                    ReefClientPlugin.Log.LogInfo($"revive: {down.Key.GetPlayerName()} was not revived in time");
                }
                var local = Player.m_localPlayer;
                // Only the frame on which Use goes down counts, so holding the key sends one
                // request.
                if (local == null || !ZInput.GetButtonDown("Use")) return;
                var hover = local.GetHoverObject();
                // GetComponentInParent finds the player when the hovered collider sits on a child
                // object.
                var other = hover != null ? hover.GetComponentInParent<Player>() : null;
                if (other == null || other == local || !IsDown(other)) return;
                // The request goes to the downed player's own view; its owner runs the handler
                // registered in Awake.
                other.GetComponent<ZNetView>().InvokeRPC("Reef_Revive");
                ReefClientPlugin.Log.LogInfo($"revive: reviving {other.GetPlayerName()}");
            }
            catch (Exception e) { ReefClientPlugin.Log.LogWarning($"revive: {e.GetType().Name}: {e.Message}"); }
        }
    }
}
