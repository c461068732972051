using System;
using System.Reflection;
using HarmonyLib;

namespace RoguelikeScaling.Patches
{
    /// <summary>
    /// The optional enemy tail: past the enemy pivot, enemy health and power compound on top of the
    /// game's own curve.
    /// </summary>
    internal static class EnemyTail
    {
        // The signatures of Character.GetAIHealth and Character.GetAIPower; the level comes first.
        internal static readonly Type[] HealthParameters =
            { typeof(int), typeof(float), typeof(int), typeof(float), typeof(float), typeof(float), typeof(int), typeof(bool) };

        internal static readonly Type[] PowerParameters =
            { typeof(int), typeof(float), typeof(float), typeof(int), typeof(float), typeof(float), typeof(int), typeof(bool) };

        internal static float Multiplier(int level, float growthPerLevel)
        {
            bool applies = ScalingConfig.Enabled.Value && ScalingConfig.AiTailEnabled.Value
                && (!ScalingConfig.RoguelikeOnly.Value || RunGate.IsRoguelike());
            return applies ? CurveMath.Compound(level, growthPerLevel, ScalingConfig.AiPivotLevel.Value) : 1f;
        }
    }

    [HarmonyPatch]
    internal static class EnemyHealthTailPatch
    {
        private static bool Prepare() => TargetMethod() != null;

        private static MethodBase TargetMethod() => TargetLookup.Find("Character", "GetAIHealth", EnemyTail.HealthParameters);

        private static void Postfix(int __0, ref float __result) =>
            __result *= EnemyTail.Multiplier(__0, ScalingConfig.AiHealthGrowthPerLevel.Value);
    }

    [HarmonyPatch]
    internal static class EnemyPowerTailPatch
    {
        private static bool Prepare() => TargetMethod() != null;

        private static MethodBase TargetMethod() => TargetLookup.Find("Character", "GetAIPower", EnemyTail.PowerParameters);

        private static void Postfix(int __0, ref float __result) =>
            __result *= EnemyTail.Multiplier(__0, ScalingConfig.AiDamageGrowthPerLevel.Value);
    }
}
