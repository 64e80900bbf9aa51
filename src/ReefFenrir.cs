/*
 * Overwrites the movement modifier on the shared item data of nine fixed armour prefabs. It does
 * this whenever ObjectDB wakes or copies another database, and again when the local player spawns.
 * All three hooks go through Apply, which looks each prefab up, picks a value by name, and writes
 * only where the stored value differs. Each hook catches its own exceptions and logs a warning, so
 * the patched game method still completes.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReefClient
{
    // Therzie's Fenrir armour: Reef sets the movement modifier of the Fenrir pieces so
    // the upgrade keeps the Fenris speed it was made from — chest and legs +5 %, the
    // helmet +2 % (+12 % for a full set). The plain, BM and Carapace variants are all
    // covered.
    internal static class ReefFenrir
    {
        internal static ConfigEntry<bool> Enabled;

        private const float BodyPiece = 0.05f; // chest / legs
        private const float Helmet = 0.02f;    // helmet
        /// <summary>
        /// Apply gives the helmet value to names starting with "Helmet" and the body value to the
        /// rest.
        /// </summary>
        private static readonly string[] Pieces =
        {
            "HelmetFenrir_TW", "ArmorFenrirChest_TW", "ArmorFenrirLegs_TW",
            "HelmetFenrirBM_TW", "ArmorFenrirBMChest_TW", "ArmorFenrirBMLegs_TW",
            "HelmetFenrirCarapace_TW", "ArmorFenrirCarapaceChest_TW", "ArmorFenrirCarapaceLegs_TW"
        };

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Fenrir", "Enabled", true,
                "true = Therzie Fenrir chest and legs give +5 % movement and the helmet +2 % (+12 % for a full set), so the upgrade keeps the Fenris speed it was made from. false = Therzie's own values (+2 % or 0 %).");
        }

        /// <summary>
        /// Repeat calls are harmless: once the values are in place, a later call on the same
        /// database sets nothing.
        /// </summary>
        private static void Apply(ObjectDB db, string where)
        {
            if (!Enabled.Value || db == null) return;
            int set = 0, missing = 0;
            foreach (string piece in Pieces)
            {
                var go = db.GetItemPrefab(piece);
                var item = go != null ? go.GetComponent<ItemDrop>() : null;
                if (item == null) { missing++; continue; }
                var sh = item.m_itemData.m_shared;
                float value = piece.StartsWith("Helmet") ? Helmet : BodyPiece;
                // Because of this comparison, a first pass over a full install counts set 9,
                // missing 0, and the spawn pass after it counts 0 and 0.
                if (sh.m_movementModifier != value) { sh.m_movementModifier = value; set++; }
            }
            // Missing prefabs still log, so without the armour mod every call logs "0 set, 9 not
            // found".
            if (set > 0 || missing > 0)
                ReefClientPlugin.Log.LogInfo($"fenrir ({where}): {set} piece(s) set (chest/legs +{BodyPiece * 100} %, helmet +{Helmet * 100} % movement), {missing} not found");
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class ObjectDBAwakePatch
        {
            /// <summary>
            /// Last priority makes this postfix run after the other postfixes on ObjectDB.Awake.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance)
            {
                try { Apply(__instance, "ObjectDB.Awake"); }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"fenrir: {e.GetType().Name}: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class ObjectDBCopyPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance)
            {
                try { Apply(__instance, "ObjectDB.CopyOtherDB"); }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"fenrir: {e.GetType().Name}: {e.Message}"); }
            }
        }

        // Re-apply when the local player spawns, in case the item database changed
        // after the two patches above ran.
        [HarmonyPatch(typeof(Player), "OnSpawned", new[] { typeof(bool) })]
        internal static class OnSpawnedPatch
        {
            private static void Postfix(Player __instance)
            {
                // Other players spawning do nothing; a null ObjectDB.instance is handled inside
                // Apply.
                try { if (__instance == Player.m_localPlayer) Apply(ObjectDB.instance, "spawn"); }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"fenrir: {e.GetType().Name}: {e.Message}"); }
            }
        }
    }
}
