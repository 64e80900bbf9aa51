/*
 * BepInEx entry point for the client plugin. Awake binds the HUD, weather and chat settings, asks
 * each feature class to bind its own settings, and applies Harmony patches one class at a time.
 * Update drives the per-frame ticks, and OnDestroy removes the patches. In the same file, one
 * patch registers the incoming server RPC handlers when a non-dedicated ZNet starts, and another
 * forwards typed chat to the server.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;

namespace ReefClient
{
    /// <summary>
    /// The soft dependency makes BepInEx load SeedBed first when it is installed, while this plugin
    /// still loads without it.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("blacks7ar.SeedBed", BepInDependency.DependencyFlags.SoftDependency)]
    public class ReefClientPlugin : BaseUnityPlugin
    {
        public const string GUID = "reef.client";
        public const string NAME = "Reef Client";
        public const string VERSION = "0.6.6";

        public const string BUILD = "reef";

        internal static ManualLogSource Log;
        internal static ConfigEntry<float> HudX;          // px from the small minimap's bottom-centre; right of centre counts up
        internal static ConfigEntry<float> HudY;          // px below the small minimap's bottom edge; more negative counts down
        internal static ConfigEntry<float> HudSize;      // px, icon height
        internal static ConfigEntry<bool> HiddenUntilFirstFavor; // true: nothing is drawn until Reef_FavorCount has arrived this session
        internal static ConfigEntry<float> MaxEnvMinutes; // safety timeout for a forced env, minutes
        internal static ConfigEntry<bool> SendChatCopy;           // typed chat also goes to the server

        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            HudX = Config.Bind("Favors", "HudX", 0f,
                "Horizontal offset (px) of the favor counter from the bottom-centre of the small minimap.");
            HudY = Config.Bind("Favors", "HudY", -6f,
                "Vertical offset (px) of the favor counter from the bottom edge of the small minimap (negative = below).");
            HudSize = Config.Bind("Favors", "HudSize", 28f, "Icon height in px; the number scales with it.");
            HiddenUntilFirstFavor = Config.Bind("Favors", "HiddenUntilFirstFavor", true,
                "true = nothing is drawn until the server has sent a favor count at least once this game session.");
            MaxEnvMinutes = Config.Bind("Weather", "MaxEnvMinutes", 60f,
                "Safety: a forced sky (Reef_SetEnv) clears itself after this many real minutes even if the server never sends the reset. 0 = never.");
            SendChatCopy = Config.Bind("Chat", "SendCopyToServer", true,
                "Send a copy of every chat line you type to the server (Reef_Chat) so the director hears you even when you play alone. Chat is never READ by this plugin.");
            Deposit.Bind(Config);
            ReefFood.Bind(Config);
            ReefTorches.Bind(Config);
            ReefStumps.Bind(Config);
            ReefFarming.Bind(Config);
            ReefHarvest.Bind(Config);
            ReefPortals.Bind(Config);
            ReefForgeGate.Bind(Config);
            ReefClock.Bind(Config);
            ReefAdrenaline.Bind(Config);
            ReefRevive.Bind(Config);
            ReefFenrir.Bind(Config);
            ReefSeedBed.Bind(Config);
            ReefCompost.Bind(Config);
            ReefUpgradeKeep.Bind(Config);

            // PatchAll(Type) applies only the patches declared in the given class, so a new patch
            // class takes effect only once it is added to this list; ReefSeedBed applies its
            // patches through its own Patch call.
            harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(ZNetAwakePatch));
            harmony.PatchAll(typeof(ChatSendPatch));
            harmony.PatchAll(typeof(FermenterPull));
            harmony.PatchAll(typeof(ReefFood.GetTotalFoodValuePatch));
            harmony.PatchAll(typeof(ReefTorches.UpdateFireplacePatch));
            harmony.PatchAll(typeof(ReefStumps.DamagePatch));
            harmony.PatchAll(typeof(ReefStumps.DropPatch));
            harmony.PatchAll(typeof(ReefHarvest.InteractPatch));
            harmony.PatchAll(typeof(ReefPortals.UpdatePortalPatch));
            harmony.PatchAll(typeof(ReefForgeGate.InteractPatch));
            harmony.PatchAll(typeof(ReefAdrenaline.AwakePatch));
            harmony.PatchAll(typeof(ReefRevive.OnDeathPatch));
            harmony.PatchAll(typeof(ReefRevive.AwakeRegisterPatch));
            harmony.PatchAll(typeof(ReefRevive.HoverTextPatch));
            harmony.PatchAll(typeof(ReefRevive.GuardianPowerPatch));
            harmony.PatchAll(typeof(ReefRevive.OnSpawnedPatch));
            harmony.PatchAll(typeof(ReefFenrir.ObjectDBAwakePatch));
            harmony.PatchAll(typeof(ReefFenrir.ObjectDBCopyPatch));
            harmony.PatchAll(typeof(ReefFenrir.OnSpawnedPatch));
            harmony.PatchAll(typeof(ReefCompost.MessagePatch));
            harmony.PatchAll(typeof(ReefUpgradeKeep.ObjectDBAwakePatch));
            harmony.PatchAll(typeof(ReefUpgradeKeep.ObjectDBCopyPatch));
            harmony.PatchAll(typeof(ReefUpgradeKeep.OnSpawnedPatch));
            ReefSeedBed.Patch(harmony);

            Log.LogInfo(NAME + " " + VERSION + " loaded (build: " + BUILD + ")");
        }

        private void OnDestroy()
        {
            // UnpatchSelf removes only the patches applied under this plugin's Harmony id.
            harmony?.UnpatchSelf();
        }

        private void Update()
        {
            ReefFarming.TickOnce();
            Receivers.Tick();
            FavorHud.Tick();
            ReefClock.Tick();
            ReefRevive.Tick();
            Deposit.Tick();
        }
    }

    /// <summary>ZNet.Awake is the reliable "session up" hook — by then ZRoutedRpc.instance exists.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetAwakePatch
    {
        private static void Postfix(ZNet __instance)
        {
            try
            {
                // A dedicated server draws no HUD and applies no env: nothing to register there.
                if (__instance.IsDedicated())
                {
                    ReefClientPlugin.Log.LogInfo("dedicated server: ReefClient registers nothing");
                    return;
                }
                // This runs each time ZNet.Awake runs, so the handlers are registered again for
                // every new session.
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null)
                {
                    ReefClientPlugin.Log.LogWarning("ZRoutedRpc.instance is null after ZNet.Awake — receivers not registered");
                    return;
                }
                // The generic argument types must match what the server sends for each name, since
                // the handler reads its arguments in those types.
                rpc.Register<int>("Reef_FavorCount", Receivers.OnFavorCount);
                rpc.Register<string>("Reef_SetEnv", Receivers.OnSetEnv);
                rpc.Register<float, float, float>("Reef_SetWind", Receivers.OnSetWind);
                ReefClientPlugin.Log.LogInfo("receivers registered: Reef_FavorCount, Reef_SetEnv, Reef_SetWind");
            }
            catch (Exception e)
            {
                ReefClientPlugin.Log.LogWarning("register: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }

    /// <summary>Copies every chat line the player types (pings excluded) to the server as Reef_Chat.</summary>
    [HarmonyPatch(typeof(Chat), "SendText", new Type[] { typeof(Talker.Type), typeof(string) })]
    internal static class ChatSendPatch
    {
        private static void Postfix(Talker.Type type, string text)
        {
            try
            {
                if (!ReefClientPlugin.SendChatCopy.Value)
                {
                    return;
                }
                // Pings and empty lines are skipped, so only real typed text is copied.
                if (type == Talker.Type.Ping || string.IsNullOrEmpty(text))
                {
                    return;
                }
                ZNet net = ZNet.instance;
                // Nothing is sent when this process is itself the server, or while no network
                // session is up.
                if (net == null || net.IsServer() || ZRoutedRpc.instance == null)
                {
                    return;
                }
                // The Talker.Type is sent as an int alongside the text.
                ZRoutedRpc.instance.InvokeRoutedRPC("Reef_Chat", new object[] { (int)type, text });
            }
            catch (Exception e)
            {
                ReefClientPlugin.Log.LogWarning("Reef_Chat: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
