using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReefClient
{
    // The Forge of Potential is sealed while a 1.0 bug — every recipe unlocked after
    // use — is investigated. Interacting with this forge is refused: the player gets
    // one line in the big centre message and that is all — no menu, no upgrade, no
    // idol spent.
    //
    // Which objects are refused comes from the Prefabs setting (Wanted), not from a
    // table baked into the build; IsSealed checks the prefab of the object's network
    // root. The forge's piece prefab is UpgradeStation.
    internal static class ReefForgeGate
    {
        internal static ConfigEntry<bool> Sealed;
        internal static ConfigEntry<string> Prefabs;
        internal static ConfigEntry<string> Line;
        internal static ConfigEntry<float> LineEverySeconds;

        private static HashSet<string> sealedPrefabs;

        internal static void Bind(ConfigFile config)
        {
            Sealed = config.Bind("ForgeOfPotential", "Sealed", true,
                "true = the Forge of Potential (and every prefab listed below) refuses interaction: no menu, no upgrade, no idol spent. The realm sealed it on 2026-09-16 while a 1.0 bug (every recipe unlocked after use) is investigated. false = vanilla behaviour.");
            Prefabs = config.Bind("ForgeOfPotential", "Prefabs", "UpgradeStation",
                "Comma-separated prefab names refused while Sealed is true (the station's piece prefab is UpgradeStation).");
            Line = config.Bind("ForgeOfPotential", "Line", "Odin has sealed this forge. Not yet.",
                "What the player reads when refused (empty = silent).");
            LineEverySeconds = config.Bind("ForgeOfPotential", "LineEverySeconds", 3f,
                "The line is shown at most once per this many seconds (a held key would spam it).");
            sealedPrefabs = null;
            // The cached set is dropped whenever Prefabs changes and rebuilt on the next use.
            Prefabs.SettingChanged += (s, e) => sealedPrefabs = null;
        }

        private static HashSet<string> Wanted()
        {
            if (sealedPrefabs != null) return sealedPrefabs;
            // Matching is ordinal and case-sensitive, so "upgradestation" does not match
            // "UpgradeStation".
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            // A null setting gives an empty set. Blank entries between commas are skipped.
            foreach (string part in (Prefabs?.Value ?? "").Split(','))
            {
                string p = part.Trim();
                if (p.Length > 0) wanted.Add(p);
            }
            sealedPrefabs = wanted;
            return wanted;
        }

        internal static bool IsSealed(GameObject go)
        {
            if (go == null || Sealed == null || !Sealed.Value) return false;
            // Uses the nearest ZNetView up the hierarchy, so a collider on a child of the piece
            // resolves to the piece's prefab. Without one, it falls back to the transform root.
            var zn = go.GetComponentInParent<ZNetView>();
            string prefab = Utils.GetPrefabName(zn != null ? zn.gameObject : go.transform.root.gameObject);
            return Wanted().Contains(prefab);
        }

        /// <summary>
        /// Starts far in the past, so the first refusal always shows the line.
        /// </summary>
        private static float lastLineAt = -999f;

        [HarmonyPatch(typeof(Player), "Interact", new Type[] { typeof(GameObject), typeof(bool), typeof(bool) })]
        internal static class InteractPatch
        {
            // Runs before other Interact prefixes, so they never see a sealed object.
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
            {
                try
                {
                    // Only the local player's interactions are refused.
                    if (__instance == null || __instance != Player.m_localPlayer) return true;
                    if (!IsSealed(go)) return true;
                    // This throttles only the message and log. The refusal itself happens on every
                    // call; with the default 3 s, a held key shows the line once per 3 s.
                    if (Time.time - lastLineAt >= (LineEverySeconds?.Value ?? 3f))
                    {
                        lastLineAt = Time.time;
                        string line = Line?.Value ?? "";
                        if (line.Length > 0)
                            __instance.Message(MessageHud.MessageType.Center, line);
                        ReefClientPlugin.Log.LogInfo($"forge gate: refused {Utils.GetPrefabName(go.GetComponentInParent<ZNetView>()?.gameObject ?? go.transform.root.gameObject)}");
                    }
                    // Returning false skips Player.Interact entirely, so no menu opens and nothing
                    // is spent.
                    return false;
                }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"forge gate: {e.Message} (letting the interaction through)"); return true; }
            }
        }
    }
}
