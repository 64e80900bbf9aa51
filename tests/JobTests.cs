/*
 * Runs each feature once through the game's own entry points. A test spawns what it needs, drives
 * input, frames or RPCs, and asserts on ZDO values, inventories, HUD text or the captured log. All
 * tests share the single plug-in and session that Game loads, so each one spawns at its own x
 * position, from 500 to 1100. Before checking Messages or Sent, a test drains them. A test that
 * changes a config value or a prefab sets it back before it ends.
 */
using System.IO;
using System.Linq;
using AdvancedPortals;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SeedBed;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ReefClient.Tests.Game;

namespace ReefClient.Tests
{
    // One test a job of JOBS.md, on its main path, from the game's side.
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test passes through Load, but only
        /// the first call runs Game's static constructor and loads the plug-in.
        /// </summary>
        public JobTests() => Load();

        [Fact]
        public void Load_BindsEverySection_PatchesAndUnpatches()
        {
            Frame();
            // Each module's Bind writes its own section, so a missing header means that module was
            // never bound.
            string cfg = File.ReadAllText("BepInEx/config/reef.client.cfg");
            foreach (string section in new[] { "Favors", "Weather", "Chat", "Deposit", "Food", "Torches", "Stumps", "Farming", "Harvest", "Portals", "ForgeOfPotential", "Clock", "Adrenaline", "Revive", "Fenrir", "SeedBed", "Compost", "UpgradeKeep" })
                Assert.Contains($"[{section}]", cfg);
            // Counts only methods patched under the plug-in's GUID, so patches made with any other
            // Harmony id do not change the 18.
            int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(ReefClientPlugin.GUID));
            Assert.Equal(18, Patched());
            // Destroying the plug-in's GameObject must remove all 18 patches, and loading the type
            // again must log the load line and put all 18 back.
            Object.Destroy(Chainloader.PluginInfos[ReefClientPlugin.GUID].Instance.gameObject);
            Assert.Equal(0, Patched());
            Assert.Contains("Reef Client 0.6.6 loaded", Log(() => Chainloader.Load(typeof(ReefClientPlugin))));
            Assert.Equal(18, Patched());
        }

        [Fact]
        public void ServerReceivers_RegisteredOnAClient()
        {
            Frame();
            // FromServer returns true only when a receiver is registered under the name; RuleTests
            // shows it returning false on a dedicated server.
            Assert.True(ZRoutedRpc.instance.FromServer("Reef_FavorCount", 3));
            Assert.True(ZRoutedRpc.instance.FromServer("Reef_SetEnv", ""));
            Assert.True(ZRoutedRpc.instance.FromServer("Reef_SetWind", 0f, 0f, 0f));
        }

        [Fact]
        public void FavorCounter_ShowsTheEyeAndCountAfterTheFirstCount()
        {
            Frame();
            // Forces the count back to -1 whatever earlier tests sent, since the HUD must stay
            // hidden until a first count arrives.
            typeof(FavorHud).GetField("count", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, -1);
            Frame();
            Transform hud = Minimap.instance.m_smallRoot.transform.Find("ReefFavors");
            Assert.False(hud.gameObject.activeSelf);
            ZRoutedRpc.instance.FromServer("Reef_FavorCount", 12);
            Frame();
            Assert.True(hud.gameObject.activeSelf);
            Assert.Equal("12", hud.Find("Count").GetComponent<TMP_Text>().text);
            Assert.Equal(8, hud.Find("Icon").GetComponent<Image>().sprite.texture.width);
        }

        [Fact]
        public void ForcedSky_HeldThenClearedAfterMaxEnvMinutes()
        {
            // With a limit of 1 minute, the forced sky still holds at 50 s and is cleared by 61 s;
            // the limit is then set to 60 again.
            ReefClientPlugin.MaxEnvMinutes.Value = 1f;
            ZRoutedRpc.instance.FromServer("Reef_SetEnv", "Misty");
            Wait(50);
            Assert.Equal("Misty", EnvMan.instance.m_debugEnv);
            Wait(11);
            Assert.Equal("", EnvMan.instance.m_debugEnv);
            ReefClientPlugin.MaxEnvMinutes.Value = 60f;
        }

        [Fact]
        public void ForcedWind_ForItsMinutes()
        {
            // Angle 90, with the last argument as the minutes (1): the wind is on at 50 s and off
            // by 61 s.
            ZRoutedRpc.instance.FromServer("Reef_SetWind", 90f, 0.5f, 1f);
            Wait(50);
            Assert.True(EnvMan.instance.m_debugWind);
            Assert.Equal(90f, EnvMan.instance.m_debugWindAngle);
            Wait(11);
            Assert.False(EnvMan.instance.m_debugWind);
        }

        [Fact]
        public void ChatCopy_TypedLineGoesToTheServer()
        {
            // Drains RPCs queued by earlier tests so the assertion sees only this line.
            Sent();
            Chat.instance.SendText(Talker.Type.Shout, "hello");
            // Each sent entry reads as name(arguments): the talker type as a number, 2 for a
            // shout, then the text.
            Assert.Contains("Reef_Chat(2,hello)", Sent());
        }

        [Fact]
        public void FermenterPull_NameArrivesInTheNewShape()
        {
            var fermenter = Spawn<ZNetView>("fermenter", 500f);
            fermenter.InvokeRPC("RPC_AddItem", "Raspberry");
            // The fermenter's ZDO ends up holding the plain item name that was sent.
            Assert.Equal("Raspberry", fermenter.GetZDO().GetString(ZDOVars.s_content));
        }

        [Fact]
        public void QuickDeposit_MovesLowerRowsIntoTheChestHoldingTheItem()
        {
            Me.GetInventory().GetAllItems().Clear();
            // The player stands 2 m from the chest placed at 1002.
            Me.transform.position = new Vector3(1000f, 0f, 0f);
            var chest = Spawn<Container>("piece_chest_wood", 1002f);
            chest.GetInventory().AddItem("Wood", 1);
            // Row 3 is below the hotbar, so these 20 Wood are open to deposit. The chest takes
            // them because it already holds Wood, giving 1 + 20 = 21.
            Give("Wood", 20, 3);
            // Drains earlier HUD lines so only the deposit message is checked.
            Messages();
            RunDeposit();
            Assert.Equal(21, Count(chest.GetInventory(), "Wood"));
            Assert.Equal(0, Count(Me.GetInventory(), "Wood"));
            Assert.Contains("Center: 20 items deposited into 1 chest", Messages());
        }

        [Fact]
        public void FoodCurve_HalfBurnedFoodKeepsNearlyAll()
        {
            Me.GetFoods().Clear();
            Me.EatFood(ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData.Clone());
            Wait(300);
            // Raspberry gives 7 health and 20 stamina over 600 s. After 300 s half of it is left,
            // and with the curve's exponent of 8 it keeps 1 − 0.5^8 ≈ 0.996 of both, so health is
            // 25 + 7 × 0.996 ≈ 31.97.
            Assert.Equal(25f + 7f * (1f - Mathf.Pow(0.5f, 8f)), Me.GetMaxHealth(), 2);
            Assert.Equal(50f + 20f * (1f - Mathf.Pow(0.5f, 8f)), Me.GetMaxStamina(), 2);
            Me.GetFoods().Clear();
        }

        [Fact]
        public void Torches_NeverBurnOut()
        {
            var torch = Spawn<Fireplace>("piece_groundtorch_wood", 600f);
            Wait(120);
            // At 20 s per unit, the 120 s wait would burn 6 units, more than the 4 the torch
            // holds, yet its fuel stays near 4.
            Assert.InRange(Zdo(torch).GetFloat(ZDOVars.s_fuel), 3.99f, 4f);
        }

        [Fact]
        public void Stumps_BreakAtTheFirstHitAndDrop()
        {
            var stump = Spawn<Destructible>("Beech_Stub", 700f);
            // With the table's drop chance at 0, the break must still add 2 to 3 new ItemDrops,
            // the Wood stack range set for Beech_Stub.
            stump.GetComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_dropChance = 0f;
            int drops = Object.FindObjectsOfType<ItemDrop>().Length;
            stump.Damage(new HitData { m_damage = { m_chop = 1f } });
            // Overloaded equality reads a destroyed object as null, so this shows that one chop
            // hit against 40 health broke the stump.
            Assert.True(stump == null);
            Assert.InRange(Object.FindObjectsOfType<ItemDrop>().Length - drops, 2, 3);
        }

        [Fact]
        public void Farming_PlantEasilySwitchedOff()
        {
            // The farming job has switched PlantEasily's own ModActive entry off.
            Chainloader.PluginInfos["advize.PlantEasily"].Instance.Config.TryGetEntry(new ConfigDefinition("General", "ModActive"), out ConfigEntry<bool> active);
            Assert.False(active.Value);
        }

        [Fact]
        public void BulkHarvest_ModifierPicksTheOthersInRadius()
        {
            // Three raspberry bushes 1 m apart; with LeftControl held as the harvest modifier,
            // picking the first must pick all three.
            var picks = Enumerable.Range(0, 3).Select(i => Spawn<Pickable>("Pickable_Raspberry", 800f + i)).ToArray();
            Input.Hold(KeyCode.LeftControl);
            Me.Interact(picks[0].gameObject, false, false);
            Input.Release(KeyCode.LeftControl);
            Assert.All(picks, p => Assert.True(Zdo(p).GetBool(ZDOVars.s_picked)));
        }

        [Fact]
        public void Portals_StandingPortalTakesThePrefabsList()
        {
            var prefab = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<AdvancedPortal>();
            var portal = Spawn<AdvancedPortal>("portal_wood", 900f);
            // The list is changed after the portal is spawned, so only the frame that follows can
            // bring it to the standing portal.
            prefab.AllowedItems = new System.Collections.Generic.List<string> { "Wood", "Stone" };
            Frame();
            Assert.Equal(new[] { "Wood", "Stone" }, portal.AllowedItems);
            // Puts the prefab back to the single Wood entry that the session gave it.
            prefab.AllowedItems = new System.Collections.Generic.List<string> { "Wood" };
        }

        [Fact]
        public void ForgeGate_RefusesTheUpgradeStationWithTheLine()
        {
            // Waits past the 3 s throttle on the refusal line, which an earlier test may have
            // started, then drains the HUD.
            Wait(3.1f);
            Messages();
            Me.Interact(Spawn<ZNetView>("UpgradeStation", 950f).gameObject, false, false);
            Assert.Equal(new[] { "Center: Odin has sealed this forge. Not yet." }, Messages());
        }

        [Fact]
        public void Clock_ShowsDayTimeAndCountdownUnderTheMinimap()
        {
            Wait(1);
            string text = Minimap.instance.m_smallRoot.transform.Find("ReefClock/Text").GetComponent<TMP_Text>().text;
            // Checks the shape only: day, time, and a countdown to night or dawn in minutes or
            // seconds. RuleTests checks exact values through Compose.
            Assert.Matches(@"^Day \d+ · \d\d:\d\d · (night|dawn) in \d+ (min|s)$", text);
        }

        [Fact]
        public void Adrenaline_CurvesFromTheConfig()
        {
            // Each curve's two key values come from the config; 0.3 is the default drain when
            // empty, as RuleTests' migration test shows.
            Assert.Equal(new[] { 0.3f, 1f }, Me.m_adrenalineDegen.keys.Select(k => k.value));
            Assert.Equal(new[] { 30f, 18f }, Me.m_adrenalineDegenDelay.keys.Select(k => k.value));
        }

        [Fact]
        public void Revive_DownedPlayerRevivedByUse()
        {
            // Respawning first clears any down state left by other tests. 100 damage then leaves
            // the other player down at 1 health instead of dead.
            Astrid.OnSpawned(false);
            Astrid.Damage(new HitData { m_damage = { m_damage = 100f } });
            Assert.True(ReefRevive.IsDown(Astrid));
            Assert.Equal(1f, Astrid.GetHealth());
            Me.m_hovering = Astrid.gameObject;
            Assert.Equal("[Use] Revive Astrid", Astrid.GetHoverText());
            // E is the use key; one frame lets the revive run, bringing health back to a quarter
            // of the maximum.
            Input.Press(KeyCode.E);
            Frame();
            Assert.False(ReefRevive.IsDown(Astrid));
            Assert.Equal(Astrid.GetMaxHealth() / 4f, Astrid.GetHealth());
        }

        [Fact]
        public void Fenrir_PiecesGiveTheirMovement()
        {
            float Move(string item) => ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_movementModifier;
            // The session gives chest and legs 0.02 and helmets nothing, so 0.05 on chest and legs
            // and 0.02 on a helmet show that each piece was set.
            Assert.Equal(0.05f, Move("ArmorFenrirBMChest_TW"));
            Assert.Equal(0.05f, Move("ArmorFenrirCarapaceLegs_TW"));
            Assert.Equal(0.02f, Move("HelmetFenrir_TW"));
        }

        [Fact]
        public void SeedBed_ModifierEmptiesEveryBedInRadius()
        {
            var beds = Enumerable.Range(0, 3).Select(i => Spawn<Germination>("piece_seedbed", 1100f + i)).ToArray();
            // A grow time of 0 makes the 3 seeds of each bed ready at once. One press with the
            // modifier must add 3 + 3 + 3 = 9: the clicked bed through the game, the other two
            // through ReefSeedBed's sweep.
            foreach (var bed in beds) { bed.m_growSeconds = 0f; bed.Plant("CarrotSeeds", 3); }
            int before = Count(Me.GetInventory(), "CarrotSeeds");
            Input.Hold(KeyCode.LeftControl);
            Me.Interact(beds[0].gameObject, false, false);
            Input.Release(KeyCode.LeftControl);
            Assert.Equal(before + 9, Count(Me.GetInventory(), "CarrotSeeds"));
        }

        [Fact]
        public void Compost_DeletedReadsComposted()
        {
            Messages();
            Me.Message(MessageHud.MessageType.Center, "Item Deleted");
            // Only this exact text is rewritten; RuleTests shows that other spellings pass
            // through.
            Assert.Equal(new[] { "Center: Item Composted" }, Messages());
        }

        [Fact]
        public void UpgradeKeep_RaisesUpgradableItemsBelowTheSetting()
        {
            int Levels(string item) => ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality;
            // With the default of 4 levels, SwordIron's 3 is raised to 4 and the buckler's 5 is
            // kept. Stone, with 1 level, is not upgradable and stays at 1.
            Assert.Equal(new[] { 4, 5, 1 }, new[] { Levels("SwordIron"), Levels("ShieldBronzeBuckler"), Levels("Stone") });
        }
    }
}
