using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace RoguelikeScaling.Patches
{
    /// <summary>
    /// Scales the five ScaledAttributes of a player character by the level curve, each with its own
    /// weight on the master rate. Everything the game reads through GetAttributeValue, the stat
    /// properties and the indexer included, gets the scaled value.
    /// </summary>
    [HarmonyPatch]
    internal static class AttributeScalingPatch
    {
        // Per scaled attribute: how often it came through, how often it was scaled, the last multiplier.
        private static readonly Dictionary<string, int> Seen = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> Scaled = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> Last = new Dictionary<string, float>();

        private static bool Prepare() => TargetMethod() != null;

        private static MethodBase TargetMethod() => TargetLookup.Find("Character", "GetAttributeValue", typeof(string));

        private static void Postfix(Character __instance, string attributeID, ref float __result)
        {
            if (Weight(attributeID) == null) return;

            Seen[attributeID] = Seen.TryGetValue(attributeID, out int seen) ? seen + 1 : 1;
            if (!RunGate.ShouldScale(__instance)) return;

            float multiplier = Multiplier(__instance, attributeID);
            Scaled[attributeID] = Scaled.TryGetValue(attributeID, out int scaled) ? scaled + 1 : 1;
            Last[attributeID] = multiplier;
            __result *= multiplier;
        }

        /// <summary>
        /// The multiplier this patch applies to the attribute of that character; 1 where it applies none.
        /// </summary>
        internal static float Multiplier(Character character, string attributeID)
        {
            ConfigEntry<float> weight = Weight(attributeID);
            if (weight == null || !RunGate.ShouldScale(character)) return 1f;

            return CurveMath.Weighted(ScalingConfig.GrowthPerLevel.Value, weight.Value, ScaleLevel.For(character),
                ScalingConfig.PivotLevel.Value);
        }

        private static ConfigEntry<float> Weight(string attributeID)
        {
            switch (attributeID)
            {
                case "MaxHealth": return ScalingConfig.HealthWeight;
                case "MaxMana": return ScalingConfig.ManaWeight;
                case "Armor":
                case "MagicArmor": return ScalingConfig.ArmorWeight;
                case "AbilityPower": return ScalingConfig.AbilityPowerWeight;
                default: return null;
            }
        }

        /// <summary>
        /// Logs, per scaled attribute, how often it was scaled and the last multiplier, and warns for
        /// one the game never asked for, which means its attribute ID no longer matches.
        /// </summary>
        internal static void Audit()
        {
            foreach (string id in ScalingConfig.ScaledAttributes)
            {
                if (!Seen.TryGetValue(id, out int seen))
                {
                    RoguelikeScalingPlugin.Logger.LogWarning($"Audit: {id} was never read through GetAttributeValue, so it is not scaled.");
                    continue;
                }

                Scaled.TryGetValue(id, out int scaled);
                Last.TryGetValue(id, out float last);
                RoguelikeScalingPlugin.Logger.LogInfo($"Audit: {id} read {seen}x, scaled {scaled}x, last multiplier x{last:F3}.");
            }
        }
    }
}
