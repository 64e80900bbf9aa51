using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReefClient
{
    // Food decay: Reef replaces the game's total food value with one parametric curve
    // for health, stamina and eitr alike:
    //
    //     eaten  x = 1 - timeLeft / burnTime     (0 just eaten, 1 fully consumed)
    //     value    = (1 - x^e) * base
    //
    // The value starts at the food's full base and reaches zero at the end of the burn;
    // e is one exponent per kind, default 8. With Enabled off, or on an error, the
    // game's own sum is used.
    internal static class ReefFood
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> HealthExponent;
        internal static ConfigEntry<float> StaminaExponent;
        internal static ConfigEntry<float> EitrExponent;

        /// <summary>
        /// The exponent is clamped to 0.1–100 before use.
        /// </summary>
        private const float MinExponent = 0.1f, MaxExponent = 100f;

        // Help text shared by the three exponent settings.
        private const string ExponentHelp =
            "Exponent 'e' in the food curve 'value = (1 - x^e) * base', x = fraction of the " +
            "buff already elapsed. Higher = full longer then a sharper drop; 1 = linear; " +
            "below 1 = fast at first, then slower. Range 0.1 - 100.";

        // Throttle for the proof log line.
        private static int lastFoodCount = -1;
        private static float nextProofAt;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Food", "Enabled", true, "true = The Reef's food curve (absorbed from Sated). false = vanilla decay. Takes effect immediately.");
            HealthExponent = config.Bind("Food", "HealthCurveExponent", 8f, "Added health. " + ExponentHelp);
            StaminaExponent = config.Bind("Food", "StaminaCurveExponent", 8f, "Added stamina. " + ExponentHelp);
            EitrExponent = config.Bind("Food", "EitrCurveExponent", 8f, "Added eitr. " + ExponentHelp);
        }

        // Logs the curve's result next to the vanilla health when the food count changes,
        // or every 300 s while it stays the same.
        private static void Proof(List<Player.Food> foods, float hp, float vanillaHp)
        {
            float now = Time.realtimeSinceStartup;
            if (foods.Count == lastFoodCount && now < nextProofAt) return;
            // Set before the empty check, so an empty food list is throttled as well.
            lastFoodCount = foods.Count; nextProofAt = now + 300f;
            if (foods.Count == 0) return;
            var parts = new List<string>();
            foreach (var food in foods)
            {
                if (food == null || food.m_item == null || food.m_item.m_shared == null) continue;
                var sh = food.m_item.m_shared;
                parts.Add($"{food.m_name} {Mathf.RoundToInt(Elapsed(food, sh) * 100f)}% eaten");
            }
            ReefClientPlugin.Log.LogInfo($"food curve: max hp {Mathf.RoundToInt(hp)} (vanilla would be {Mathf.RoundToInt(vanillaHp)}) — {string.Join(", ", parts.ToArray())}");
        }

        // Elapsed fraction x of one food's burn, clamped: 0.0 for a
        // fresh food, 0.5 halfway through, 1.0 for food that is gone.
        private static float Elapsed(Player.Food food, ItemDrop.ItemData.SharedData shared)
        {
            float burn = shared.m_foodBurnTime;
            // A burn time of zero or less counts as fresh (x = 0, full value), which also avoids
            // dividing by zero.
            if (burn <= 0f) return 0f;
            // Example: 600 s left of an 1800 s burn gives x = 1 − 0.333 = 0.667.
            return Mathf.Clamp01(1f - food.m_time / burn);
        }

        private static float Curve(float elapsed, ConfigEntry<float> exponent)
        {
            float e = Mathf.Clamp(exponent.Value, MinExponent, MaxExponent);
            return 1f - Mathf.Pow(elapsed, e);
        }

        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        internal static class GetTotalFoodValuePatch
        {
            private static bool Prefix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                // Cleared first, so returning true hands the game's method a zero start and no
                // partial sums.
                hp = 0f; stamina = 0f; eitr = 0f;
                if (ReefFood.Enabled == null || !ReefFood.Enabled.Value) return true;   // disabled = vanilla

                try
                {
                    // Health and stamina start from the player's base values. Eitr has no base
                    // here and starts at 0.
                    hp = __instance.m_baseHP;
                    stamina = __instance.m_baseStamina;
                    float vanillaHp = hp;
                    var foods = __instance.GetFoods();
                    if (foods != null)
                    {
                        foreach (var food in foods)
                        {
                            if (food == null || food.m_item == null || food.m_item.m_shared == null) continue;
                            var sh = food.m_item.m_shared;
                            float elapsed = ReefFood.Elapsed(food, sh);
                            // Example with e = 8: halfway through (x = 0.5) keeps 0.5^8 ≈ 0.004
                            // off, so 60 base gives about 59.8. At x = 0.9, 0.9^8 ≈ 0.43, leaving
                            // about 34.
                            hp += ReefFood.Curve(elapsed, ReefFood.HealthExponent) * sh.m_food;
                            stamina += ReefFood.Curve(elapsed, ReefFood.StaminaExponent) * sh.m_foodStamina;
                            eitr += ReefFood.Curve(elapsed, ReefFood.EitrExponent) * sh.m_foodEitr;
                            // vanillaHp adds the game's own per-food health and is used only for
                            // the comparison in the log.
                            vanillaHp += food.m_health;
                        }
                        ReefFood.Proof(foods, hp, vanillaHp);
                    }
                    // Skips the game's method, so these sums are the result.
                    return false;
                }
                catch (Exception e)
                {
                    ReefClientPlugin.Log.LogWarning($"food curve: {e.GetType().Name}: {e.Message} — vanilla value used");
                    // Partial sums are discarded, and the game's method computes all three values.
                    hp = 0f; stamina = 0f; eitr = 0f;
                    return true;
                }
            }
        }
    }
}
