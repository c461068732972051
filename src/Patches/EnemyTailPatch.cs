using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RoguelikeScaling.Patches
{
    /// <summary>
    /// The optional enemy tail: past the enemy pivot, enemy health (GetAIHealth) and power
    /// (GetAIPower) compound on top of the game's own curve.
    /// </summary>
    [HarmonyPatch]
    internal static class EnemyTailPatch
    {
        private static bool Prepare() => TargetMethods().Any();

        // The 8-parameter signatures of the two static methods; the level comes first.
        private static IEnumerable<MethodBase> TargetMethods() =>
            new[]
            {
                TargetLookup.Find("Character", "GetAIHealth", typeof(int), typeof(float), typeof(int), typeof(float),
                    typeof(float), typeof(float), typeof(int), typeof(bool)),
                TargetLookup.Find("Character", "GetAIPower", typeof(int), typeof(float), typeof(float), typeof(int),
                    typeof(float), typeof(float), typeof(int), typeof(bool)),
            }.Where(m => m != null);

        private static void Postfix(MethodBase __originalMethod, int __0, ref float __result)
        {
            if (!ScalingConfig.Enabled.Value || !ScalingConfig.AiTailEnabled.Value
                || (ScalingConfig.RoguelikeOnly.Value && !RunGate.IsRoguelike())) return;

            float growth = __originalMethod.Name == "GetAIHealth"
                ? ScalingConfig.AiHealthGrowthPerLevel.Value
                : ScalingConfig.AiDamageGrowthPerLevel.Value;
            __result *= CurveMath.Compound(__0, growth, ScalingConfig.AiPivotLevel.Value);
        }
    }
}
