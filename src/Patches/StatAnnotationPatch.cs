/*
 * Runs after either screen fills its rows. It takes the character as the first argument and the
 * private StatRows list by field injection. For each row it asks WeaponDamagePatch or
 * AttributeScalingPatch for the same multiplier that patch applies, so the note matches the value
 * actually shown.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RoguelikeScaling.Patches
{
    /// <summary>
    /// Appends the applied multiplier, e.g. " x1.35", and with ShowVanillaValues the un-scaled value,
    /// " (6087)", to each stat row the mod scaled, on the character screen and on the roguelike
    /// level-up window.
    /// </summary>
    [HarmonyPatch]
    internal static class StatAnnotationPatch
    {
        private static bool Prepare() => TargetMethods().Any();

        private static IEnumerable<MethodBase> TargetMethods() =>
            new[]
            {
                TargetLookup.Find("InventoryManager", "UpdateStatRows", typeof(Character)),
                TargetLookup.Find("LevelUpWindow", "SetAttributeRows", typeof(Character)),
            }.Where(m => m != null);

        private static void Postfix(Character __0, List<StatRow> ___StatRows)
        {
            if (!ScalingConfig.ShowScalingInStatScreen.Value || __0 == null || ___StatRows == null) return;

            foreach (StatRow row in ___StatRows)
            {
                bool weapon = row.AttributeID == "WeaponDamage";
                float multiplier = weapon
                    ? WeaponDamagePatch.Multiplier(__0)
                    : AttributeScalingPatch.Multiplier(__0, row.AttributeID);
                // A multiplier of 1 (unscaled) or less gets no note.
                if (multiplier <= 1f) continue;

                row.Text += " x" + multiplier.ToString("F2", CultureInfo.InvariantCulture);
                if (ScalingConfig.ShowVanillaValues.Value)
                {
                    float value = weapon ? __0.WeaponDamage : __0[row.AttributeID];
                    // The value read here is already scaled, so dividing by the multiplier
                    // recovers the unscaled one. For example, 8217 at x1.35 shows "(6087)".
                    row.Text += " (" + (value / multiplier).ToString("F0", CultureInfo.InvariantCulture) + ")";
                }
            }
        }
    }
}
