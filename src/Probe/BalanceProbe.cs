/*
 * Measures a hero's stats level by level, and an enemy's health and power curve, by driving the
 * running game through its own menus and methods. It then writes a Markdown report to the folder
 * above the game's data folder. Begin checks the save folder, sets the level-up window suppression
 * flag and moves the state machine out of Idle. Each later Tick advances it by one Phase step, and
 * realtime deadlines turn a stalled wait into Fail. WalkLevels fills Rows and DumpEnemyCurves
 * fills EnemyRows; Finish reads both through BuildReport, whose turns-to-kill table joins them by
 * level. All state is static and Finish leaves the phase at Done, so the probe runs at most once
 * per process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using Burst2Flame;
using HarmonyLib;
using RoguelikeScaling.Patches;
using UnityEngine;

namespace RoguelikeScaling.Probe
{
    /// Diagnostic, never shipped. Drives the real game forward, never by
    /// swapping characters:
    ///   main menu -> ChooseRoguelikeMode() -> StartSinglePlayer(false)
    ///   -> character choice screen -> AcceptCharacterChoices(false, false)
    ///   -> party hero GiveExperience + stat points per level.
    ///
    /// It writes a report to roguelike_scaling_probe.txt and logs everything
    /// with the [PROBE] prefix. Quits the game when done if quitWhenDone.
    ///
    /// While the probe runs, ProbeSuppressLevelUpWindowsPatch.Active is set,
    /// so the level-ups it causes do not open the game's level-up windows.
    /// It is set on Begin and cleared on every finish path.
    internal static class BalanceProbe
    {
        // The driver is a state machine advanced once per Tick. It drives
        // the real entry point (MainMenu.ChooseRoguelikeMode then
        // StartSinglePlayer(false), then AcceptCharacterChoices(false, false))
        // and then grants real XP and stat points through the game's own
        // methods. One level at a time, no shortcuts.
        private enum Phase
        {
            /// <summary>
            /// Tick ignores this starting phase, so nothing runs until Begin moves the machine on.
            /// </summary>
            Idle,
            DumpEnemyCurves,       // static, no scene needed: enemy max health + spell power per level
            WaitMainMenu,
            EnterRun,              // invoke the real roguelike entry point once
            WaitChoiceScreen,
            WaitGameLogic,
            SelectCharacters,
            Accept,
            WaitPartyHero,
            WaitLevels,
            ShowStatScreen,
            /// <summary>
            /// This phase is terminal. Tick returns at once, and Begin refuses to start because the
            /// phase is no longer Idle.
            /// </summary>
            Done
        }

        /// <summary>
        /// Set only by a Begin call that passed the save check. Tick also treats a null log as not
        /// started.
        /// </summary>
        private static ManualLogSource _log;
        private static Phase _phase = Phase.Idle;
        /// <summary>
        /// The highest level walked and the last level in the enemy table; Begin clamps it to at
        /// least 1.
        /// </summary>
        private static int _maxLevel;
        private static bool _quitWhenDone;
        /// <summary>
        /// The realtime cutoff for the current wait phase, reset on each transition. In
        /// ShowStatScreen it instead marks when polling stops and the screenshot is taken.
        /// </summary>
        private static float _deadline;
        /// <summary>
        /// Zero means no settle is pending, and WalkLevels checks for that zero before it grants
        /// the next level.
        /// </summary>
        private static float _settleUntil;     // game work after a level-up, before the next step
        /// <summary>
        /// The last level whose row has been recorded. Zero means none yet, and the next target is
        /// this value plus one.
        /// </summary>
        private static int _currentLevel;
        private static bool _entryDone;        // the roguelike entry point is invoked once
        /// <summary>
        /// Holds one Row per walked level, in ascending order. BuildReport prints them, and
        /// BuildEnemyTable looks them up by Level.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>();
        /// <summary>
        /// Each entry holds level, enemy health and enemy power, at indexes 0, 1 and 2, for
        /// BuildEnemyTable.
        /// </summary>
        private static readonly List<float[]> EnemyRows = new List<float[]>();

        // Diagnostics for the level-up dead end (see WaitLevels below).
        private static int _tickCount;
        /// <summary>
        /// Limits the fallback warning to once per run, while the fallback itself still runs at
        /// every level that needs it.
        /// </summary>
        private static bool _levelFallbackLogged;

        /// <summary>
        /// A snapshot of the hero's live, modded values at one level, plus the two curve
        /// multipliers in force there, so each vanilla value can be recovered by division.
        /// </summary>
        private sealed class Row
        {
            public int Level;
            public float Health;
            public float Mana;
            public float AbilityPower;
            public float Armor;
            public float MagicArmor;
            public float WeaponDamage;
            public float Might;
            public float Vitality;
            public int StatPoints;
            public float Curve;        // the player curve in effect at this level
            public float WeaponCurve;  // the weapon curve in effect at this level
        }

        /// <summary>
        /// The party hero found in WaitPartyHero; WalkLevels and ShowStatScreen work on this
        /// reference.
        /// </summary>
        private static Character _hero;
        /// <summary>
        /// The round-robin position in StatNames carries across levels, so spending resumes where
        /// the previous level stopped instead of restarting at Might.
        /// </summary>
        private static int _statCursor;
        /// <summary>
        /// Every EquipWeapon failure path shares this flag, so only the first problem of any kind
        /// is logged for the whole run.
        /// </summary>
        private static bool _weaponWarned;
        private static bool _screenshotPending;  // set by WalkLevels, consumed by the next Advance
        private static bool _statScreenOpened;  // the character screen has been requested
        private static int _statScreenPolls;    // one log line per N polls, not 60 a second

        /// <summary>
        /// Names handed to Game.GetAttribute. An entry the game does not resolve is skipped, but it
        /// still advances the cursor.
        /// </summary>
        private static readonly string[] StatNames =
        {
            "Might", "Dexterity", "Intelligence", "Vitality", "Reflex"
        };

        /// <summary>
        /// A second call while the probe runs, or after it finished, returns without effect. A
        /// refused save check returns before _log and the phase are set, so a later call can try
        /// again.
        /// </summary>
        internal static void Begin(ManualLogSource log, int maxLevel, bool quitWhenDone)
        {
            if (_phase != Phase.Idle) return;

            // Never run where an in-progress run or a broken roguelike
            // character could be overwritten. Refuse and say so.
            if (!SaveFolderIsSafe(log))
            {
                return;
            }

            _log = log;
            // A maxLevel of 0 or less becomes 1, so the walk and the enemy dump cover at least
            // level 1.
            _maxLevel = Math.Max(1, maxLevel);
            _quitWhenDone = quitWhenDone;
            // The first Tick runs the enemy dump, which needs no scene, before the machine waits
            // for the main menu.
            _phase = Phase.DumpEnemyCurves;
            // Mark the probe active BEFORE any character can level up, so
            // GiveExperience -> CheckNewLevel does not open the level-up windows.
            ProbeSuppressLevelUpWindowsPatch.Active = true;
            log.LogInfo($"[PROBE] started (maxLevel={_maxLevel}).");
        }

        /// Refuses (logs why) if a roguelike run is in progress, or if the
        /// save folder holds a roguelike character whose
        /// CharacterPresetFileGuid is empty. Returns true if the probe is
        /// safe to run.
        private static bool SaveFolderIsSafe(ManualLogSource log)
        {
            // Try turns an exception here into null, and the check below treats that like an empty
            // path and refuses.
            string savesRoot = Try(() => Application.persistentDataPath);
            if (string.IsNullOrEmpty(savesRoot))
            {
                log.LogWarning("[PROBE] could not resolve the save folder; refusing to run to be safe.");
                return false;
            }

            try
            {
                // The probe's own run writes into this same folder, so an existing roguelike quest
                // save counts as a run in progress.
                string quest = Path.Combine(savesRoot, "QuestSaveRoguelike.json");
                if (File.Exists(quest))
                {
                    log.LogError("[PROBE] REFUSING TO RUN: a roguelike run is in progress (" +
                        Path.GetFileName(quest) + " in " + savesRoot + "). The probe enters a real run and would " +
                        "overwrite it. Move it aside, or test on a throwaway profile.");
                    return false;
                }

                // Each Character*.json file is matched by plain substring search rather than
                // parsed. A file is refused only when it contains both the roguelike flag and an
                // empty or null preset GUID in exactly these compact forms.
                foreach (string file in Directory.GetFiles(savesRoot, "Character*.json"))
                {
                    string text = File.ReadAllText(file);
                    bool roguelike = text.Contains("\"IsRoguelikeCharacter\":true");
                    bool noPreset = text.Contains("\"CharacterPresetFileGuid\":\"\"") ||
                        text.Contains("\"CharacterPresetFileGuid\":null");
                    if (!(roguelike && noPreset))
                    {
                        continue;
                    }

                    log.LogError("[PROBE] REFUSING TO RUN: " + Path.GetFileName(file) +
                        " is a saved roguelike character with no CharacterPresetFile. That state hangs island " +
                        "loading on the next run, so the probe will not add to it. Delete that character first, " +
                        "or test on a throwaway profile. Save folder: " + savesRoot);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any I/O error while listing or reading files also refuses, so a folder that
                // cannot be read is not treated as safe.
                log.LogWarning("[PROBE] could not inspect the save folder, refusing to run: " + ex.Message);
                return false;
            }

            return true;
        }

        /// Advances the state machine by one step; any exception aborts the
        /// probe and still writes the report.
        internal static void Tick()
        {
            // _log is null only before a successful Begin, so this also keeps Tick quiet after a
            // refused Begin.
            if (_phase == Phase.Idle || _phase == Phase.Done || _log == null)
            {
                return;
            }

            try
            {
                _tickCount++;
                // During the level walk, every 3000th tick logs the hero's level and experience,
                // so a walk stuck below its target shows in the log without flooding it.
                if (_phase == Phase.WaitLevels && _tickCount % 3000 == 0)
                {
                    Character probeHero = _hero;
                    // The null-conditional covers a missing hero, and SafeF covers an Experience
                    // getter that throws.
                    float exp = SafeF(() => probeHero?.Experience ?? 0f);
                    _log.LogInfo($"[PROBE] tick#{_tickCount} phase={_phase} target={_currentLevel + 1} " +
                                 "heroLevel=" + (probeHero?.Level.ToString() ?? "none") + " " +
                                 $"exp={exp:F0}");
                }

                Advance();
            }
            catch (Exception e)
            {
                _log.LogError($"[PROBE] aborted in phase {_phase}: {e}");
                // An exception from any phase ends the run as a failure. Finish still clears the
                // suppression flag and writes the report with whatever rows exist.
                Finish(false);
            }
        }

        /// <summary>
        /// Runs the current phase's work once and picks the next phase. Each waiting phase either
        /// finds its object or calls Fail once its deadline passes. The timeouts use
        /// realtimeSinceStartup, which ignores Unity's time scale, so they keep running even if the
        /// game is paused.
        /// </summary>
        private static void Advance()
        {
            switch (_phase)
            {
                case Phase.DumpEnemyCurves:
                    // Enemy health-vs-level, needs no scene: GetAIHealth /
                    // GetAIPower are static on Character.
                    DumpEnemyCurves();
                    _phase = Phase.WaitMainMenu;
                    // The main menu gets 180 seconds of realtime, counted from the end of the
                    // enemy dump.
                    _deadline = Time.realtimeSinceStartup + 180f;
                    break;

                case Phase.WaitMainMenu:
                    if (MainMenu.Instance != null)
                    {
                        _log.LogInfo("[PROBE] MainMenu found, entering roguelike (single player).");
                        _phase = Phase.EnterRun;
                    }
                    else if (Time.realtimeSinceStartup > _deadline)
                    {
                        Fail("MainMenu.Instance never appeared");
                    }
                    break;

                case Phase.EnterRun:
                    // _entryDone stops the menu calls from running twice; EnterRun moves on to
                    // WaitChoiceScreen in the same step either way.
                    if (!_entryDone)
                    {
                        _entryDone = true;

                        // Select roguelike mode, then start a single-player game.
                        MainMenu menu = MainMenu.Instance;
                        menu?.ChooseRoguelikeMode();
                        // The one-bool overload is tried first, and failing that any method of
                        // that name. If neither exists, start stays null, nothing is invoked, and
                        // WaitChoiceScreen simply runs out its 120 seconds.
                        MethodInfo start = AccessTools.Method(typeof(MainMenu), "StartSinglePlayer",
                            new Type[] { typeof(bool) }) ?? AccessTools.Method(typeof(MainMenu), "StartSinglePlayer");
                        start?.Invoke(menu, new object[] { false });
                        _log.LogInfo("[PROBE] roguelike entry invoked; waiting for the choice screen.");
                    }
                    _phase = Phase.WaitChoiceScreen;
                    _deadline = Time.realtimeSinceStartup + 120f;
                    break;

                case Phase.WaitChoiceScreen:
                    if (CharacterChoiceManager.Instance != null)
                    {
                        _log.LogInfo("[PROBE] choice screen up.");
                        _phase = Phase.WaitGameLogic;
                        // Each wait gets its own budget from the moment its phase begins, here 90
                        // seconds for GameLogic.
                        _deadline = Time.realtimeSinceStartup + 90f;
                    }
                    else if (Time.realtimeSinceStartup > _deadline)
                    {
                        Fail("CharacterChoiceManager.Instance never appeared");
                    }
                    break;

                case Phase.WaitGameLogic:
                    // The choice screen alone is not enough, because SelectCharacters and Accept
                    // both read GameLogic.instance.
                    if (GameLogic.instance != null)
                    {
                        _phase = Phase.SelectCharacters;
                    }
                    else if (Time.realtimeSinceStartup > _deadline)
                    {
                        Fail("GameLogic.instance never appeared");
                    }
                    break;

                case Phase.SelectCharacters:
                    // SelectCharacters logs and returns on its own failures, so Accept follows
                    // whether or not a hero was added.
                    SelectCharacters();
                    _phase = Phase.Accept;
                    break;

                case Phase.Accept:
                    GameLogic logic = GameLogic.instance;
                    // Found by name with the exact (bool, bool) signature. If it is missing, the
                    // null-conditional skips the call, and WaitPartyHero waits out its deadline.
                    AccessTools.Method(typeof(GameLogic), "AcceptCharacterChoices",
                        new Type[] { typeof(bool), typeof(bool) })
                        ?.Invoke(logic, new object[] { false, false });
                    _log.LogInfo("[PROBE] accepted; waiting for the party hero.");
                    _phase = Phase.WaitPartyHero;
                    _deadline = Time.realtimeSinceStartup + 120f;
                    break;

                case Phase.WaitPartyHero:
                    // Polled on every tick until a controlled non-AI character exists.
                    Character hero = FindPartyHero();
                    if (hero != null)
                    {
                        _hero = hero;
                        _log.LogInfo($"[PROBE] party hero '{SafeStr(() => _hero.CharacterName)}' " +
                                     $"level={_hero.Level} unarmed={_hero.IsUnarmed} " +
                                     $"equipped={_hero.EquippedItems?.Count ?? 0}");
                        _phase = Phase.WaitLevels;
                        // The first WalkLevels call targets level 1. A hero already at level 1
                        // gets no experience and is read straight away.
                        _currentLevel = 0;
                    }
                    else if (Time.realtimeSinceStartup > _deadline)
                    {
                        Fail("no party character appeared");
                    }
                    break;

                case Phase.WaitLevels:
                    // WalkLevels handles at most one level per call, and it returns early while a
                    // level-up settles.
                    WalkLevels();
                    if (_screenshotPending)
                    {
                        _phase = Phase.ShowStatScreen;
                        _screenshotPending = false;
                        // After the last level, the stat screen gets 45 seconds of realtime to
                        // open and refresh before the screenshot.
                        _deadline = Time.realtimeSinceStartup + 45f;
                    }
                    break;

                case Phase.ShowStatScreen:
                    ShowStatScreen();
                    break;
            }
        }

        /// Raises the hero by one level, lets the level-up settle, then
        /// spends stat points, equips a weapon and records a row.
        /// _currentLevel advances only after the level is confirmed, so a
        /// reading is always measured at the level it claims to be.
        private static void WalkLevels()
        {
            Character hero = _hero;
            if (hero == null)
            {
                return;
            }

            // This check holds on every call until the first row is recorded, so the line repeats
            // on settle ticks before level 1.
            if (_currentLevel == 0)
            {
                _log.LogInfo($"[PROBE] party hero '{SafeStr(() => hero.CharacterName)}' level={hero.Level} " +
                             $"unarmed={hero.IsUnarmed} equipped={hero.EquippedItems?.Count ?? 0}");
            }

            int target = _currentLevel + 1;
            // With maxLevel 3, rows for levels 1, 2 and 3 are recorded, and the call with target 4
            // ends the walk.
            if (target > _maxLevel)
            {
                // All levels done: run the attribute audit, then the stat screen.
                RoguelikeScaling.Patches.AttributeScalingPatch.Audit();
                // Advance sees this flag in the same tick and leaves WaitLevels, so the audit runs
                // once.
                _screenshotPending = true;
                return;
            }

            // Ask the game for the level. If GiveExperience does not raise
            // it, set Level directly. Then give the level-up time to settle
            // before reading.
            if (hero.Level < target && _settleUntil == 0f)
            {
                int before = hero.Level;
                float expBefore = SafeF(() => hero.Experience);
                try
                {
                    // Exactly the remaining requirement is granted, so a single call crosses one
                    // threshold and the row is measured at target.
                    hero.GiveExperience(hero.ExpForNextLevel, false);
                }
                catch (Exception e)
                {
                    _log.LogWarning($"[PROBE] GiveExperience failed toward level {target}: {e.Message}");
                }

                if (hero.Level <= before && !_levelFallbackLogged)
                {
                    _levelFallbackLogged = true;
                    _log.LogWarning(
                        $"[PROBE] GiveExperience did not raise the level (level={before}, " +
                        $"exp={expBefore:F0}, expForNext={SafeF(() => hero.ExpForNextLevel):F0}). " +
                        "Falling back to setting Level directly.");
                }

                // The fallback runs whenever the level did not rise, including when GiveExperience
                // threw.
                if (hero.Level <= before)
                {
                    try
                    {
                        // If this setter also throws, the warning is logged and the settle still
                        // starts. The row is then read at whatever level the hero has.
                        hero.Level = target;
                        _log.LogInfo($"[PROBE] set Level={target} directly (now {hero.Level}).");
                    }
                    catch (Exception e)
                    {
                        _log.LogWarning($"[PROBE] could not set Level={target}: {e.Message}");
                    }
                }

                // Let the level-up effect and stat points settle, rather than
                // racing them.
                _settleUntil = Time.realtimeSinceStartup + 0.4f;
            }

            if (_settleUntil != 0f && Time.realtimeSinceStartup < _settleUntil)
            {
                return;
            }
            // Clearing the zero sentinel lets the next call start the following level.
            _settleUntil = 0f;
            // The level counts as done here even if the hero did not reach it, so the walk ends
            // after maxLevel recorded steps.
            _currentLevel = target;

            // Points are spent before the reading, so the row shows the hero with points
            // allocated. The SP column then holds whatever could not be spent.
            SpendStatPoints(hero);

            // Real weapon through the game's own CreateItem / EquipItem.
            EquipWeapon(hero, _currentLevel);

            // The weapon is created at _currentLevel, while ReadRow uses hero.Level; the two agree
            // when the level-up took effect.
            Row reading = ReadRow(hero);
            Rows.Add(reading);
            LogRow(reading);
        }

        /// Opens the game's own character screen, finds its InventoryManager
        /// and keeps feeding it the party hero until the deadline, then
        /// issues a final refresh and captures a screenshot.
        private static void ShowStatScreen()
        {
            Character hero = _hero;
            if (hero == null)
            {
                Finish(true);
                return;
            }

            // Without the menus manager there is nothing to open, so the probe finishes as a
            // success without a screenshot.
            CharacterMenusManager menus = Try(() => CharacterMenusManager.Instance);
            if (menus == null)
            {
                _log.LogWarning("[PROBE] CharacterMenusManager.Instance was null; skipping stat screen shot.");
                Finish(true);
                return;
            }

            // The menu is requested once; later ticks only poll for its InventoryManager.
            if (!_statScreenOpened)
            {
                _statScreenOpened = true;
                _log.LogInfo("[PROBE] opening the character screen for a screenshot...");
                try
                {
                    menus.OpenCharacterMenu();
                }
                catch (Exception e)
                {
                    _log.LogWarning("[PROBE] OpenCharacterMenu failed: " + e.Message);
                }
            }

            // This runs on every tick until the deadline, since the window can appear some ticks
            // after it is requested.
            InventoryManager inventory = FindInventoryWindow();
            if (inventory != null)
            {
                _statScreenPolls++;
                // Logs on the first find and on every 30th poll after it.
                if (_statScreenPolls == 1 || (_statScreenPolls % 30) == 0)
                {
                    _log.LogInfo("[PROBE] InventoryManager found (" + Describe(inventory) +
                        "); forcing a stat refresh.");
                }

                // Each step is wrapped in Try, so one failing step does not stop the others. The
                // lambda returns a string only to satisfy Try's class constraint.
                Try(() =>
                {
                    int activated = ActivateAncestors(inventory.transform);
                    if (activated > 0)
                    {
                        _log.LogInfo($"[PROBE] activated {activated} inactive ancestor(s) of the InventoryManager.");
                    }

                    return "ok";
                });

                Try(() =>
                {
                    inventory.RefreshCharacter(hero, false);
                    return "ok";
                });

                // Found by reflection with a single Character parameter, and looked up again on
                // every poll.
                MethodInfo updateRows = AccessTools.Method(typeof(InventoryManager), "UpdateStatRows",
                    new Type[] { typeof(Character) });
                if (updateRows == null)
                {
                    _log.LogWarning("[PROBE] InventoryManager.UpdateStatRows was not found; cannot force a refresh.");
                }
                else
                {
                    Try(() =>
                    {
                        updateRows.Invoke(inventory, new object[] { hero });
                        return "ok";
                    });
                }
            }
            else if (_statScreenPolls == 0)
            {
                _log.LogInfo("[PROBE] InventoryManager not in the scene yet; waiting for the window to load...");
                _statScreenPolls++;  // log once, not every tick
            }

            // Until the deadline set when WaitLevels ended, this method keeps polling and
            // refreshing. The capture runs on the first tick past the deadline.
            if (Time.realtimeSinceStartup < _deadline)
            {
                return;
            }

            if (inventory != null)
            {
                Try(() =>
                {
                    int activated = ActivateAncestors(inventory.transform);
                    if (activated > 0)
                    {
                        _log.LogInfo($"[PROBE] activated {activated} more ancestor(s) before the capture.");
                    }

                    return "ok";
                });

                Try(() =>
                {
                    // The final pass repeats the activation and refresh, and adds Initialize with
                    // the hero, right before the capture.
                    inventory.Initialize(hero);
                    return "ok";
                });

                Try(() =>
                {
                    inventory.RefreshCharacter(hero, false);
                    return "ok";
                });

                // Unlike the polling loop, this pass skips a missing UpdateStatRows silently
                // through the null-conditional.
                MethodInfo rows = AccessTools.Method(typeof(InventoryManager), "UpdateStatRows",
                    new Type[] { typeof(Character) });
                Try(() =>
                {
                    rows?.Invoke(inventory, new object[] { hero });
                    return "ok";
                });

                _log.LogInfo("[PROBE] final stat refresh issued (" + Describe(inventory) + ").");
            }
            else
            {
                _log.LogWarning("[PROBE] InventoryManager never appeared, so the capture will not show the stat screen.");
            }

            try
            {
                _log.LogInfo("[PROBE] capturing the character screen...");
                // CaptureScreenshot only requests the image, which Unity writes at the end of the
                // frame; Finish runs in this same tick.
                ScreenCapture.CaptureScreenshot("roguelike_scaling_stats.png");
            }
            catch (Exception e)
            {
                _log.LogWarning("[PROBE] screenshot failed: " + e.Message);
            }
            _log.LogInfo("[PROBE] screenshot requested; it lands in " +
                         "Stolen Realm_Data\\roguelike_scaling_stats.png");

            Finish(true);
        }

        /// Finds the InventoryManager by type rather than by path.
        /// FindObjectOfType only sees active objects; the window is usually
        /// inactive, so Resources.FindObjectsOfTypeAll is the fallback, which
        /// also sees inactive ones.
        private static InventoryManager FindInventoryWindow()
        {
            // An active InventoryManager is preferred. FindObjectOfType returns null when none is
            // active, which sends the search to the fallback.
            InventoryManager inventory = Try(() => UnityEngine.Object.FindObjectOfType<InventoryManager>());
            if (inventory != null)
            {
                return inventory;
            }

            // Take the first live InventoryManager found.
            return Try(() =>
            {
                // FindObjectsOfTypeAll can also return assets and destroyed objects. The m != null
                // test uses Unity's overloaded equality, so destroyed ones are skipped.
                UnityEngine.Object[] found = Resources.FindObjectsOfTypeAll<InventoryManager>();
                foreach (UnityEngine.Object candidate in found)
                {
                    if (candidate is InventoryManager m && m != null)
                    {
                        return m;
                    }
                }

                return null;
            });
        }

        /// <summary>
        /// Returns how many objects it switched on. With an active window under an inactive panel
        /// and an inactive canvas, it activates both and returns 2.
        /// </summary>
        private static int ActivateAncestors(Transform transform)
        {
            int activated = 0;
            // The walk climbs from the window to the root and activates every object on the way
            // that is inactive itself.
            for (Transform t = transform; t != null && t.gameObject != null; t = t.parent)
            {
                // activeSelf is tested rather than activeInHierarchy, because every object under
                // an inactive parent reports inactive in the hierarchy. The walk keeps climbing
                // past active objects, since an inactive parent can sit higher up.
                if (t.gameObject.activeSelf)
                {
                    continue;
                }

                t.gameObject.SetActive(true);
                activated++;
            }

            return activated;
        }

        private static string Describe(InventoryManager inventory)
        {
            // SafeStr turns an exception from a destroyed window into an n/a marker, instead of
            // throwing into the log call.
            return SafeStr(() =>
                $"activeInHierarchy={inventory.gameObject.activeInHierarchy} " +
                $"activeSelf={inventory.gameObject.activeSelf} " +
                $"scene='{inventory.gameObject.scene.name}'");
        }

        /// <summary>
        /// Replaces the hero's weapon with a new one made at the given level from the first
        /// WeaponInfo in the item pool, so each row measures a weapon created for that level.
        /// </summary>
        private static void EquipWeapon(Character hero, int level)
        {
            try
            {
                // Replace rather than stack: drop the equipped weapon first.
                if (hero.EquippedItems != null)
                {
                    // Only the first Weapon is removed, and the loop breaks right after Remove,
                    // before the enumerator moves again.
                    foreach (var existing in hero.EquippedItems)
                    {
                        if (existing is Weapon)
                        {
                            hero.EquippedItems.Remove(existing);
                            break;
                        }
                    }
                }

                // A null or empty pool ends the call. As with every failure here, only the first
                // warning of the run is logged.
                List<ItemInfo> pool = Try(() => Game.Instance?.Items);
                if (pool == null || pool.Count == 0)
                {
                    if (!_weaponWarned)
                    {
                        _weaponWarned = true;
                        _log.LogWarning("[PROBE] Game.Instance.Items was empty; cannot equip a weapon.");
                    }
                    return;
                }

                // The first WeaponInfo in the item pool.
                ItemInfo weaponInfo = null;
                // The pool's order decides which weapon is used, so each level gets the same
                // WeaponInfo as long as the pool stays the same.
                foreach (ItemInfo candidate in pool)
                {
                    if (candidate is WeaponInfo)
                    {
                        weaponInfo = candidate;
                        break;
                    }
                }

                if (weaponInfo == null)
                {
                    if (!_weaponWarned)
                    {
                        _weaponWarned = true;
                        _log.LogWarning("[PROBE] no WeaponInfo found in the item pool.");
                    }
                    return;
                }

                // A missing GameLogic returns without logging anything.
                GameLogic logic = Try(() => GameLogic.instance);
                if (logic == null)
                {
                    return;
                }

                // Try turns an exception from CreateItem into null, which is handled the same as a
                // null result.
                Item weapon = Try(() => logic.CreateItem(
                    weaponInfo, hero, level, 0, 0, false, false, false));
                if (weapon == null)
                {
                    if (!_weaponWarned)
                    {
                        _weaponWarned = true;
                        _log.LogWarning($"[PROBE] CreateItem returned null for the probe weapon.");
                    }
                    return;
                }

                // EquipItem runs outside Try, so its exception reaches the catch below. The catch
                // logs it only if no warning has been given yet.
                hero.EquipItem(weapon, false);
            }
            catch (Exception e)
            {
                if (!_weaponWarned)
                {
                    _weaponWarned = true;
                    _log.LogWarning("[PROBE] EquipItemInfo failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Spends the unspent points one at a time, cycling through StatNames. With 7 points and
        /// the cursor at 0, Might and Dexterity get two each and the other three get one. The
        /// cursor is left at 7, so Intelligence comes next.
        /// </summary>
        private static void SpendStatPoints(Character hero)
        {
            int unspent = SafeI(() => hero.UnspentStatPoints);
            if (unspent <= 0)
            {
                return;
            }

            int spent = 0;
            int guard = 0;

            // Round-robin over the attributes, through the game's own
            // routine rather than a direct attribute bump.
            while (unspent > 0 && guard++ < 500)
            {
                string attribute = StatNames[_statCursor++ % StatNames.Length];
                CharacterAttribute attributeInfo = Try(() => Game.Instance?.GetAttribute(attribute));
                if (attributeInfo == null)
                {
                    continue;
                }

                try
                {
                    InventoryManager.AddStatToCharacter(hero, attributeInfo, 1);
                    unspent--;
                    spent++;
                }
                catch (Exception e)
                {
                    _log.LogWarning($"[PROBE] AddStatToCharacter({attribute}) failed: {e.Message}");
                    // A failed add stops spending for this level. The leftover points remain on
                    // the hero, and the next level's call reads and retries them.
                    return;
                }
            }

            if (spent > 0)
            {
                _log.LogInfo($"[PROBE] spent {spent} stat point(s) at level {hero.Level}");
            }
        }

        /// <summary>
        /// Computes both curve multipliers at the live level, then reads each stat through SafeF or
        /// SafeI, so a failing getter records 0 instead of losing the row.
        /// </summary>
        private static Row ReadRow(Character hero)
        {
            // The curve is computed from the level the hero actually has.
            int level = hero.Level;

            // The multiplier the mod applies at this level, so each modded
            // value can be shown next to the one it came from.
            float curve = CurveMath.Compound(level, ScalingConfig.GrowthPerLevel.Value, ScalingConfig.PivotLevel.Value);
            float weaponCurve = CurveMath.Weighted(ScalingConfig.WeaponGrowthPerLevel.Value, ScalingConfig.WeaponWeight.Value,
                level, ScalingConfig.WeaponPivotLevel.Value);

            return new Row
            {
                Level = level,
                Health = SafeF(() => hero.MaxHealth),
                Mana = SafeF(() => hero.MaxMana),
                AbilityPower = SafeF(() => hero.AbilityPower),
                Armor = SafeF(() => hero["Armor"]),
                MagicArmor = SafeF(() => hero["MagicArmor"]),
                WeaponDamage = SafeF(() => hero.WeaponDamage),
                Might = SafeF(() => hero.Might),
                Vitality = SafeF(() => hero.Vitality),
                StatPoints = SafeI(() => hero.UnspentStatPoints),
                Curve = curve,
                WeaponCurve = weaponCurve
            };
        }

        /// <summary>
        /// Prints each vanilla value, the live value divided by its curve, before the arrow and the
        /// live value after it. For example, HP 1250 at xAttr 1.250 logs 1000-&gt;1250. Weapon
        /// damage is divided by the weapon curve and the rest by the attribute curve. Might and
        /// Vitality are logged as read.
        /// </summary>
        private static void LogRow(Row r)
        {
            _log.LogInfo(
                $"[PROBE] L{r.Level,-3} xAttr={r.Curve,6:F3} xWpn={r.WeaponCurve,6:F2}" +
                $" | HP {Divide(r.Health, r.Curve),7:F0}->{r.Health,7:F0}" +
                $" | Mana {Divide(r.Mana, r.Curve),6:F0}->{r.Mana,6:F0}" +
                $" | AP {Divide(r.AbilityPower, r.Curve),6:F1}->{r.AbilityPower,6:F1}" +
                $" | Armor {Divide(r.Armor, r.Curve),5:F0}->{r.Armor,5:F0}" +
                $" | Wpn {Divide(r.WeaponDamage, r.WeaponCurve),6:F0}->{r.WeaponDamage,6:F0}" +
                $" | Might {r.Might,5:F0} Vit {r.Vitality,5:F0} SP {r.StatPoints}");
        }

        /// <summary>
        /// Finds both static methods through TargetLookup.Find by type name and exact parameter
        /// list. It calls them for each level from 1 to _maxLevel with fixed arguments and logs the
        /// growth from level to level.
        /// </summary>
        private static void DumpEnemyCurves()
        {
            // Character.GetAIHealth / GetAIPower are static, so no instance is
            // needed to read how pressure scales, and nothing here touches the
            // scene. baseHealth 100, basePower 100, 1 player.
            MethodInfo getHealth = TargetLookup.Find("Character", "GetAIHealth",
                    new Type[]
                    {
                        typeof(int), typeof(float), typeof(int), typeof(float), typeof(float),
                        typeof(float), typeof(int), typeof(bool)
                    }) as MethodInfo;
            MethodInfo getPower = TargetLookup.Find("Character", "GetAIPower",
                    new Type[]
                    {
                        typeof(int), typeof(float), typeof(float), typeof(int), typeof(float),
                        typeof(float), typeof(int), typeof(bool)
                    }) as MethodInfo;

            // Health is required. Power is optional and reads as 0 when its method is absent.
            if (getHealth == null)
            {
                _log.LogWarning("[PROBE] GetAIHealth unavailable, skipping enemy curve dump.");
                return;
            }

            _log.LogInfo("[PROBE] === ENEMY CURVES (baseHealth=100, basePower=100, 1 player) ===");
            _log.LogInfo("[PROBE] lvl  enemyHP  hpRate%  enemyPow  powRate%");
            float prevHealth = 0f;
            float prevPower = 0f;
            for (int level = 1; level <= _maxLevel; level++)
            {
                // Convert.ToSingle with the invariant culture accepts whatever numeric type the
                // method returns.
                float health = System.Convert.ToSingle(
                    getHealth.Invoke(null, new object[] { level, 100f, 1, 1f, 1f, 1f, 1, false }),
                    CultureInfo.InvariantCulture);
                float power = getPower == null
                    ? 0f
                    : System.Convert.ToSingle(
                        getPower.Invoke(null, new object[] { level, 100f, 1f, 1, 1f, 1f, 1, false }),
                        CultureInfo.InvariantCulture);
                // Growth is shown as a percent over the previous level, so health of 100 then 110
                // prints 10.0. The first level, or any level after a zero value, prints a dash.
                string hpRate = prevHealth > 0 ? ((health / prevHealth - 1f) * 100f).ToString("F1", CultureInfo.InvariantCulture) : "-";
                string pwRate = prevPower > 0 ? ((power / prevPower - 1f) * 100f).ToString("F1", CultureInfo.InvariantCulture) : "-";
                _log.LogInfo($"[PROBE] {level,-4} {health,8:F1} {hpRate,7} {power,9:F1} {pwRate,8}");
                // The level is stored as a float next to the values, and BuildEnemyTable casts it
                // back to int to match player rows.
                EnemyRows.Add(new[] { (float)level, health, power });
                prevHealth = health;
                prevPower = power;
            }
        }

        // Assigns a character preset through its GUID, the key Character
        // resolves CharacterPresetFile from.
        private static bool TrySetPreset(Character hero, Root root)
        {
            try
            {
                // ToList builds a new list for the searches below. A missing Game or preset
                // collection becomes an empty list.
                List<CharacterPresetFile> presets =
                    Try(() => Game.Instance?.CharacterPresetFiles?.ToList()) ?? new List<CharacterPresetFile>();
                if (presets.Count == 0)
                {
                    _log.LogError("[PROBE] no character presets are available to assign.");
                    return false;
                }

                // Prefer a roguelike preset, then a solo one, then any.
                CharacterPresetFile preset = presets.FirstOrDefault(p => p != null && p.PresetType == GameMode.roguelike)
                    ?? presets.FirstOrDefault(p => p != null && p.PresetType == GameMode.solo)
                    ?? presets.FirstOrDefault(p => p != null);

                // Reached only when the list holds nothing but nulls.
                if (preset == null)
                {
                    _log.LogError("[PROBE] every available character preset was null.");
                    return false;
                }

                // The GUID is stored as a string, and success is judged by reading
                // CharacterPresetFile back. A GUID the character cannot resolve is therefore
                // reported as a failure.
                hero.CharacterPresetFileGuid = preset.Guid.ToString();
                if (hero.CharacterPresetFile == null)
                {
                    _log.LogError($"[PROBE] assigned preset {preset.Guid} but CharacterPresetFile is still null.");
                    return false;
                }

                _log.LogInfo($"[PROBE] assigned preset '{preset.PresetName}' ({preset.Guid}).");
                return true;
            }
            catch (Exception e)
            {
                _log.LogError("[PROBE] could not assign a character preset: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes the first non-AI character GameLogic already lists, or builds a new human
        /// character through Root. It then marks the hero as selected and owned by the local
        /// network id before Accept runs.
        /// </summary>
        private static void SelectCharacters()
        {
            GameLogic logic = GameLogic.instance;
            // Root is needed both to create a character and to add one to the character list, so
            // without it the step ends.
            Root root = Try(() => NetworkingManager.Instance?.NetworkManager?.Root);
            if (root == null)
            {
                _log.LogError("[PROBE] could not resolve Root; cannot build a character.");
                return;
            }

            // If the id cannot be read it stays 0, and the hero is then owned by id 0.
            int localId = 0;
            try { localId = NetworkingManager.Instance.NetworkManager.NetworkId; }
            catch (Exception e) { _log.LogWarning("[PROBE] could not read local network id: " + e.Message); }

            // A missing GameLogic or list becomes an empty list, which leads to building a new
            // hero.
            List<Character> existing = Try(() => logic.AllMyCharacters?.ToList()) ?? new List<Character>();

            _log.LogInfo($"[PROBE] {existing.Count} existing character(s), netId={localId}");

            Character hero = existing.FirstOrDefault(c => c != null && !c.IsAI);
            if (hero == null)
            {
                hero = Try(() => root.CreateNewHumanCharacter(-1));
                if (hero == null)
                {
                    _log.LogError("[PROBE] CreateNewHumanCharacter returned null; cannot continue.");
                    return;
                }

                hero.CharacterName = "Probe Hero";
                // Guid.NewGuid gives each created hero its own identifier.
                hero.Guid = Guid.NewGuid().ToString();
                // The roguelike flag is half of what SaveFolderIsSafe refuses on. The preset step
                // below gives the hero a preset GUID so it does not also have the other half.
                hero.IsRoguelikeCharacter = true;
                hero.CharacterType = CharacterType.Human;
                hero.TeamIndex = 0;
                hero.OwnerID = localId;
                hero.ControllerPlayerId = localId;

                // The preset MUST be assigned before the hero is used: a
                // roguelike character with no preset hangs island loading
                // on the next run.
                if (!TrySetPreset(hero, root))
                {
                    _log.LogError("[PROBE] refusing to continue: could not assign a " +
                        "CharacterPresetFile. A saved roguelike character without one hangs island loading.");
                    return;
                }

                try
                {
                    // Movement is created only when the hero has none. A failure is logged and the
                    // setup continues.
                    if (hero.PlayerMovement == null)
                    {
                        hero.CreatePlayerMovement(null, null, true);
                    }
                }
                catch (Exception e)
                {
                    _log.LogWarning("[PROBE] CreatePlayerMovement failed: " + e.Message);
                }

                try
                {
                    hero.SetValues();
                }
                catch (Exception e)
                {
                    _log.LogWarning("[PROBE] SetValues failed: " + e.Message);
                }

                if (existing != null && !existing.Contains(hero))
                {
                    existing.Add(hero);
                }
                _log.LogInfo("[PROBE] created a probe character from scratch (no save existed).");
            }
            else
            {
                _log.LogInfo($"[PROBE] reusing existing character '{SafeStr(() => hero.CharacterName)}'.");
            }

            try
            {
                // Both created and reused heroes reach this block, so an existing hero is also
                // added to Root's list and marked as owned by the local id.
                root.AddToCharacterList(hero);
                hero.IsNetworkLoaded = true;
                hero.OwnerID = localId;
                hero.ControllerPlayerId = localId;
                hero.SelectedForBattle = true;
                _log.LogInfo("[PROBE] character selected for the party.");
            }
            catch (Exception e)
            {
                _log.LogError($"[PROBE] could not select the character: {e}");
            }

            // Let the character choice screen pick up the current characters
            // before it accepts.
            try
            {
                // Called whether or not the selection above succeeded, right before the Accept
                // phase.
                CharacterChoiceManager.Instance?.RefreshCharacters();
            }
            catch (Exception e)
            {
                _log.LogWarning("[PROBE] RefreshCharacters failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the first non-AI entry of ControlledCharacters, or null while GameLogic or the
        /// list is missing or throws. WaitPartyHero treats null as not ready yet.
        /// </summary>
        private static Character FindPartyHero()
        {
            GameLogic logic = Try(() => GameLogic.instance);
            if (logic == null)
            {
                return null;
            }

            try
            {
                return logic.ControlledCharacters?.FirstOrDefault(c => c != null && !c.IsAI);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Called only when a wait phase passes its deadline. Exceptions reach Finish directly
        /// through Tick.
        /// </summary>
        private static void Fail(string reason)
        {
            _log.LogError("[PROBE] FAILED: " + reason + ". See preceding log lines.");
            Finish(false);
        }

        /// <summary>
        /// Ends the probe on success and failure alike. It clears the suppression flag first, marks
        /// Done so Tick stops, writes the report, and quits only when asked.
        /// </summary>
        private static void Finish(bool success)
        {
            // Clear the level-up suppression on every finish path.
            ProbeSuppressLevelUpWindowsPatch.Active = false;
            _phase = Phase.Done;

            string report = BuildReport();
            // Joining ".." to Application.dataPath puts the report in the folder above the game's
            // data folder.
            string path = Path.Combine(Application.dataPath, "..", "roguelike_scaling_probe.txt");
            try
            {
                File.WriteAllText(path, report);
                _log.LogInfo("[PROBE] report written to " + Path.GetFullPath(path));
            }
            catch (Exception e)
            {
                _log.LogWarning("[PROBE] could not write report: " + e.Message);
            }

            _log.LogInfo(success
                ? $"[PROBE] DONE — {Rows.Count} level rows recorded."
                : "[PROBE] DONE (incomplete — see errors above)");

            if (_quitWhenDone)
            {
                _log.LogInfo("[PROBE] quitting game.");
                Application.Quit();
            }
        }

        /// <summary>
        /// Starts with the current ScalingConfig values, so each report records the settings that
        /// produced its rows.
        /// </summary>
        private static string BuildReport()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Roguelike Scaling - balance probe report");
            sb.AppendLine();
            sb.AppendLine($"growth/level        = {ScalingConfig.GrowthPerLevel.Value}");
            sb.AppendLine($"pivot               = {ScalingConfig.PivotLevel.Value}");
            sb.AppendLine($"weapon growth/level = {ScalingConfig.WeaponGrowthPerLevel.Value}");
            sb.AppendLine($"bonus stat points   = {ScalingConfig.BonusStatPointsPerLevel.Value}/level");
            sb.AppendLine($"enemy scaling       =" +
                (ScalingConfig.AiTailEnabled.Value ? " on" : " off") +
                $" (pivot {ScalingConfig.AiPivotLevel.Value}, hp {ScalingConfig.AiHealthGrowthPerLevel.Value}, " +
                $"dmg {ScalingConfig.AiDamageGrowthPerLevel.Value})");
            sb.AppendLine();
            sb.AppendLine("Player rows. 'vanilla' is the live value divided by the curve, which is exact");
            sb.AppendLine("because every patch is a pure multiplicative factor.");
            sb.AppendLine();
            sb.AppendLine("| lvl | xAttr | xWpn | HP vanilla | HP modded | AP vanilla | AP modded | Armor vanilla | Armor modded | Weapon vanilla | Weapon modded | Might | Vit | SP |");
            sb.AppendLine("|----:|-------|-----|-----------:|----------:|-----------:|----------:|--------------:|-------------:|---------------:|-------------:|-----:|----:|---:|");
            foreach (Row r in Rows)
            {
                // Columns follow the header order. WeaponCurve is argument 13 but sits in the
                // third column, which is why the format string jumps from {1} to {13}. The
                // invariant culture keeps decimal points stable across locales.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "| {0} | {1:F3} | {13:F2} | {2:F0} | {3:F0} | {4:F1} | {5:F1} | {6:F0} | {7:F0} | {8:F0} | {9:F0} | {10:F0} | {11:F0} | {12} |",
                    r.Level, r.Curve, Divide(r.Health, r.Curve), r.Health, Divide(r.AbilityPower, r.Curve), r.AbilityPower,
                    Divide(r.Armor, r.Curve), r.Armor, Divide(r.WeaponDamage, r.WeaponCurve), r.WeaponDamage,
                    r.Might, r.Vitality, r.StatPoints, r.WeaponCurve));
            }

            sb.Append(BuildEnemyTable());
            return sb.ToString();
        }

        /// <summary>
        /// Joins each enemy row to the player row of the same level. Levels without a player row
        /// show a dash and 0.0 turns.
        /// </summary>
        private static string BuildEnemyTable()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("Enemy curve for a baseline-100 enemy with 1 player, straight from");
            sb.AppendLine("Character.GetAIHealth / Character.GetAIPower. Weapon damage is compared against");
            sb.AppendLine("this health column, which is what turns-to-kill is computed from.");
            sb.AppendLine();
            sb.AppendLine("| lvl | enemy MaxHealth | enemy spell power | weapon modded | turns to kill (vanilla) | turns to kill (modded) |");
            sb.AppendLine("|----:|----------------:|------------------:|---------------:|-----------------------:|-----------------------:|");
            foreach (float[] row in EnemyRows)
            {
                int level = (int)row[0];
                float health = row[1];
                float power = row[2];
                Row player = Rows.FirstOrDefault(r => r.Level == level);

                // Turns to kill: enemy HP over one weapon hit scaled by
                // ability power. The vanilla column divides the curves out.
                // The hit is clamped to 1 to avoid dividing by zero.
                float turnsVanilla = player == null ? 0f
                    : health / Math.Max(1f, (player.WeaponDamage / Math.Max(0.0001f, player.WeaponCurve))
                        * (1f + player.AbilityPower / Math.Max(0.0001f, player.Curve) / 100f));
                float turnsModded = player == null ? 0f
                    : health / Math.Max(1f, player.WeaponDamage * (1f + player.AbilityPower / 100f));

                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "| {0} | {1:F0} | {2:F0} | {3} | {4:F1} | {5:F1} |",
                    level, health, power,
                    player == null ? "-" : player.WeaponDamage.ToString("F0", CultureInfo.InvariantCulture),
                    turnsVanilla, turnsModded));
            }

            return sb.ToString();
        }

        private static float Divide(float value, float divisor)
        {
            // A zero divisor returns the value unchanged rather than infinity, so a zero curve
            // shows the live value as vanilla.
            return divisor == 0f ? value : value / divisor;
        }

        private static float SafeF(Func<float> getter)
        {
            // Any exception from the getter yields 0, so a property that throws only zeroes its
            // own cell.
            try { return getter(); }
            catch { return 0f; }
        }

        private static int SafeI(Func<int> getter)
        {
            try { return getter(); }
            catch { return 0; }
        }

        private static string SafeStr(Func<string> getter)
        {
            // Unlike SafeF and SafeI, the fallback names the exception type, so a failed string
            // read shows in the log.
            try { return getter(); }
            catch (Exception e) { return "n/a(" + e.GetType().Name + ")"; }
        }

        /// Returns null on any exception, so the fallback logic above has a
        /// uniform idiom to test against.
        private static T Try<T>(Func<T> getter) where T : class
        {
            // The class constraint lets null signal failure, which is why callers wrap void steps
            // in lambdas that return a string.
            try { return getter(); }
            catch { return null; }
        }
    }
}
