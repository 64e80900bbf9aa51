/*
 * A Harmony prefix on ZNetView.InvokeRPC(string, object[]) that watches for RPC_AddItem calls on
 * objects carrying a Fermenter component whose first argument is a string. It replaces the
 * argument array before the original method runs, so the outgoing call carries an int hash and a
 * bool instead of the name.
 */
using System;
using HarmonyLib;

namespace ReefClient
{
    /// <summary>Rewrites an RPC_AddItem sent to a fermenter with the item's name into the 1.0
    /// shape: the name's stable hash plus the cheated flag.</summary>
    [HarmonyPatch(typeof(ZNetView), "InvokeRPC", new Type[] { typeof(string), typeof(object[]) })]
    internal static class FermenterPull
    {
        private static int fixedCount;

        private static void Prefix(ZNetView __instance, string method, ref object[] parameters)
        {
            try
            {
                // Any other RPC, and any call with no arguments, passes through unchanged.
                if (method != "RPC_AddItem" || parameters == null || parameters.Length == 0)
                {
                    return;
                }
                // A call whose first argument is already something other than a string is left
                // untouched, so an already-converted call is not rewritten twice.
                string name = parameters[0] as string;
                if (name == null)
                {
                    return;
                }
                if (__instance == null || __instance.GetComponent<Fermenter>() == null)
                {
                    return;
                }
                // The flag is false when a second argument is missing or is not a bool.
                bool cheated = parameters.Length > 1 && parameters[1] is bool && (bool)parameters[1];
                // Because parameters is passed by ref, assigning a new array here changes what the
                // original InvokeRPC sends.
                parameters = new object[] { name.GetStableHashCode(), cheated };
                fixedCount++;
                // Logging is throttled to the first three rewrites, then every 50th (50, 100, 150,
                // ...).
                if (fixedCount <= 3 || fixedCount % 50 == 0)
                {
                    ReefClientPlugin.Log.LogInfo("fermenter pull: RPC_AddItem(" + name + ") rewritten to the 1.0 shape (hash + cheated) [" + fixedCount + "]");
                }
            }
            catch (Exception e)
            {
                ReefClientPlugin.Log.LogWarning("fermenter pull: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
