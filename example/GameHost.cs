/*
 * Boots the game in a working folder and plays one text action at a time against it. The
 * constructor creates a BepInEx subfolder, makes the folder the current directory, clears the last
 * log and creates the Game and MainMenu objects. LoadPlugins then puts every plugin type of an
 * assembly on a temporary manager object for one frame. After that, Do parses each action and
 * drives the menu, networking, game logic and character menus. Starting a run sets Hero, which the
 * xp, weapon and c actions read. Quit is raised from Application.quitting, and RunFrames stops
 * advancing frames once it is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Burst2Flame;
using UnityEngine;

namespace RoguelikeScaling.Example
{
    /// <summary>
    /// The host's part: boots the game stand-in to its main menu in a game folder, loads plugins as
    /// the mod loader does, runs frames and plays the player's actions.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>
        /// Do returns this usage text for an unknown verb or a malformed argument, for example "xp
        /// abc" or "enemy" with no level.
        /// </summary>
        public const string Actions =
            "Actions: roguelike | campaign | xp N | weapon | c | enemy L | quit";

        public GameHost(string folder)
        {
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx"));
            // From here on, relative paths such as BepInEx/LogOutput.log resolve inside the game
            // folder.
            Environment.CurrentDirectory = Path.GetFullPath(folder);
            // A new launch starts a new log, as the loader does.
            File.Delete(Path.Combine("BepInEx", "LogOutput.log"));
            // RunFrames and the input loop of the caller both stop once this flag is set.
            Application.quitting += () => Quit = true;
            new GameObject("Game").AddComponent<Game>();
            new GameObject("MainMenu").AddComponent<MainMenu>();
        }

        public bool Quit { get; private set; }

        public Character Hero { get; private set; }

        /// <summary>
        /// Every BaseUnityPlugin with a BepInPlugin attribute goes on one BepInEx_Manager object,
        /// which the game destroys after its first frame.
        /// </summary>
        public void LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            foreach (Type type in assembly.GetTypes().Where(t =>
                         typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                manager.AddComponent(type);
            }

            // The manager is destroyed right after this frame, so any plugin work that must last
            // has to live elsewhere, as ProbeStartPatch does by hooking MainMenu.
            RunFrames(1);
            UnityEngine.Object.Destroy(manager);
        }

        public void RunFrames(int count)
        {
            // The loop stops early once the game quits, and a count of zero or less runs no frame.
            for (int i = 0; i < count && !Quit; i++)
            {
                Application.RunFrame();
            }
        }

        /// <summary>
        /// Plays one action and returns what the player sees.
        /// </summary>
        public string Do(string action)
        {
            // RemoveEmptyEntries lets repeated spaces through. An empty action gives the verb "",
            // which falls through to the usage text.
            string[] words = action.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string verb = words.FirstOrDefault() ?? "";
            if (verb == "roguelike" || verb == "campaign")
            {
                // Each roguelike or campaign action starts a fresh run and replaces Hero.
                Hero = StartRun(verb == "roguelike");
                return $"{verb} run started: {Hero.CharacterName}, level {Hero.Level}.";
            }

            if (verb == "enemy" && words.Length == 2 && int.TryParse(words[1], out int level))
            {
                // The fixed baseline of 100, one player, unit multipliers, tier 1 and no boss
                // means the output shows only the level curve, including any enemy tail the plugin
                // adds.
                float health = Character.GetAIHealth(level, 100f, 1, 1f, 1f, 1f, 1, false);
                float power = Character.GetAIPower(level, 100f, 1f, 1, 1f, 1f, 1, false);
                return string.Format(CultureInfo.InvariantCulture,
                    "enemy L{0}: health {1:F1}, power {2:F1} (baseline 100, 1 player)", level, health, power);
            }

            // This guard runs before the branches that dereference Hero, so "xp" with no run gets
            // this message even when its number is bad.
            if (Hero == null && (verb == "xp" || verb == "weapon" || verb == "c"))
            {
                return "Start a run first (roguelike or campaign).";
            }

            // InvariantCulture makes "1.5" parse with a dot whatever the machine's locale.
            if (verb == "xp" && words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float xp))
            {
                Hero.GiveExperience(xp, false);
                var text = new StringBuilder($"{Hero.CharacterName} is level {Hero.Level}.");
                // Each level-up window is reported once and then destroyed, so the next xp action
                // lists only the windows it opened.
                foreach (LevelUpWindow window in Resources.FindObjectsOfTypeAll<LevelUpWindow>())
                {
                    text.Append(Environment.NewLine).Append(Rows("Level-up window", window.StatRows));
                    UnityEngine.Object.Destroy(window.gameObject);
                }

                return text.ToString();
            }

            if (verb == "weapon")
            {
                // First throws if the item pool holds no WeaponInfo.
                ItemInfo info = Game.Instance.Items.OfType<WeaponInfo>().First();
                // The item level is fixed at the hero's current level. Later level-ups leave the
                // weapon's scaling unchanged until it is equipped again.
                Hero.EquipItem(GameLogic.instance.CreateItem(info, Hero, Hero.Level, 0, 0, false, false, false), false);
                return $"{Hero.CharacterName} equips {info.Name} at item level {Hero.Level}.";
            }

            if (verb == "c")
            {
                CharacterMenusManager.Instance.OpenCharacterMenu();
                // Opening the menu refills the stat rows, and any annotation patch has run on them
                // by the time they are read here.
                return Rows("Character screen", UnityEngine.Object.FindObjectOfType<InventoryManager>().StatRows);
            }

            return Actions;
        }

        // Starts a single-player run with one new hero, through the game calls the balance probe makes.
        private static Character StartRun(bool roguelike)
        {
            MainMenu menu = MainMenu.Instance;
            if (roguelike)
            {
                // The mode has to be chosen before StartSinglePlayer, which reads the choice and
                // then resets it.
                menu.ChooseRoguelikeMode();
            }

            menu.StartSinglePlayer(false);
            NetworkManager network = NetworkingManager.Instance.NetworkManager;
            Character hero = network.Root.CreateNewHumanCharacter(-1);
            hero.CharacterName = "Hero";
            hero.Guid = Guid.NewGuid().ToString();
            hero.IsRoguelikeCharacter = roguelike;
            hero.OwnerID = network.NetworkId;
            hero.ControllerPlayerId = network.NetworkId;
            GameMode mode = roguelike ? GameMode.roguelike : GameMode.solo;
            // The preset Guid must be set before SetValues, which looks the preset up by it. First
            // throws if no preset has this mode.
            hero.CharacterPresetFileGuid = Game.Instance.CharacterPresetFiles.First(p => p.PresetType == mode).Guid.ToString();
            hero.SetValues();
            // The hero must be in the character list and selected for battle before
            // AcceptCharacterChoices, or it is not among the controlled characters.
            network.Root.AddToCharacterList(hero);
            hero.SelectedForBattle = true;
            GameLogic.instance.AcceptCharacterChoices(false, false);
            return hero;
        }

        /// <summary>
        /// Each row goes on its own indented line, with its attribute ID left-aligned in 14
        /// characters.
        /// </summary>
        private static string Rows(string title, IEnumerable<StatRow> rows) =>
            title + ":" + string.Concat(rows.Select(r => $"{Environment.NewLine}  {r.AttributeID,-14} {r.Text}"));
    }
}
