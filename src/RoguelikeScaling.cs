using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace RoguelikeScaling
{
    /// <summary>
    /// Per-level exponent cache. The curve is identical for every character and every attribute
    /// on a level up, so caching removes the bulk of the transcendental calls on the recalc path.
    /// </summary>
    internal static class CurveMath
    {
        /// <summary>
        /// The cache never holds more than this many entries. When it fills, the whole dictionary
        /// is dropped rather than trimmed, so it only costs a burst of recomputation.
        /// </summary>
        private const int CacheLimit = 512;

        // Dictionary-cached (float)Math.Pow((1 + rate)^(level - pivot)). See header.
        internal static float Compound(int level, float growthPerLevel, int pivot)
        {
            int levelsPastPivot = level - pivot;
            // Levels at or below the pivot, and any rate of zero or less, give exactly 1. With
            // pivot 5, levels 1 to 5 are untouched and level 6 is the first to get 1 + rate.
            if (levelsPastPivot <= 0 || growthPerLevel <= 0f) return 1f;

            // Key on the scaled rate plus the two ints. A single int key would collide.
            long key = ((long)(growthPerLevel * 100_000f) << 32)
                       ^ (uint)((level << 8) ^ pivot);

            // The key keeps the rate only in truncated steps of 1/100000, so rates that differ by
            // less than that share one entry.
            if (Cache.TryGetValue(key, out float cached)) return cached;

            // The power is computed in double and then narrowed to float. For example, rate 0.02
            // at level 10 with pivot 5 gives 1.02^5 ≈ 1.104, and weapon rate 0.055 at level 10
            // with pivot 0 gives 1.055^10 ≈ 1.708.
            float value = (float)Math.Pow(1f + growthPerLevel, levelsPastPivot);
            // The clear happens before the insert, so the new value always survives the reset.
            if (Cache.Count >= CacheLimit) Cache.Clear();
            Cache[key] = value;
            return value;
        }

        // Blends the global rate with a per-attribute weight. Weight 1 reuses the cache.
        internal static float Weighted(float growthPerLevel, float weight, int level, int pivot)
        {
            // A weight of zero or below switches the attribute off by returning a flat 1, whatever
            // the level.
            if (weight <= 0f) return 1f;
            // Weights within 0.0001 of 1 pass the rate through unchanged, so they hit the same
            // cache entry as an unweighted call. Any other weight scales the rate, not the result:
            // weight 0.5 on 0.02 at level 10, pivot 5 gives 1.01^5 ≈ 1.051.
            if (Math.Abs(weight - 1f) < 0.0001f) return Compound(level, growthPerLevel, pivot);
            return Compound(level, growthPerLevel * weight, pivot);
        }

        internal static void ClearCache() => Cache.Clear();

        private static readonly Dictionary<long, float> Cache =
            new Dictionary<long, float>();
    }

    /// <summary>
    /// Resolves the level a character should be scaled at.
    ///
    /// Roguelike characters go through the game's own cap arithmetic
    /// (RoguelikeManager.RoguelikeBattleLevel), which is what vanilla scaling uses there.
    /// The plain Character.Level is only the fallback for campaign runs or if that manager
    /// is unavailable.
    /// </summary>
    internal static class ScaleLevel
    {
        /// <summary>
        /// This also serves as the lower bound in Clamp, so a resolved level is never below 1.
        /// </summary>
        private const int Fallback = 1;

        internal static int For(Character character)
        {
            if (character == null) return Fallback;

            // This branches on the run mode alone. RoguelikeOnly is not consulted here, so
            // campaign characters always resolve to their plain level.
            if (!RunGate.IsRoguelike())
            {
                return Clamp(character.Level);
            }

            return Clamp(RoguelikeBattleLevel(character));
        }

        private static int RoguelikeBattleLevel(Character character)
        {
            try
            {
                int battleLevel = RoguelikeManager.RoguelikeBattleLevel;
                // A zero or negative battle level is treated as "not set yet" and falls back to
                // the character's own level.
                return battleLevel > 0 ? battleLevel : character.Level;
            }
            catch
            {
                return character.Level;
            }
        }

        private static int Clamp(int level)
        {
            // Only the lower bound is enforced. High levels pass through unchanged.
            if (level < Fallback) return Fallback;
            return level;
        }
    }

    /// <summary>
    /// Decides whether a character's level / stats should be scaled right now.
    ///
    /// The scaling only means something in roguelike runs (smooth level curve, no diminishing
    /// returns). In a normal campaign run the game's own curves already work well, so leaving
    /// them alone is the safest default.
    /// </summary>
    internal static class RunGate
    {
        // When the game lookup fails, the answer is held for a second before retrying
        // rather than repeating the failing lookup on every scaled stat.
        private const long RetryDelayTicks = 10_000_000; // 1 second
        private static bool _cachedRoguelike;
        private static long _nextRetry;

        internal static bool ShouldScale(Character character)
        {
            // AI characters are never scaled by this gate. The null check must stay first because
            // IsAI is read on the same line.
            if (character == null || character.IsAI) return false;

            if (!ScalingConfig.Enabled.Value) return false;

            // With RoguelikeOnly off, the run mode is never looked up.
            return !ScalingConfig.RoguelikeOnly.Value || IsRoguelike();
        }

        // True while a real network session exists (host or guest).
        internal static bool IsNetworked()
        {
            try
            {
                return NetworkingManager.Instance != null
                    && NetworkingManager.Instance.NetworkManager != null;
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsRoguelike()
        {
            long now = DateTime.UtcNow.Ticks;
            // Only a failed lookup sets a future retry time. After a success _nextRetry is 0, so
            // every call queries the game again.
            if (now < _nextRetry) return _cachedRoguelike; // don't hammer the lookup every call

            try
            {
                _cachedRoguelike = Burst2Flame.Game.Instance != null && Burst2Flame.Game.Instance.RoguelikeModeActive;
                _nextRetry = 0;
            }
            catch
            {
                // Game instance missing this early (main menu). Report false and retry soon.
                _cachedRoguelike = false;
                // There are 10,000,000 ticks of 100 ns in one second. Until then every caller gets
                // false.
                _nextRetry = now + RetryDelayTicks;
            }
            return _cachedRoguelike;
        }
    }

    /// <summary>
    /// Entry point for Roguelike Scaling.
    ///
    /// The game already scales characters up with level, but its growth is eventually capped
    /// in a way that makes every roguelike run feel the same. This plugin makes the per-level
    /// curve a first-class, rebindable value and, optionally, compounds it at higher levels so
    /// runs keep snowballing instead of flattening out.
    /// </summary>
    [BepInPlugin("com.stolenrealm.roguelikescaling", "Roguelike Scaling", "1.0.2")]
    [BepInProcess("Stolen Realm.exe")]
    public class RoguelikeScalingPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Logger;
        internal static bool IsShuttingDown;

        private Harmony _harmony;

        private void Awake()
        {
            // The logger must be assigned before binding, because the failure path below logs
            // through it.
            Logger = base.Logger;

            try
            {
                ScalingConfig.Bind(this);
            }
            catch (Exception e)
            {
                // Config is non-negotiable: without it every tunable below is null and the first
                // patched getter would throw inside a property call on every level-up.
                Logger.LogError($"Config binding failed, disabling mod: {e}");
                // Returning here means Harmony is never created, so no patch is applied and
                // diagnostics never run.
                enabled = false;
                return;
            }

            Logger.LogInfo("=== Roguelike Scaling v1.0.2 ===");

            try
            {
                _harmony = new Harmony("com.stolenrealm.roguelikescaling");
                _harmony.PatchAll();
                Logger.LogInfo("Harmony patches applied.");
            }
            catch (Exception e)
            {
                // A failed PatchAll is logged but startup continues. The diagnostics below then
                // list whatever did attach.
                Logger.LogError($"PatchAll failed: {e}");
            }

            Logger.LogInfo($"Curves ready: growth={Pct(ScalingConfig.GrowthPerLevel.Value)}/level past level " +
                           $"{ScalingConfig.PivotLevel.Value}, weapon={Pct(ScalingConfig.WeaponGrowthPerLevel.Value)}/level, " +
                           $"enemyScaling={(ScalingConfig.AiTailEnabled.Value ? "on" : "off")}.");
            Logger.LogInfo("Note: this game tears down BepInEx_Manager shortly after startup, so the plugin's own Update() never " +
                           "runs a frame. All scaling patches are on game assemblies and are unaffected; the balance probe is " +
                           "hosted on MainMenu instead (see ProbeStartPatch).");

            LogStartupDiagnostics();
        }

        private string GameObjectName() => gameObject == null ? "<null>" : gameObject.name;

        private string SceneName()
        {
            try
            {
                return gameObject == null ? "<null>" : gameObject.scene.name;
            }
            catch
            {
                return "<error>";
            }
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator on every locale, so 0.055
        /// always prints as "5.5%".
        /// </summary>
        private static string Pct(float value) =>
            (value * 100f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

        // Confirms the patches actually attached. A patch that fails to resolve its target is
        // skipped with a warning, so a game update that renames anything would otherwise silently
        // turn the whole mod into a no-op with nothing obviously wrong.
        private void LogStartupDiagnostics()
        {
            // The diagnostics share the LogLevelUps switch, so turning that off also hides the
            // patched-method list.
            if (!ScalingConfig.LogLevelUps.Value) return;

            Logger.LogInfo("--- startup diagnostics ---");

            // If the Harmony constructor threw, this reports zero patched methods instead of
            // failing.
            MethodBase[] patched = _harmony != null ? _harmony.GetPatchedMethods().ToArray() : Array.Empty<MethodBase>();
            Logger.LogInfo($"Harmony reports {patched.Length} patched methods:");
            foreach (MethodBase method in patched.OrderBy(m => m.DeclaringType?.Name).ThenBy(m => m.Name))
            {
                Logger.LogInfo($"  patched: {method.DeclaringType?.FullName}.{method.Name}");
            }

            int pivot = ScalingConfig.PivotLevel.Value;
            Logger.LogInfo("Curve preview (attribute multiplier):");
            // With the defaults (0.02 and pivot 5, 0.055 and pivot 0, 0.03 and pivot 30), L40
            // shows about 1.02^35, 1.055^40 and 1.03^10 ≈ 1.344. These calls also fill the curve
            // cache.
            foreach (int level in new[] { 1, 3, 5, 8, 10, 12, 15, 20, 25, 30, 40 })
            {
                Logger.LogInfo(
                    $"  L{level,-3} xAttr={CurveMath.Compound(level, ScalingConfig.GrowthPerLevel.Value, pivot),7:F3}" +
                    $"  xWpn={CurveMath.Compound(level, ScalingConfig.WeaponGrowthPerLevel.Value, ScalingConfig.WeaponPivotLevel.Value),7:F3}" +
                    $"  xEnemyHP={CurveMath.Compound(level, ScalingConfig.AiHealthGrowthPerLevel.Value, ScalingConfig.AiPivotLevel.Value),7:F3}");
            }

            Logger.LogInfo("--- end diagnostics ---");
        }

        private void OnDestroy()
        {
            // This is set when the game destroys the manager object. Static state, including the
            // config and the caches, outlives it.
            IsShuttingDown = true;
            Logger.LogInfo("Roguelike Scaling unloaded (BepInEx_Manager torn down by the game).");
        }

        // Simple building-block hash over all curve-affecting entries, so the caches can notice
        // any setting change without comparing dozens of values by hand.
        private static int ComputeConfigHash()
        {
            // Overflow wraps silently here. A matching hash does not prove the settings are equal,
            // only that they probably are.
            unchecked
            {
                int h = 17;
                // Only these three entries tolerate being unbound and count as 0. Every other line
                // reads .Value directly and would throw before Bind has run.
                h = h * 31 + (ScalingConfig.Enabled?.Value.GetHashCode() ?? 0);
                h = h * 31 + (ScalingConfig.RoguelikeOnly?.Value.GetHashCode() ?? 0);
                h = h * 31 + ScalingConfig.GrowthPerLevel.Value.GetHashCode();
                h = h * 31 + ScalingConfig.PivotLevel.Value;
                h = h * 31 + ScalingConfig.HealthWeight.Value.GetHashCode();
                h = h * 31 + ScalingConfig.ManaWeight.Value.GetHashCode();
                h = h * 31 + ScalingConfig.ArmorWeight.Value.GetHashCode();
                h = h * 31 + ScalingConfig.AbilityPowerWeight.Value.GetHashCode();
                h = h * 31 + ScalingConfig.WeaponGrowthPerLevel.Value.GetHashCode();
                h = h * 31 + ScalingConfig.WeaponWeight.Value.GetHashCode();
                h = h * 31 + ScalingConfig.BonusStatPointsPerLevel.Value;
                h = h * 31 + (ScalingConfig.AiTailEnabled?.Value.GetHashCode() ?? 0);
                h = h * 31 + ScalingConfig.AiPivotLevel.Value;
                h = h * 31 + ScalingConfig.AiHealthGrowthPerLevel.Value.GetHashCode();
                h = h * 31 + ScalingConfig.AiDamageGrowthPerLevel.Value.GetHashCode();
                // Diagnostics and probe entries are left out, so changing them never changes the
                // hash. Reordering these lines changes every hash value.
                h = h * 31 + ScalingConfig.WeaponPivotLevel.Value;
                return h;
            }
        }
    }

    /// <summary>
    /// All user-facing tunables, grouped so the BepInEx config file stays readable.
    /// Defaults are deliberately conservative: player health and damage are the priority,
    /// enemy scaling stays on the game's own curves unless the tail is turned up.
    /// </summary>
    internal static class ScalingConfig
    {
        internal const string CatGeneral    = "General";
        internal const string CatCurves     = "Curves";
        internal const string CatAttributes = "Attribute Weights";
        internal const string CatAi         = "Enemy Scaling";
        internal const string CatLog        = "Diagnostics";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> RoguelikeOnly;

        internal static ConfigEntry<float> GrowthPerLevel;
        internal static ConfigEntry<int> PivotLevel;

        internal static ConfigEntry<float> HealthWeight;
        internal static ConfigEntry<float> ManaWeight;
        internal static ConfigEntry<float> ArmorWeight;
        internal static ConfigEntry<float> AbilityPowerWeight;

        internal static ConfigEntry<float> WeaponGrowthPerLevel;
        internal static ConfigEntry<int> WeaponPivotLevel;
        internal static ConfigEntry<float> WeaponWeight;

        internal static ConfigEntry<int> BonusStatPointsPerLevel;

        internal static ConfigEntry<bool> AiTailEnabled;
        internal static ConfigEntry<int> AiPivotLevel;
        internal static ConfigEntry<float> AiHealthGrowthPerLevel;
        internal static ConfigEntry<float> AiDamageGrowthPerLevel;

        internal static ConfigEntry<bool> LogLevelUps;
        internal static ConfigEntry<bool> ShowScalingInStatScreen;
        internal static ConfigEntry<bool> ShowVanillaValues;

        internal static ConfigEntry<string> ProbeMode;
        internal static ConfigEntry<int> ProbeMaxLevel;
        internal static ConfigEntry<bool> ProbeQuitWhenDone;

        internal static void Bind(BaseUnityPlugin plugin)
        {
            // Entries are stored by section and key. Renaming either one leaves a user's saved
            // value behind and falls back to the default.
            Enabled = plugin.Config.Bind(CatGeneral, "Enabled", true, "Master switch. When false the mod applies no scaling at all and the game behaves as vanilla.");
            RoguelikeOnly = plugin.Config.Bind(CatGeneral, "RoguelikeOnly", true, "Only scale characters while a roguelike run is active. Turn off to also scale campaign characters.");

            LogLevelUps = plugin.Config.Bind(CatLog, "LogLevelUps", true, "Write a calibration table to BepInEx/LogOutput.log every time a character levels up, showing the scaled MaxHealth, MaxMana, AbilityPower, Armor and WeaponDamage plus the curve multiplier at that level.");
            ShowScalingInStatScreen = plugin.Config.Bind(CatLog, "ShowScalingInStatScreen", true, "Show the multiplier the mod applied next to each affected stat on the character screen (press C) and on the roguelike level-up attribute panel. Only stats actually being scaled are annotated, and nothing is shown at levels where the curve is still 1.");
            ShowVanillaValues = plugin.Config.Bind(CatLog, "ShowVanillaValues", false, "Also show the un-scaled value in brackets next to the multiplier, e.g. \"x1.35 (6087)\". Handy for checking what the game would have given you without the mod.");
            ProbeMode = plugin.Config.Bind(CatLog, "ProbeMode", "", "DEV. Leave empty for normal play. Set to \"balance\" to run the headless balance probe on the next launch: it enters a roguelike run, force-levels the party hero, records every stat at each level, writes roguelike_scaling_probe.txt next to the game executable, then quits. Only the first character is selected so the party is a single hero with a predictable stat spread.");
            ProbeMaxLevel = plugin.Config.Bind(CatLog, "ProbeMaxLevel", 25, "Highest level the balance probe walks the hero up to.");
            ProbeQuitWhenDone = plugin.Config.Bind(CatLog, "ProbeQuitWhenDone", true, "Quit the game once the balance probe has written its report. Turn off to inspect the result in game.");

            GrowthPerLevel = plugin.Config.Bind(
                CatCurves,
                "GrowthPerLevel",
                0.020f,
                "Compounding rate per level past the pivot for health, mana, armor and ability power. Measured default is deliberately mild: the vanilla curves already keep player health at 2.7-4.0x a baseline-100 enemy across the whole run, so only a small top-up is warranted. Raise this only if late-game damage output still feels short.");

            PivotLevel = plugin.Config.Bind(
                CatCurves,
                "PivotLevel",
                5,
                "Levels at or below this are left completely untouched so the opening of a run still plays like vanilla. Compounding begins at PivotLevel + 1.");

            HealthWeight = plugin.Config.Bind(CatAttributes, "MaxHealth", 1.0f, "Weight applied to the master rate for MaxHealth. 1.0 follows GrowthPerLevel, 0.5 halves it, 0 disables it.");
            ManaWeight = plugin.Config.Bind(CatAttributes, "MaxMana", 1.0f, "Weight applied to the master rate for MaxMana. 0 disables mana scaling.");
            ArmorWeight = plugin.Config.Bind(CatAttributes, "ArmorAndMagicArmor", 1.0f, "Weight applied to the master rate for Armor and MagicArmor. Raise this if enemies outscale your mitigation.");
            AbilityPowerWeight = plugin.Config.Bind(CatAttributes, "AbilityPower", 1.0f, "Weight applied to the master rate for AbilityPower. AbilityPower multiplies all outgoing damage and healing, so this is the single strongest lever on how fast a character snowballs.");

            WeaponGrowthPerLevel = plugin.Config.Bind(
                CatCurves,
                "WeaponGrowthPerLevel",
                0.055f,
                "Compounding rate per weapon item level for weapon damage. This is the main balance lever. Vanilla weapon damage grows only about 6x from level 1 to 25 while a baseline-100 enemy grows about 214x, so weapon damage as a share of enemy health collapses roughly 34x over a run and turns-to-kill stretches from about 2.1 to 11.2. Measured turns-to-kill at the shipped default stays in a 2.0-3.0 band for the whole run instead. Raise it if combat still drags late.");
            WeaponPivotLevel = plugin.Config.Bind(
                CatCurves,
                "WeaponPivotLevel",
                0,
                "Levels at or below this are untouched for weapon damage. Weapon damage needs to compound from level 1 because the deficit exists across the whole run, not only at depth, so this defaults to 0 rather than the attribute pivot.");
            WeaponWeight = plugin.Config.Bind(CatAttributes, "WeaponDamage", 1.0f, "Weight applied to WeaponGrowthPerLevel for weapon damage. 0 disables weapon scaling.");

            BonusStatPointsPerLevel = plugin.Config.Bind(CatAttributes, "BonusStatPointsPerLevel", 0, "Extra attribute points granted per level past the pivot, on top of the points the game already awards. 0 leaves the point budget alone. This is a blunt lever: attributes feed MaxHealth, AbilityPower, Armor and dodge simultaneously.");

            // This reuses the key "Enabled" (and PivotLevel below) under the Enemy Scaling
            // section. It is distinct from the General switch only because the section differs.
            AiTailEnabled = plugin.Config.Bind(
                CatAi,
                "Enabled",
                false,
                "Also extend enemy scaling past the level where the game's own multiplier table runs out. Off by default so the first playtest only measures the player curves. The roguelike branch of the game lerps the final two table nodes forever with no compounding, so enemies effectively flatten out at high levels.");
            AiPivotLevel = plugin.Config.Bind(CatAi, "PivotLevel", 30, "Enemy scaling stays on the game's own curve up to this level, then compounds. Matches the level at which the campaign code path starts its own exponential tail.");
            AiHealthGrowthPerLevel = plugin.Config.Bind(CatAi, "HealthGrowthPerLevel", 0.030f, "Enemy MaxHealth compounding rate per level past the enemy pivot, on top of the game's own curve.");
            AiDamageGrowthPerLevel = plugin.Config.Bind(CatAi, "DamageGrowthPerLevel", 0.020f, "Enemy damage compounding rate per level past the enemy pivot, on top of the game's own curve.");
        }

        // The five attribute names the level-up code iterates and passes as `attributeID`.
        // Matching strings (not just the prefix) keeps the multiplier out of Dodge/Resists.
        internal static readonly string[] ScaledAttributes =
        {
            "MaxHealth",
            "MaxMana",
            "Armor",
            "MagicArmor",
            "AbilityPower",
        };
    }

    /// <summary>
    /// Safe method lookup. A missing member downgrades to a logged warning and a skipped patch,
    /// which is the difference between "one patch quietly skipped" and the whole plugin failing
    /// to enable after a game update.
    /// </summary>
    internal static class TargetLookup
    {
        /// <summary>
        /// Passing no parameter types gives an empty array, which AccessTools matches as a
        /// parameterless signature. Callers must treat a null return as "skip this patch".
        /// </summary>
        internal static MethodBase Find(string typeName, string methodName, params Type[] parameters)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null)
            {
                // The logger can still be null if this runs before Awake has assigned it, so every
                // log call here is null-conditional.
                RoguelikeScalingPlugin.Logger?.LogWarning($"Type '{typeName}' not found, patch on {typeName}.{methodName} skipped.");
                return null;
            }

            MethodInfo method = AccessTools.Method(type, methodName, parameters);
            if (method == null)
            {
                RoguelikeScalingPlugin.Logger?.LogWarning($"{typeName}.{methodName}({parameters.Length} params) not found, patch skipped.");
            }
            return method;
        }

        internal static MethodBase PropertyGetter(string typeName, string propertyName)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null)
            {
                RoguelikeScalingPlugin.Logger?.LogWarning($"Type '{typeName}' not found, patch on {typeName}.{propertyName} skipped.");
                return null;
            }

            MethodInfo getter = AccessTools.PropertyGetter(type, propertyName);
            if (getter == null)
            {
                RoguelikeScalingPlugin.Logger?.LogWarning($"{typeName}.{propertyName} getter not found, patch skipped.");
            }
            return getter;
        }
    }
}
