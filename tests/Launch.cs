using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using RoguelikeScaling.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoguelikeScaling.Tests
{
    /// <summary>
    /// Launches the game stand-in in a new game folder with the given config file and loads the plugin
    /// as the example does. Harmony's patches and the engine's objects are process-wide, so the
    /// previous launch's go first.
    /// </summary>
    internal static class Launch
    {
        internal const string Guid = "com.stolenrealm.roguelikescaling";

        internal static GameHost Game(string config = "", string saveFile = null)
        {
            new Harmony(Guid).UnpatchAll(Guid);
            foreach (GameObject leftover in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                UnityEngine.Object.Destroy(leftover);
            }

            string folder = Path.Combine(Path.GetTempPath(), "roguelike-scaling-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Guid + ".cfg"), config);
            var host = new GameHost(folder);
            if (saveFile != null)
            {
                File.WriteAllText(Path.Combine(Application.persistentDataPath, saveFile), "{}");
            }

            host.LoadPlugins(typeof(RoguelikeScalingPlugin).Assembly);
            return host;
        }

        internal static string Log() => File.ReadAllText(Path.Combine("BepInEx", "LogOutput.log"));

        // What the game gives with the mod's master switch off.
        internal static float Vanilla(Func<float> read)
        {
            ScalingConfig.Enabled.Value = false;
            try
            {
                return read();
            }
            finally
            {
                ScalingConfig.Enabled.Value = true;
            }
        }

        // The row of one stat in what an action printed.
        internal static string Row(string screen, string attributeID) =>
            screen.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith(attributeID + " "));
    }
}
