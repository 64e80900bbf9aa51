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
        public float m_growSeconds = 600f;
        private string m_seed;
        private int m_count;
        private double m_planted;

        public void Plant(string seed, int count)
        {
            m_seed = seed;
            m_count = count;
            m_planted = ZNet.instance.GetTimeSeconds();
        }

        public int GrownSeeds() => ZNet.instance.GetTimeSeconds() - m_planted >= m_growSeconds ? m_count : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            int grown = GrownSeeds();
            if (hold || grown == 0) return false;
            m_count = 0;
            return user.GetInventory().AddItem(m_seed, grown);
        }
    }
}
