using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RoguelikeScaling.Tests
{
    public class PluginTests
    {
        private static readonly double AttributeCurveAt10 = Math.Pow(1.02, 5);

        [Fact]
        public void Start_writes_every_setting_with_its_default_and_logs_the_patches_and_the_curve()
        {
            Launch.Game();

            var written = new List<string>();
            string section = null;
            foreach (string line in File.ReadAllLines(Path.Combine("BepInEx", "config", Launch.Guid + ".cfg")))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.Contains(" = ")) written.Add(section + "/" + line.TrimEnd());
            }

            string[] defaults =
            {
                "General/Enabled = true", "General/RoguelikeOnly = true",
                "Curves/GrowthPerLevel = 0.02", "Curves/PivotLevel = 5",
                "Curves/WeaponGrowthPerLevel = 0.055", "Curves/WeaponPivotLevel = 0",
                "Attribute Weights/MaxHealth = 1", "Attribute Weights/MaxMana = 1",
                "Attribute Weights/ArmorAndMagicArmor = 1", "Attribute Weights/AbilityPower = 1",
                "Attribute Weights/WeaponDamage = 1", "Attribute Weights/BonusStatPointsPerLevel = 0",
                "Enemy Scaling/Enabled = false", "Enemy Scaling/PivotLevel = 30",
                "Enemy Scaling/HealthGrowthPerLevel = 0.03", "Enemy Scaling/DamageGrowthPerLevel = 0.02",
                "Diagnostics/LogLevelUps = true", "Diagnostics/ShowScalingInStatScreen = true",
                "Diagnostics/ShowVanillaValues = false", "Diagnostics/ProbeMode =",
                "Diagnostics/ProbeMaxLevel = 25", "Diagnostics/ProbeQuitWhenDone = true",
            };
            Assert.Equal(defaults.OrderBy(s => s), written.OrderBy(s => s));

            string log = Launch.Log();
            Assert.Contains("[Info   :Roguelike Scaling] Harmony patches applied.", log);
            foreach (string method in new[] { "Character.GetAttributeValue", "Character.get_WeaponDamage",
                         "Character.CheckNewLevel", "Character.GetAIHealth", "Character.GetAIPower",
                         "InventoryManager.UpdateStatRows", "LevelUpWindow.SetAttributeRows", "LevelUpWindow.Open",
                         "MainMenu.Update" })
            {
                Assert.Contains("  patched: " + method + Environment.NewLine, log);
            }

            Assert.Contains("L10  xAttr=  1.104  xWpn=  1.708  xEnemyHP=  1.000", log);
            Assert.Contains("Roguelike Scaling unloaded", log);
        }

        [Fact]
        public void Roguelike_hero_attributes_follow_the_curve_at_its_level_and_nobody_else_is_scaled()
        {
            var game = Launch.Game();
            game.Do("roguelike");
            Assert.Contains("Level-up window:", game.Do("xp 5000"));
            Character hero = game.Hero;
            Assert.Equal(10, hero.Level);
            foreach (string id in ScalingConfig.ScaledAttributes)
            {
                Assert.Equal(Launch.Vanilla(() => hero[id]) * AttributeCurveAt10, hero[id], 3);
            }

            float vanillaHealth = Launch.Vanilla(() => hero.MaxHealth);
            string shown = Launch.Row(game.Do("c"), "MaxHealth").Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
            Assert.Equal(hero.MaxHealth, float.Parse(shown, System.Globalization.CultureInfo.InvariantCulture), 1);
            Assert.Equal(Launch.Vanilla(() => hero.Might), hero.Might);

            var enemy = new Character { CharacterType = CharacterType.AI, Level = 10 };
            Assert.Equal(Launch.Vanilla(() => enemy.MaxHealth), enemy.MaxHealth);

            ScalingConfig.HealthWeight.Value = 0f;
            Assert.Equal(vanillaHealth, hero.MaxHealth);
            Assert.Equal(Launch.Vanilla(() => hero.MaxMana) * AttributeCurveAt10, hero.MaxMana, 3);

            game.Do("campaign");
            game.Do("xp 5000");
            Assert.Equal(Launch.Vanilla(() => game.Hero.MaxMana), game.Hero.MaxMana);

            game = Launch.Game("[General]\nEnabled = false\n");
            game.Do("roguelike");
            game.Do("xp 5000");
            Assert.Equal(vanillaHealth, game.Hero.MaxHealth);
        }

        [Fact]
        public void Weapon_damage_follows_the_weapon_curve_at_its_item_level_in_a_roguelike_run_only()
        {
            var game = Launch.Game();
            game.Do("roguelike");
            game.Do("xp 5000");
            Assert.Equal(Launch.Vanilla(() => game.Hero.WeaponDamage), game.Hero.WeaponDamage);

            game.Do("weapon");
            Assert.Equal(Launch.Vanilla(() => game.Hero.WeaponDamage) * Math.Pow(1.055, 10), game.Hero.WeaponDamage, 3);

            game.Do("campaign");
            game.Do("xp 5000");
            game.Do("weapon");
            Assert.Equal(Launch.Vanilla(() => game.Hero.WeaponDamage), game.Hero.WeaponDamage);
        }

        [Fact]
        public void Level_ups_past_the_pivot_give_a_roguelike_hero_bonus_points_and_log_a_calibration_row()
        {
            var game = Launch.Game("[Attribute Weights]\nBonusStatPointsPerLevel = 2\n");
            game.Do("campaign");
            game.Do("xp 2800");
            Assert.Equal(8, game.Hero.Level);
            int ownPoints = game.Hero.UnspentStatPoints;

            game.Do("roguelike");
            game.Do("xp 2800");
            Assert.Equal(ownPoints + 2 * 3, game.Hero.UnspentStatPoints);
            Assert.Contains("Level-up calibration:  L8    1.061", Launch.Log());
        }

        [Fact]
        public void Enemy_tail_compounds_past_the_enemy_pivot_in_a_roguelike_run_only()
        {
            var game = Launch.Game("[Enemy Scaling]\nEnabled = true\n");
            Func<int, float> health = level => Character.GetAIHealth(level, 100f, 1, 1f, 1f, 1f, 1, false);
            Func<int, float> own = level =>
            {
                ScalingConfig.AiTailEnabled.Value = false;
                float value = health(level);
                ScalingConfig.AiTailEnabled.Value = true;
                return value;
            };

            game.Do("roguelike");
            Assert.Equal(own(40) * Math.Pow(1.03, 10), health(40), own(40) * 1e-5);
            Assert.Equal(own(30), health(30));
            ScalingConfig.AiTailEnabled.Value = false;
            float ownPower = Character.GetAIPower(40, 100f, 1f, 1, 1f, 1f, 1, false);
            ScalingConfig.AiTailEnabled.Value = true;
            Assert.Equal(ownPower * Math.Pow(1.02, 10), Character.GetAIPower(40, 100f, 1f, 1, 1f, 1f, 1, false), ownPower * 1e-5);

            game.Do("campaign");
            Assert.Equal(own(40), health(40));
        }

        [Fact]
        public void Stat_rows_show_the_applied_multiplier_only_where_the_mod_scaled_them()
        {
            var game = Launch.Game();
            game.Do("roguelike");
            Assert.DoesNotContain(" x", game.Do("xp 1000") + game.Do("c"));

            string levelUp = game.Do("xp 3500");
            Assert.EndsWith(" x1.10", Launch.Row(levelUp, "MaxHealth"));
            Assert.DoesNotContain(" x", Launch.Row(levelUp, "Might"));
            ScalingConfig.ShowVanillaValues.Value = true;
            string vanilla = Launch.Vanilla(() => game.Hero.MaxHealth).ToString("F0");
            Assert.EndsWith($" x1.10 ({vanilla})", Launch.Row(game.Do("c"), "MaxHealth"));

            ScalingConfig.ShowScalingInStatScreen.Value = false;
            Assert.DoesNotContain(" x", game.Do("c"));
            ScalingConfig.ShowScalingInStatScreen.Value = true;
            game.Do("campaign");
            game.Do("xp 5000");
            Assert.DoesNotContain(" x", game.Do("c"));
        }

        [Fact]
        public void Probe_refuses_over_a_run_in_progress_and_otherwise_writes_its_report_and_quits()
        {
            const string config = "[Diagnostics]\nProbeMode = balance\nProbeMaxLevel = 3\n";
            Launch.Game(config, "QuestSaveRoguelike.json").RunFrames(60);
            Assert.Contains("[PROBE] REFUSING TO RUN: a roguelike run is in progress", Launch.Log());
            Assert.False(File.Exists("roguelike_scaling_probe.txt"));

            var game = Launch.Game(config);
            game.RunFrames(10 * 60 * 60);
            Assert.True(game.Quit);
            Assert.Empty(Resources.FindObjectsOfTypeAll<LevelUpWindow>());
            string[] report = File.ReadAllLines("roguelike_scaling_probe.txt");
            foreach (int level in new[] { 1, 2, 3 })
            {
                // One row in the player table, one in the enemy table.
                Assert.Equal(2, report.Count(l => l.StartsWith($"| {level} | ")));
            }

            Assert.Contains("Audit: MaxHealth read", Launch.Log());
        }
    }
}
