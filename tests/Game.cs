using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ReefClient;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReefClient.Tests
{
    // The plug-in loaded once, as the host loads it, with PlantEasily and SeedBed installed, into a
    // fresh config folder; then the session starts and the first frame runs.
    internal static class Game
    {
        static Game()
        {
            // Deleting the BepInEx folder first makes every config entry start at its default, so
            // a cfg left by an earlier run can't change results.
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            // PlantEasily and SeedBed load before ReefClientPlugin, so both are already in
            // Chainloader.PluginInfos when it loads.
            Chainloader.Load(typeof(PlantEasily.PlantEasilyPlugin));
            Chainloader.Load(typeof(SeedBed.SeedBedPlugin));
            Chainloader.Load(typeof(ReefClientPlugin));
            GameSession.Start();
            Frame();
        }

        internal static void Load() { }    // the first call runs the static constructor

        internal static Player Me => GameSession.Local;
        internal static Player Astrid => GameSession.Objects["Astrid"].GetComponent<Player>();

        internal static void Frame() => Time.Frame(GameSession.FrameSeconds);
        internal static void Wait(float seconds) => GameSession.Wait(seconds);
        /// <summary>
        /// A fresh Guid as key keeps every spawn in GameSession.Objects instead of replacing an
        /// earlier one under the same name.
        /// </summary>
        internal static T Spawn<T>(string prefab, float x, float z = 0f) => GameSession.Spawn(prefab, Guid.NewGuid().ToString(), x, z).GetComponent<T>();
        internal static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        internal static string Log(Action action)
        {
            var writer = new StringWriter();
            TextWriter old = System.Console.Out;
            System.Console.SetOut(writer);
            // The finally restores Console.Out even if the action throws, so later output is not
            // swallowed.
            try { action(); } finally { System.Console.SetOut(old); }
            return writer.ToString();
        }

        internal static string[] Messages()
        {
            // Clearing makes each call return only what was shown since the last call; tests call
            // it once up front to drop older lines.
            string[] shown = MessageHud.instance.m_shown.ToArray();
            MessageHud.instance.m_shown.Clear();
            return shown;
        }

        internal static string[] Sent()
        {
            // Each call becomes "Name(arg,arg)", for example "Reef_Chat(2,hello)"; the list is
            // cleared as in Messages.
            string[] sent = ZRoutedRpc.instance.m_sentToServer.Select(s => s.Key + "(" + string.Join(",", s.Value) + ")").ToArray();
            ZRoutedRpc.instance.m_sentToServer.Clear();
            return sent;
        }

        // An item of the ObjectDB put in the player's grid at the first free slot of a row (1 = hotbar).
        internal static ItemDrop.ItemData Give(string name, int count, int row)
        {
            Inventory inv = Me.GetInventory();
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = count;
            // Rows count from 1 here and from 0 in FindEmptySlot; .Value throws when the row has
            // no free slot.
            item.m_gridPos = inv.FindEmptySlot(row - 1).Value;
            inv.GetAllItems().Add(item);
            return item;
        }

        // Inventory open (the chests around are listed), the deposit key pressed, inventory closed.
        internal static void RunDeposit()
        {
            InventoryGui.instance.m_visible = true;
            // Each step gets its own frame, so the opening, the key press and the closing reach
            // separate updates.
            Frame();
            Input.Press(KeyCode.R);
            Frame();
            InventoryGui.instance.m_visible = false;
            Frame();
        }

        internal static int Count(Inventory inv, string name) => inv.GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    }
}
