using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace ReefClient
{
    // The realm's trash button is the compost: RecyclePlus announces a trashed item as
    // "Item Deleted", which reads as if the realm had destroyed it. One Harmony prefix
    // on Player.Message swaps the text; RecyclePlus's own input handling and behaviour
    // stay untouched. Only the English text is matched.
    internal static class ReefCompost
    {
        internal static ConfigEntry<bool> Enabled;

        private const string Deleted = "Item Deleted";
        private const string Composted = "Item Composted";
        private static bool loggedOnce;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Compost", "Enabled", true, "true = RecyclePlus's \"Item Deleted\" message reads \"Item Composted\" (the realm's trash button is the compost). false = the mod's own text.");
        }

        /// <summary>
        /// The argument types select one overload of Player.Message. If that signature changes,
        /// this patch no longer matches it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Message", new Type[] { typeof(MessageHud.MessageType), typeof(string), typeof(int), typeof(UnityEngine.Sprite), typeof(bool) })]
        internal static class MessagePatch
        {
            // Because msg is passed by ref, the prefix replaces the text before the game's method
            // shows it.
            private static void Prefix(ref string msg)
            {
                try
                {
                    // This is an exact, case-sensitive match. Any other or translated text passes
                    // through unchanged.
                    if (!Enabled.Value || msg != Deleted) return;
                    msg = Composted;
                    if (!loggedOnce) { loggedOnce = true; ReefClientPlugin.Log.LogInfo("compost: \"Item Deleted\" shown as \"Item Composted\""); }
                }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning($"compost: {e.GetType().Name}: {e.Message}"); }
            }
        }
    }
}
