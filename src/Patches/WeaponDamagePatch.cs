using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RoguelikeScaling.Patches
{
    /// <summary>
    /// Scales weapon damage by the weapon curve at the equipped weapon's item level. Unarmed damage
    /// is left alone.
    /// </summary>
    [HarmonyPatch]
    internal static class WeaponDamagePatch
    {
        private static bool Prepare() => TargetMethod() != null;

        private static MethodBase TargetMethod() => TargetLookup.PropertyGetter("Character", "WeaponDamage");

        private static void Postfix(Character __instance, ref float __result) => __result *= Multiplier(__instance);

        /// <summary>
        /// The multiplier this patch applies to that character's weapon damage; 1 where it applies none.
        /// </summary>
        internal static float Multiplier(Character character)
        {
            Weapon weapon = character?.EquippedItems?.OfType<Weapon>().FirstOrDefault();
            if (weapon == null || !RunGate.ShouldScale(character)) return 1f;

            return CurveMath.Weighted(ScalingConfig.WeaponGrowthPerLevel.Value, ScalingConfig.WeaponWeight.Value,
                weapon.ItemLevel, ScalingConfig.WeaponPivotLevel.Value);
        }
    }
}
