/*
 * Checks the edges of each feature: the cases where a job must not act, the limits of its
 * settings, and the paths that only log. Like JobTests, it uses the shared session through Load
 * and spawns at x positions from 2000 up. It switches a config entry, a singleton or a Chainloader
 * registry entry only for the lines that need it, keeping the old value in a local and writing it
 * back at the end.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using AdvancedPortals;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SeedBed;
using UnityEngine;
using Xunit;
using static ReefClient.Tests.Game;

namespace ReefClient.Tests
{
    // The rules, branches and error paths that the jobs rest on; each test restores what it set.
    public class RuleTests
    {
        public RuleTests() => Load();

        /// <summary>
        /// 1000 damage, well above the session players' health, so one hit is lethal.
        /// </summary>
        private static readonly HitData Lethal = new HitData { m_damage = { m_damage = 1000f } };

        [Fact]
        public void ServerReceivers_DedicatedServerRegistersNothing()
        {
            // Activating a second ZNet makes it and a new ZRoutedRpc the current instances, so
            // both are saved here and put back at the end.
            ZNet net = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            var go = new GameObject("server");
            go.SetActive(false);
            go.AddComponent<ZNet>().m_isDedicated = true;
            Assert.Contains("dedicated server: ReefClient registers nothing", Log(() => go.SetActive(true)));
            // No receivers were registered for the dedicated instance, so the same call that
            // succeeds on a client returns false.
            Assert.False(ZRoutedRpc.instance.FromServer("Reef_FavorCount", 1));
            Object.Destroy(go);
            ZNet.instance = net;
            ZRoutedRpc.instance = rpc;
        }

        [Fact]
        public void SkyAndWind_HoldClearsOnlyItsOwnSky_NoLimitForEmptyNameOrZeroMinutes_ZeroWindMinutesResetAtOnce()
        {
            ReefClientPlugin.MaxEnvMinutes.Value = 1f;
            ZRoutedRpc.instance.FromServer("Reef_SetEnv", "Misty");
            // Another sky replaces the forced one, and when the 1-minute hold ends at 61 s it must
            // leave Rain in place.
            EnvMan.instance.m_debugEnv = "Rain";
            Wait(61);
            Assert.Equal("Rain", EnvMan.instance.m_debugEnv);
            // An empty name starts no hold, so no expiry is logged in the next 61 s.
            ZRoutedRpc.instance.FromServer("Reef_SetEnv", "");
            Assert.DoesNotContain("sky hold expired", Log(() => Wait(61)));
            // A limit of 0 minutes means no limit: Misty is still there after 61 s.
            ReefClientPlugin.MaxEnvMinutes.Value = 0f;
            ZRoutedRpc.instance.FromServer("Reef_SetEnv", "Misty");
            Wait(61);
            Assert.Equal("Misty", EnvMan.instance.m_debugEnv);
            ZRoutedRpc.instance.FromServer("Reef_SetEnv", "");
            ReefClientPlugin.MaxEnvMinutes.Value = 60f;

            ZRoutedRpc.instance.FromServer("Reef_SetWind", 90f, 0.5f, 10f);
            // Zero minutes ends the 10-minute wind at once, without any frame passing.
            ZRoutedRpc.instance.FromServer("Reef_SetWind", 0f, 0f, 0f);
            Assert.False(EnvMan.instance.m_debugWind);
        }

        [Fact]
        public void ChatCopy_NotForPingsEmptyLinesOnAServerOrWhenOff()
        {
            Sent();
            // Four sends that must not be copied: a ping, an empty line, one sent while this
            // client is marked as server, and one with the copy switched off. Sent is read once at
            // the end.
            Chat.instance.SendText(Talker.Type.Ping, "here");
            Chat.instance.SendText(Talker.Type.Normal, "");
            ZNet.instance.m_isServer = true;
            Chat.instance.SendText(Talker.Type.Normal, "as server");
            ZNet.instance.m_isServer = false;
            ReefClientPlugin.SendChatCopy.Value = false;
            Chat.instance.SendText(Talker.Type.Normal, "off");
            ReefClientPlugin.SendChatCopy.Value = true;
            Assert.DoesNotContain(Sent(), s => s.StartsWith("Reef_Chat"));
        }

        [Fact]
        public void FermenterPull_OtherObjectsKeepTheName()
        {
            var chest = Spawn<ZNetView>("piece_chest_wood", 2800f);
            object got = null;
            // The chest's own handler receives the name unchanged; only fermenters get the other
            // shape.
            chest.Register<string>("RPC_AddItem", (sender, name) => got = name);
            chest.InvokeRPC("RPC_AddItem", "Raspberry");
            Assert.Equal("Raspberry", got);
        }

        [Fact]
        public void Deposit_KeepsUpperRowsEquippedAndSlottedItems_SkipsBusyWardedAndPrivateChests()
        {
            Me.GetInventory().GetAllItems().Clear();
            Me.transform.position = new Vector3(2000f, 0f, 0f);
            Container Chest(float x, string item)
            {
                var c = Spawn<Container>("piece_chest_wood", 2000f + x);
                // Seeding each chest with one item is what makes it a target for that item.
                c.GetInventory().AddItem(item, 1);
                return c;
            }
            var open = Chest(1f, "Wood");
            open.GetInventory().AddItem("SwordIron", 1);
            Chest(2f, "Stone").m_inUse = true;
            Chest(3f, "Honey");
            // A ward of radius 0.5 at 2003 covers only the Honey chest.
            Spawn<PrivateArea>("guard_stone", 2003f).m_radius = 0.5f;
            Chest(4f, "Raspberry").m_privacy = Container.PrivacySetting.Private;
            // Expected outcome: the 5 hotbar Wood, the equipped sword and the 5 Wood with an
            // eaqs_slot entry stay. Stone, Honey and Raspberry find only busy, warded or private
            // chests and stay, and the log reports 3 skipped. Only the 3 Wood in row 3 go, so the
            // open chest has 1 + 3 = 4 Wood and the player keeps 5 + 5 = 10.
            Give("Wood", 5, 1);
            Give("SwordIron", 1, 3).m_equipped = true;
            Give("Wood", 5, 4).m_customData["eaqs_slot"] = "1";
            foreach (string item in new[] { "Stone", "Honey", "Raspberry" }) Give(item, 2, 3);
            Give("Wood", 3, 3);
            string log = Log(RunDeposit);
            Assert.Equal(new[] { 4, 1 }, new[] { Count(open.GetInventory(), "Wood"), Count(open.GetInventory(), "SwordIron") });
            Assert.Equal(new[] { 10, 1, 2, 2, 2 }, new[] { "Wood", "SwordIron", "Stone", "Honey", "Raspberry" }.Select(n => Count(Me.GetInventory(), n)));
            Assert.Contains("3 skipped", log);
        }

        [Fact]
        public void Deposit_FullChestOverflowsToTheNext_AnyChestTakesTheRest()
        {
            Me.GetInventory().GetAllItems().Clear();
            Me.transform.position = new Vector3(2100f, 0f, 0f);
            // Wood stacks hold 50, so the near chest's 48 takes 2 and the other 8 go to the far
            // chest, 1 + 8 = 9. No chest holds Honey, so its 3 stay with the player.
            var near = Spawn<Container>("piece_chest_wood", 2101f);
            near.GetInventory().AddItem("Stone", 450);
            near.GetInventory().AddItem("Wood", 48);
            var far = Spawn<Container>("piece_chest_wood", 2105f);
            far.GetInventory().AddItem("Wood", 1);
            Give("Wood", 10, 3);
            Give("Honey", 3, 3);
            RunDeposit();
            Assert.Equal(new[] { 50, 9, 3 }, new[] { Count(near.GetInventory(), "Wood"), Count(far.GetInventory(), "Wood"), Count(Me.GetInventory(), "Honey") });
            // With AnyChest on, the Honey goes to a chest that has no Honey, here the far one.
            Deposit.AnyChest.Value = true;
            RunDeposit();
            Deposit.AnyChest.Value = false;
            Assert.Equal(3, Count(far.GetInventory(), "Honey"));
        }

        [Fact]
        public void FoodCurve_FreshFood_ExponentClampedToRange_VanillaWhenDisabled()
        {
            float HealthAfter(float seconds)
            {
                // Eats one Raspberry on an empty food list, waits, and reads max health.
                Me.GetFoods().Clear();
                Me.EatFood(ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData.Clone());
                Wait(seconds);
                Me.GetFoods().Clear();
                return Me.GetMaxHealth();
            }
            // Fresh food gives its full 7: 25 + 7 = 32.
            Assert.Equal(32f, HealthAfter(0.1f), 2);
            // 0.01 lies below the exponent's range and is used as 0.1. After 300 s that keeps 1 −
            // 0.5^0.1 ≈ 0.067 of the 7, about 25.47.
            ReefFood.HealthExponent.Value = 0.01f;
            Assert.Equal(25f + 7f * (1f - Mathf.Pow(0.5f, 0.1f)), HealthAfter(300f), 2);
            ReefFood.HealthExponent.Value = 8f;
            // Disabled, health falls linearly: half burned gives 25 + 3.5 = 28.5.
            ReefFood.Enabled.Value = false;
            Assert.Equal(28.5f, HealthAfter(300f), 2);
            ReefFood.Enabled.Value = true;
        }

        [Fact]
        public void Torches_OtherFireplacesBurn_TorchesBurnWhenDisabled()
        {
            var camp = Spawn<Fireplace>("fire_pit", 2500f);
            Wait(30);
            // A fire pit is not a torch and loses fuel as usual.
            Assert.Equal(1f, Zdo(camp).GetFloat(ZDOVars.s_fuel), 1);
            ReefTorches.Enabled.Value = false;
            // This torch waits out its 30 s with the feature off, so it burns as well.
            var torch = Spawn<Fireplace>("piece_groundtorch_wood", 2501f);
            Wait(30);
            ReefTorches.Enabled.Value = true;
            Assert.Equal(0.5f, Zdo(torch).GetFloat(ZDOVars.s_fuel), 1);
        }

        [Fact]
        public void Stumps_OnlyStumps_OnlyAxeOrPickaxeHits()
        {
            var rock = Spawn<Destructible>("Rock_3", 2600f);
            // A chop on a rock, which is not a stump, does normal damage: 50 → 49.
            rock.Damage(new HitData { m_damage = { m_chop = 1f } });
            Assert.Equal(49f, Zdo(rock).GetFloat(ZDOVars.s_health));
            var stump = Spawn<Destructible>("Beech_Stub", 2601f);
            // A hit with neither chop nor pickaxe damage only takes 1 from the stump: 40 → 39.
            stump.Damage(new HitData { m_damage = { m_damage = 1f } });
            Assert.Equal(39f, Zdo(stump).GetFloat(ZDOVars.s_health));
            // A pickaxe hit breaks the stump at once.
            stump.Damage(new HitData { m_damage = { m_pickaxe = 1f } });
            Assert.True(stump == null);
        }

        [Fact]
        public void Farming_PlantEasilyAbsent_WithoutModActive_AlreadyOff()
        {
            FieldInfo done = typeof(ReefFarming).GetField("done", BindingFlags.NonPublic | BindingFlags.Static);
            string Tick()
            {
                // Clears the private done flag so TickOnce runs its check again, and returns what
                // that check logged.
                done.SetValue(null, false);
                return Log(ReefFarming.TickOnce);
            }
            var plantEasily = Chainloader.PluginInfos["advize.PlantEasily"];
            // The farming job has already switched PlantEasily off, so this pass only reports it.
            Assert.Contains("PlantEasily already off", Tick());
            // SeedBed's plug-in, placed under PlantEasily's key, has no [General] ModActive entry.
            Chainloader.PluginInfos["advize.PlantEasily"] = Chainloader.PluginInfos["blacks7ar.SeedBed"];
            Assert.Contains("PlantEasily has no [General] ModActive", Tick());
            Chainloader.PluginInfos.Remove("advize.PlantEasily");
            Assert.Contains("PlantEasily not installed", Tick());
            Chainloader.PluginInfos["advize.PlantEasily"] = plantEasily;
        }

        [Fact]
        public void BulkHarvest_NoModifier_Hold_SameKindOnly_MaxPerHarvest_EmptyHive()
        {
            bool Picked(Pickable p) => Zdo(p).GetBool(ZDOVars.s_picked);
            Pickable[] Field(float x) => new[] { Spawn<Pickable>("Pickable_Raspberry", x), Spawn<Pickable>("Pickable_Raspberry", x + 1f), Spawn<Pickable>("Pickable_Stone", x + 2f) };
            // Without the modifier, only the clicked bush is picked.
            var alone = Field(2200f);
            Me.Interact(alone[0].gameObject, false, false);
            // LeftControl stays held from here through the hive case.
            Input.Hold(KeyCode.LeftControl);
            var held = Field(2210f);
            // With hold set to true, a held interaction does not sweep.
            Me.Interact(held[0].gameObject, true, false);
            // With SameKindOnly on, the second raspberry is picked but the stone pickable is not.
            ReefHarvest.SameKindOnly.Value = true;
            var sameKind = Field(2220f);
            Me.Interact(sameKind[0].gameObject, false, false);
            ReefHarvest.SameKindOnly.Value = false;
            // A cap of 1 adds one bush to the clicked one, 2 picked in all.
            ReefHarvest.MaxPerHarvest.Value = 1;
            var capped = Field(2230f);
            Me.Interact(capped[0].gameObject, false, false);
            ReefHarvest.MaxPerHarvest.Value = 50;
            // The hive at level 2 is emptied and logged as the one extra; the empty hive is not
            // counted.
            var hives = new[] { Spawn<Beehive>("Beehive", 2240f), Spawn<Beehive>("Beehive", 2241f) };
            Zdo(hives[1]).Set(ZDOVars.s_level, 2);
            string log = Log(() => Me.Interact(Spawn<Pickable>("Pickable_Raspberry", 2240.5f).gameObject, false, false));
            Input.Release(KeyCode.LeftControl);
            Assert.Equal(new[] { false, false }, alone.Skip(1).Select(Picked));
            Assert.Equal(new[] { false, false }, held.Skip(1).Select(Picked));
            Assert.Equal(new[] { true, true, false }, sameKind.Select(Picked));
            Assert.Equal(2, capped.Count(Picked));
            Assert.Contains("+ 1 more", log);
            Assert.Equal(0, hives[1].GetHoneyLevel());
        }

        [Fact]
        public void Portals_AlignedPortalUntouched_AllowEverythingCopied()
        {
            var prefab = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<AdvancedPortal>();
            var portal = Spawn<AdvancedPortal>("portal_wood", 2300f);
            // When the lists already match, the next frame must keep the same list object rather
            // than put in a new one.
            var list = portal.AllowedItems;
            Frame();
            Assert.Same(list, portal.AllowedItems);
            // AllowEverything comes over from the prefab as well.
            prefab.AllowEverything = true;
            Frame();
            prefab.AllowEverything = false;
            Assert.True(portal.AllowEverything);
        }

        [Fact]
        public void ForgeGate_LineThrottled_PrefabsListWithSpacesAndChanges()
        {
            var forge = Spawn<ZNetView>("UpgradeStation", 2400f).gameObject;
            Wait(3.1f);
            Messages();
            // Two presses at once give one line; after another 3.1 s the next press shows the line
            // again.
            Me.Interact(forge, false, false);
            Me.Interact(forge, false, false);
            Assert.Single(Messages());
            Wait(3.1f);
            Me.Interact(forge, false, false);
            Assert.Single(Messages());
            // Entries are split on commas and trimmed, so the spaced name still seals the station;
            // a list without that name leaves it unsealed.
            ReefForgeGate.Prefabs.Value = " Portal , UpgradeStation ";
            Assert.True(ReefForgeGate.IsSealed(forge));
            ReefForgeGate.Prefabs.Value = "Portal";
            Assert.False(ReefForgeGate.IsSealed(forge));
            ReefForgeGate.Prefabs.Value = "UpgradeStation";
        }

        [Fact]
        public void Clock_CountsDownToNightAndToDawnOnBothSidesOfMidnight()
        {
            // Saves the session's net time, which At overwrites.
            double was = ZNet.instance.m_netTime;
            string At(double t)
            {
                ZNet.instance.m_netTime = t;
                return ReefClock.Compose();
            }
            // Days are whole 1800 s spans of net time, and the remainder gives the hour: 1528.5 of
            // 1800 s is 0.849 of a day, 20.38 h, shown as 20:22 on Day 1. The third case, 90.5 s
            // past midnight on Day 3, counts down to that same morning's dawn.
            Assert.Equal("Day 1 · 20:22 · night in 2 s", At(1800 + 1528.5));
            Assert.Equal("Day 2 · 21:36 · dawn in 8 min", At(3600 + 1620.5));
            Assert.Equal("Day 3 · 01:12 · dawn in 3 min", At(5400 + 90.5));
            ZNet.instance.m_netTime = was;
        }

        [Fact]
        public void Adrenaline_Version1MigratedToDefaults_Version2Kept()
        {
            string path = Path.GetTempFileName();
            float DrainAfterBind(int version)
            {
                // Writes an [Adrenaline] section with a drain of 5 and the given ConfigVersion,
                // binds a fresh ConfigFile on it, and reads the drain back.
                File.WriteAllLines(path, new[] { "[Adrenaline]", "DrainPerSecondWhenEmpty = 5", "ConfigVersion = " + version });
                ReefAdrenaline.Bind(new ConfigFile(path, true));
                return ReefAdrenaline.DrainEmpty.Value;
            }
            // Version 1 drops the 5 for the 0.3 default and rewrites the version as 2; version 2
            // keeps the 5.
            Assert.Equal(0.3f, DrainAfterBind(1));
            Assert.Contains("ConfigVersion = 2", File.ReadAllText(path));
            Assert.Equal(5f, DrainAfterBind(2));
            // Binding again to the plug-in's own config points the entries back at it.
            ReefAdrenaline.Bind(Chainloader.PluginInfos[ReefClientPlugin.GUID].Instance.Config);
            File.Delete(path);
        }

        [Fact]
        public void Fenrir_MissingPieceCounted()
        {
            ObjectDB Inactive()
            {
                // The object is inactive, so the ObjectDB is not woken when it is added.
                var go = new GameObject("db");
                go.SetActive(false);
                return go.AddComponent<ObjectDB>();
            }
            ObjectDB source = Inactive();
            // The source's item list lacks HelmetFenrirBM_TW, which the copy must log as not
            // found.
            source.m_items = ObjectDB.instance.m_items.Where(i => i.name != "HelmetFenrirBM_TW").ToList();
            Assert.Contains("0 piece(s) set (chest/legs +5 %, helmet +2 % movement), 1 not found", Log(() => Inactive().CopyOtherDB(source)));
        }

        [Fact]
        public void Revive_BleedsOut_SecondLethalHitKills_PowerRefusedWhileDown_SpawnStandsUp()
        {
            // With 5 s of downed time, a player left down bleeds out by 5.5 s and is then dead and
            // no longer down.
            ReefRevive.DownedSeconds.Value = 5f;
            Astrid.OnSpawned(false);
            Astrid.Damage(Lethal);
            Wait(5.5f);
            Assert.True(Astrid.m_dead);
            Assert.False(ReefRevive.IsDown(Astrid));
            Astrid.OnSpawned(false);
            Astrid.Damage(Lethal);
            // A second lethal hit while down kills at once.
            Astrid.Damage(Lethal);
            Assert.True(Astrid.m_dead);
            Astrid.OnSpawned(false);
            Messages();
            // A downed player cannot start a guardian power; respawning stands them up again.
            Me.Damage(Lethal);
            Assert.False(Me.StartGuardianPower());
            Assert.Contains("Center: You can't call on your power while down", Messages());
            Me.OnSpawned(false);
            Assert.False(ReefRevive.IsDown(Me));
            ReefRevive.DownedSeconds.Value = 30f;
        }

        [Fact]
        public void SeedBed_OneBedWithoutModifier_NothingPatchedWhenAbsent()
        {
            var beds = Enumerable.Range(0, 3).Select(i => Spawn<Germination>("piece_seedbed", 2700f + i)).ToArray();
            foreach (var bed in beds) { bed.m_growSeconds = 0f; bed.Plant("CarrotSeeds", 3); }
            // Without the modifier, only the clicked bed gives its seeds: 0, 3, 3.
            Me.Interact(beds[0].gameObject, false, false);
            Assert.Equal(new[] { 0, 3, 3 }, beds.Select(b => b.GrownSeeds()));
            var seedBed = Chainloader.PluginInfos["blacks7ar.SeedBed"];
            // With SeedBed missing from the plug-in list, Patch logs and returns before it looks
            // up the bed type.
            Chainloader.PluginInfos.Remove("blacks7ar.SeedBed");
            Assert.Contains("SeedBed not installed, nothing to patch", Log(() => ReefSeedBed.Patch(new Harmony("test"))));
            Chainloader.PluginInfos["blacks7ar.SeedBed"] = seedBed;
        }

        [Fact]
        public void Compost_OnlyTheExactEnglishText()
        {
            Messages();
            // Another case and another language pass through unchanged, and with the feature off
            // the exact text does too.
            Me.Message(MessageHud.MessageType.Center, "Item deleted");
            Me.Message(MessageHud.MessageType.Center, "Objet supprimé");
            ReefCompost.Enabled.Value = false;
            Me.Message(MessageHud.MessageType.Center, "Item Deleted");
            ReefCompost.Enabled.Value = true;
            Assert.Equal(new[] { "Center: Item deleted", "Center: Objet supprimé", "Center: Item Deleted" }, Messages());
        }
    }
}
