using System;
using System.Reflection;
using HarmonyLib;
using RoguelikeScaling.Probe;

namespace RoguelikeScaling.Patches
{
    /// <summary>
    /// Keeps the roguelike level-up window shut while the balance probe levels its hero.
    /// </summary>
    [HarmonyPatch]
    internal static class ProbeSuppressLevelUpWindowsPatch
    {
        internal static bool Active;

        private static bool Prepare() => TargetMethod() != null;

        private static MethodBase TargetMethod() => TargetLookup.Find("LevelUpWindow", "Open", typeof(Character));

        private static bool Prefix() => !Active;
    }

    /// <summary>
    /// Hosts the balance probe on the main menu, which lives on after the game tears down
    /// BepInEx_Manager: with ProbeMode "balance" it begins the probe once per main menu, then ticks
    /// it every frame.
    /// </summary>
    [HarmonyPatch]
    internal static class ProbeStartPatch
    {
        private static MainMenu _begunOn;

        private static bool Prepare() => TargetMethod() != null;

        private static MethodBase TargetMethod() => TargetLookup.Find("MainMenu", "Update");

        private static void Postfix(MainMenu __instance)
        {
            if (!string.Equals(ScalingConfig.ProbeMode.Value, "balance", StringComparison.OrdinalIgnoreCase)) return;

            if (!ReferenceEquals(_begunOn, __instance))
            {
                _begunOn = __instance;
                BalanceProbe.Begin(RoguelikeScalingPlugin.Logger, ScalingConfig.ProbeMaxLevel.Value,
                    ScalingConfig.ProbeQuitWhenDone.Value);
            }

            BalanceProbe.Tick();
        }
    }
}
