// Stand-ins for three other mods that Reef Client reaches by name and no registry serves:
// PlantEasily (its [General] ModActive switch), AdvancedPortals (a portal's allowlist) and SeedBed
// (a bed where seeds grow and are taken back). Only what Reef Client reads, switches or patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace PlantEasily
{
    [BepInPlugin("advize.PlantEasily", "PlantEasily", "2.0.0")]
    public class PlantEasilyPlugin : BaseUnityPlugin
    {
        private void Awake() => Config.Bind("General", "ModActive", true, "Enables all mod features.");
    }
}

namespace AdvancedPortals
{
    public class AdvancedPortal : MonoBehaviour
    {
        public List<string> AllowedItems = new List<string>();
        public bool AllowEverything;
    }
}

namespace SeedBed
{
    [BepInPlugin("blacks7ar.SeedBed", "SeedBed", "1.0.0")]
    public class SeedBedPlugin : BaseUnityPlugin
    {
    }

    // A bed: seeds put in grow for m_growSeconds of world time; Interact then gives them to the user.
    public class Germination : MonoBehaviour, Interactable
    {
        private static readonly int s_seed = "seedbed_seed".GetStableHashCode(), s_count = "seedbed_count".GetStableHashCode(), s_planted = "seedbed_planted".GetStableHashCode();
        public float m_growSeconds = 600f;

        private ZDO Zdo => GetComponent<ZNetView>().GetZDO();

        public void Plant(string seed, int count)
        {
            Zdo.Set(s_seed, seed);
            Zdo.Set(s_count, count);
            Zdo.Set(s_planted, (float)ZNet.instance.GetTimeSeconds());
        }

        public int GrownSeeds() => ZNet.instance.GetTimeSeconds() - Zdo.GetFloat(s_planted) >= m_growSeconds ? Zdo.GetInt(s_count) : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            int grown = GrownSeeds();
            if (hold || grown == 0) return false;
            Zdo.Set(s_count, 0);
            return user.GetInventory().AddItem(Zdo.GetString(s_seed), grown);
        }
    }
}
