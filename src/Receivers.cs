using UnityEngine;

namespace ReefClient
{
    // Handlers for the server's Reef_* calls. A held environment or wind is put into
    // EnvMan and released again by Tick once its deadline passes.
    internal static class Receivers
    {
        /// <summary>
        /// Deadlines are realtimeSinceStartup seconds; -1 means no hold is running, and Tick only
        /// acts on positive values.
        /// </summary>
        private static float windDeadline = -1f;
        private static float envDeadline = -1f; // held environment's max time; -1 = no limit
        private static string heldEnv = "";     // the environment our hold put into EnvMan

        internal static void OnFavorCount(long sender, int n)
        {
            ReefClientPlugin.Log.LogInfo($"Reef_FavorCount {n} (from {sender})");
            FavorHud.Set(n);
        }

        // An empty name returns the sky to the game's own choice. With a positive
        // MaxEnvMinutes a named environment is held for at most that long.
        internal static void OnSetEnv(long sender, string name)
        {
            // A null name is treated as empty, so it also returns the sky to the game's choice.
            name = name ?? "";
            var em = EnvMan.instance;
            if (em == null) { ReefClientPlugin.Log.LogWarning($"Reef_SetEnv '{name}': no EnvMan"); return; }
            em.m_debugEnv = name;
            // Remembered so Tick clears m_debugEnv only while it still holds the environment set
            // here.
            heldEnv = name;
            float maxMin = ReefClientPlugin.MaxEnvMinutes.Value;
            // Example: MaxEnvMinutes 5 gives a deadline of now + 300 s.
            envDeadline = name.Length > 0 && maxMin > 0f ? Time.realtimeSinceStartup + maxMin * 60f : -1f; // min 0 or an empty name → no limit
            ReefClientPlugin.Log.LogInfo($"Reef_SetEnv '{name}' (from {sender})" + (name.Length == 0 ? " → natural sky" : ""));
        }

        internal static void OnSetWind(long sender, float angle, float intensity, float minutes)
        {
            var em = EnvMan.instance;
            if (em == null) { ReefClientPlugin.Log.LogWarning("Reef_SetWind: no EnvMan"); return; }
            // Zero or negative minutes end the hold at once instead of starting one.
            if (minutes <= 0f) { em.ResetDebugWind(); windDeadline = -1f; ReefClientPlugin.Log.LogInfo($"Reef_SetWind reset (from {sender})"); return; }
            em.SetDebugWind(angle, intensity);
            // Capped at 1440 minutes, one day; 3000 minutes gives now + 86400 s.
            windDeadline = Time.realtimeSinceStartup + Mathf.Min(minutes, 1440f) * 60f;
            ReefClientPlugin.Log.LogInfo($"Reef_SetWind angle={angle} intensity={intensity} for {minutes} min (from {sender})");
        }

        // Releases a wind or sky hold whose deadline has passed.
        internal static void Tick()
        {
            var em = EnvMan.instance; if (em == null) return;
            float now = Time.realtimeSinceStartup;
            if (windDeadline > 0f && now >= windDeadline)
            {
                windDeadline = -1f;
                em.ResetDebugWind();
                ReefClientPlugin.Log.LogInfo("wind hold expired → natural wind");
            }
            if (envDeadline > 0f && now >= envDeadline)
            {
                envDeadline = -1f;
                if (em.m_debugEnv == heldEnv) em.m_debugEnv = ""; // only ours; a later server push may have replaced it
                ReefClientPlugin.Log.LogInfo("sky hold expired (MaxEnvMinutes) → natural sky");
            }
        }
    }
}
