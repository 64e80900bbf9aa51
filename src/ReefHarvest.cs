using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReefClient
{
    /// Bulk harvesting.
    ///
    /// While the modifier key is held, picking a pickable or a beehive also
    /// interacts with every other pickable or beehive within the radius. Each one
    /// goes through its own Interact, the same as picking it by hand, up to the
    /// configured ceiling per gesture.
    ///
    /// Off the hot path otherwise: this only runs while the modifier key is held
    /// and the object is actually pickable or a beehive.
    internal static class ReefHarvest
    {
        internal static ConfigEntry<bool> BulkHarvest;
        internal static ConfigEntry<KeyCode> ModifierKey;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<bool> SameKindOnly;
        internal static ConfigEntry<int> MaxPerHarvest;

        internal static void Bind(ConfigFile config)
        {
            BulkHarvest = config.Bind("Harvest", "BulkHarvest", true,
                "true = holding the modifier key while you pick also picks everything " +
                "else within the radius. Berries, mushrooms, crops, flint, stone, " +
                "branches and beehives.");
            ModifierKey = config.Bind("Harvest", "ModifierKey", KeyCode.LeftControl,
                "Hold this while you pick to harvest in bulk. Same key PlantEasily " +
                "used, so nothing to relearn.");
            Radius = config.Bind("Harvest", "Radius", 3.0f,
                new ConfigDescription("How far around the thing you picked to sweep, in metres.",
                    new AcceptableValueRange<float>(1f, 20f)));
            SameKindOnly = config.Bind("Harvest", "SameKindOnly", false,
                "false = take everything harvestable in range. true = take only the " +
                "same kind as the one you clicked (a carrot patch grown through " +
                "raspberries comes out as carrots alone).");
            MaxPerHarvest = config.Bind("Harvest", "MaxPerHarvest", 50,
                new ConfigDescription("Ceiling on one gesture, so a big radius in a berry field cannot hang the game.",
                    new AcceptableValueRange<int>(1, 500)));
        }

        /// <summary>
        /// Interacts with every other pickable or beehive around the clicked one; the clicked one
        /// itself is left to the normal Interact, which still runs after the prefix.
        /// </summary>
        private static void Sweep(Player player, Transform root, bool hold, bool alt)
        {
            // A set, because an object with several colliders is found once per collider but must
            // be interacted with only once.
            var others = new HashSet<Interactable>();
            foreach (var col in Physics.OverlapSphere(root.position, Radius.Value))
            {
                var pickable = col.GetComponentInParent<Pickable>();
                // A pickable wins; the beehive lookup runs only when there is none.
                var beehive = pickable != null ? null : col.GetComponentInParent<Beehive>();
                if (pickable == null && beehive == null)
                    continue;
                // Objects are compared by their transform root, so a hit on any child collider of
                // the clicked object counts as the clicked object and is skipped.
                var other = (pickable != null ? pickable.gameObject : beehive.gameObject).transform.root;
                if (other == root)
                    continue;
                // "Same kind" means the root objects carry the same name.
                if (SameKindOnly.Value && other.name != root.name)
                    continue;
                // An empty hive has nothing to give.
                if (beehive != null && beehive.GetHoneyLevel() < 1)
                    continue;
                others.Add(pickable != null ? pickable : (Interactable)beehive);
            }

            // The ceiling counts only the extra objects, so MaxPerHarvest 50 allows up to 51 picks
            // including the clicked one. Set order is unspecified, so which ones fall past the
            // ceiling is arbitrary.
            int n = 0;
            foreach (var it in others)
            {
                if (n >= MaxPerHarvest.Value)
                    break;
                it.Interact(player, hold, alt);
                n++;
            }
            if (n > 0)
                ReefClientPlugin.Log.LogInfo($"harvest: {Utils.GetPrefabName(root.gameObject)} + {n} more within {Radius.Value:0.#} m" +
                    (SameKindOnly.Value ? " (same kind only)" : ""));
        }

        [HarmonyPatch(typeof(Player), "Interact")]
        internal static class InteractPatch
        {
            /// <summary>
            /// A void prefix never stops the original Interact. Any exception is logged and
            /// swallowed, so a failed sweep still leaves the single pick intact.
            /// </summary>
            static void Prefix(Player __instance, GameObject go, bool hold, bool alt)
            {
                try
                {
                    if (BulkHarvest == null || !BulkHarvest.Value) return;
                    // Only the local player's own picks are multiplied.
                    if (go == null || __instance == null || __instance != Player.m_localPlayer) return;
                    // hold == false is the press, a single click is the unit to
                    // multiply. hold == true keeps arriving while the key is held
                    // and would sweep the radius again each time.
                    if (hold) return;
                    if (__instance.InAttack() || __instance.InDodge()) return;
                    if (!ZInput.GetKey(ModifierKey.Value, false)) return;
                    var root = go.transform.root;
                    if (root == null) return;
                    var pickable = go.GetComponentInParent<Pickable>();
                    var beehive = pickable != null ? null : go.GetComponentInParent<Beehive>();
                    if (pickable == null && beehive == null) return;

                    Sweep(__instance, root, hold, alt);
                }
                catch (Exception e)
                {
                    ReefClientPlugin.Log.LogWarning($"harvest: {e.GetType().Name}: {e.Message}");
                }
            }
        }
    }
}
