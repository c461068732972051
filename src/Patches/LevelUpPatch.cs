/*
 * Wraps the game's level check. The prefix stores the level before the check in __state, and the
 * postfix compares it with the level after. Only a real gain leads to bonus points for a scaled
 * character, and only when LogLevelUps is set does it write two calibration lines to the log.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace RoguelikeScaling.Patches
{
    /// <summary>
    /// On a level-up: BonusStatPointsPerLevel more unspent points for each level a scaled character
    /// gains past the pivot, and, with LogLevelUps, the calibration table in the log.
    /// </summary>
    [HarmonyPatch]
    internal static class LevelUpPatch
    {
        private static bool Prepare() => TargetMethod() != null;

        private static MethodBase TargetMethod() => TargetLookup.Find("Character", "CheckNewLevel");

        private static void Prefix(Character __instance, out int __state) => __state = __instance.Level;

        private static void Postfix(Character __instance, int __state)
        {
            int level = __instance.Level;
            if (level <= __state) return;

            // Only levels above both the old level and the pivot count. With pivot 10, going from
            // 8 to 12 gives 12 - max(8, 10) = 2, and going from 12 to 13 gives 1.
            int pastPivot = level - Math.Max(__state, ScalingConfig.PivotLevel.Value);
            if (pastPivot > 0 && RunGate.ShouldScale(__instance))
            {
                __instance.UnspentStatPoints += pastPivot * ScalingConfig.BonusStatPointsPerLevel.Value;
            }

            if (!ScalingConfig.LogLevelUps.Value) return;

            // The xAttr column is the unweighted curve at the character's scale level. The stat
            // columns are read through the scaled getters.
            float curve = CurveMath.Compound(ScaleLevel.For(__instance), ScalingConfig.GrowthPerLevel.Value,
                ScalingConfig.PivotLevel.Value);
            RoguelikeScalingPlugin.Logger.LogInfo("Level-up calibration:  lvl   xAttr  MaxHealth  MaxMana  AbilityPower  Armor  WeaponDamage");
            RoguelikeScalingPlugin.Logger.LogInfo(
                $"Level-up calibration:  L{level,-3} {curve,6:F3} {__instance.MaxHealth,10:F0} {__instance.MaxMana,8:F0}" +
                $" {__instance.AbilityPower,13:F1} {__instance["Armor"],6:F0} {__instance.WeaponDamage,13:F1}");
        }
    }
}
